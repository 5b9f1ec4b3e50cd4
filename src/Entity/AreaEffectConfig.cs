/*
 * Asset for an area effect that pairs an ordered list of target rules with one bundle of effect
 * settings: a decal prefab with its layer, range and offsets, a contact fire source, a trigger
 * sound and a screen shake. TryGetTargetProperty picks which rule applies to a given target and
 * instigator, and FX exposes the effect settings through read-only properties.
 */
using Elnevel.Cameras;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Area Effect Config", menuName = "Entity/Physics/Area Effect Config")]
    public class AreaEffectConfig : EntityConfig
    {
        [System.Serializable]
        public class FXSettings
        {
            [Header("Decal")]
            [SerializeField]
            private VFXSystem decalPrefab;

            [SerializeField]
            private LayerMask decalLayer;

            [SerializeField]
            private float decalRange;

            [SerializeField]
            private Vector3 decalPositionOffset;

            [SerializeField]
            private Vector3 decalRotationOffset;

            [Header("Fire")]
            [SerializeField]
            private FireSource contactFire;

            [Header("Sound")]
            [SerializeField]
            private SoundAsset triggerSound;

            [Header("Camera")]
            [SerializeField]
            private ScreenShakeConfig screenShake;

            public VFXSystem DecalPrefab => decalPrefab;
            public LayerMask DecalLayer => decalLayer;
            public float DecalRange => decalRange;
            public Vector3 DecalPositionOffset => decalPositionOffset;
            public Vector3 DecalRotationOffset => decalRotationOffset;

            public FireSource ContactFire => contactFire;
            public SoundAsset TriggerSound => triggerSound;
            public ScreenShakeConfig ScreenShake => screenShake;
        }

        [Header("Target")]
        [SerializeField]
        private AreaEffectTargetProperty[] targetProperties;

        [Header("FX")]
        [SerializeField]
        private FXSettings fx;

        public FXSettings FX => fx;

        /// <summary>
        /// Scans targetProperties in array order and returns the first entry whose
        /// AllowEntityTarget accepts the pair, so earlier entries take priority. For example, if
        /// entries 0 and 2 both accept, entry 0 is returned and entry 2 is never checked. With an
        /// empty array the loop never runs and the result is false.
        /// </summary>
        public bool TryGetTargetProperty(EntityBehaviour target, EntityBehaviour instigator, out AreaEffectTargetProperty property)
        {
            for (int i = 0, n = targetProperties.Length; i < n; i++)
            {
                property = targetProperties[i];

                if (property.AllowEntityTarget(target, instigator))
                {
                    return true;
                }
            }

            // An out parameter must be assigned on every path, so it is set to null when no entry
            // matches.
            property = null;

            return false;
        }
    }
}
