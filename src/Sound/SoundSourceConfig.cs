/*
 * Holds designer-edited settings for a sound source as a ScriptableObject asset, created from the
 * Configs/Sounds menu, and exposes them as read-only properties. The settings cover whether to
 * apply them, the distance range, the spatial blend, propagation and whether lip sync is allowed.
 */
namespace Elnevel.Sound
{
    using UnityEngine;
    using Elnevel.Extensions;

    [CreateAssetMenu(fileName = "SoundSource", menuName = "Configs/Sounds/Sound Source", order = 40)]
    public class SoundSourceConfig : ScriptableObject
    {
        [SerializeField] 
        private bool applyProperties = true;
        [SerializeField] 
        private float minRange;
        [SerializeField] 
        private float maxRange = 30f;
        [SerializeField, Range(0f, 1f)] 
        private float spatialBlend = 1f;

        [Header("Propagation")]
        [SerializeField] 
        private bool propagate = true;

        // Animation
        [Header("Animation")]
        [SerializeField] 
        private bool allowLipSync;
        public bool ApplyProperties => applyProperties;
        public float MinRange => minRange;
        public float MaxRange => maxRange;
        public float SpatialBlend => spatialBlend;
        public bool Propagate => propagate;
        public bool AllowLipSync => allowLipSync;
    }
}
