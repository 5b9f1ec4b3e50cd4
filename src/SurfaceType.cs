/*
 * Defines an asset type holding surface property flags, plus an extension that turns a
 * SurfaceTypes value into its single-bit mask.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "SurfaceType", menuName = "Physics/Surfaces/Surface Type")]
    public class SurfaceTypeConfig : ScriptableObject
    {
        [SerializeField]
        [EnumMask]
        private SurfaceTypePropertyFlags propertyFlags;

        public SurfaceTypePropertyFlags PropertyFlags
        {
            get { return propertyFlags; }
        }
    }

    public static class SurfaceTypeHelpers
    {
        public static SurfaceTypesBitmask ToBitmask(this SurfaceTypes type)
        {
            // Computes 2 to the power of the type through float Pow; for example, type 3 gives 8.
            return (SurfaceTypesBitmask)(int)Mathf.Pow(2f, (int)type);
        }
    }
}
