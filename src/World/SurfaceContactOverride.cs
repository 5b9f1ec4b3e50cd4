/*
 * Serializable per-object replacement surface effect plus motion flags. HasMotionFlag returns true
 * when any bit of the given flags is set, not only when all are set.
 */
using System;
using UnityEngine;

namespace Elnevel.World
{
    [Serializable]
    public class SurfaceContactOverride
    {
        [SerializeField] private SurfaceContactFXConfig surfaceFX;
        [SerializeField] private SurfaceContactMotionFlags motionFlags;

        public SurfaceContactFXConfig SurfaceFX
        {
            get { return surfaceFX; }
        }

        public SurfaceContactMotionFlags MotionFlags
        {
            get { return motionFlags; }
        }

        public bool HasMotionFlag(SurfaceContactMotionFlags flags)
        {
            return (flags & motionFlags) != 0;
        }
    }
}
