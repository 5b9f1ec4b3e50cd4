/*
 * Holds the inputs for one light attenuation query: positions, the direction in raw and normalized
 * form, range and distance each with a squared form, spotlight falloff, flags, blocking layers and
 * colliders to ignore.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class LightAttenuationParams
    {
        public Vector3 position;
        public Vector3 lightPosition;
        public Vector3 direction;
        public Vector3 directionNormalized;
        public float range;
        public float rangeSq;
        public float distance;
        public float distanceSq;
        public float spotlightFalloff;
        public LightAttenuationFlags attenFlags;
        public LayerMask blockLayer;
        public AnimationCurve spotlightFalloffCurve;
        public Collider[] ignoreColliders;

        public bool debug;
    }
}
