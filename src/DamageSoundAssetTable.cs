/*
 * Looks up a sound asset for a damage type in two ways. One path matches DamageTypeConfig assets
 * against a list of entries and falls back to a default sound. The legacy path matches an enum
 * value against per-type fields and falls back to basic.
 */
using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "DamageSoundTable", menuName = "Sounds/DamageSoundTable")]
    public class DamageSoundAssetTable : ScriptableObject
    {
        [SerializeField] private SoundAsset defaultDamageSound;
        
        [SerializeField] private DamageTypeSoundAssetProperty[] properties = Array.Empty<DamageTypeSoundAssetProperty>();
        
        /// <summary>
        /// One entry pairs a set of damage type assets with the sound they share.
        /// </summary>
        [Serializable]
        public class DamageTypeSoundAssetProperty
        {
            [SerializeField] private DamageTypeConfig[] damageTypes;
            [SerializeField] private SoundAsset soundAsset;

            public SoundAsset SoundAsset => soundAsset;
            
            public bool HasDamageType(DamageTypeConfig damageType)
            {
                return DamageHelper.Contains(damageTypes, damageType);
            }
        }
        
        /// <summary>
        /// Scans entries in array order and returns the first whose list contains the type, so an
        /// earlier entry wins when two list the same type. Otherwise it returns the default sound,
        /// and false only when that is unassigned too.
        /// </summary>
        public bool TryGetSoundAsset(DamageTypeConfig damageType, out SoundAsset soundAsset)
        {
            int propertyCount = properties.Length;
            if (propertyCount > 0)
            {
                for (int i = 0; i < propertyCount; i++)
                {
                    DamageTypeSoundAssetProperty property = properties[i];
                    if (property.HasDamageType(damageType))
                    {
                        soundAsset = property.SoundAsset;
                        return true;
                    }
                }
            }

            if (defaultDamageSound != null)
            {
                soundAsset = defaultDamageSound;
                return true;
            }
            
            soundAsset = null;
            return false;
        }
        
        [Header("Legacy")]
        public SoundAsset basic;
        
        public SoundAsset kinetic;
        public SoundAsset ballistic;
        public SoundAsset fire;
        public SoundAsset explosive;
        public SoundAsset poison;
        public SoundAsset water;
        public SoundAsset magic;
        
        /// <summary>
        /// Falls back to basic when the matching field is empty. Returns false only if basic is
        /// also empty.
        /// </summary>
        public bool TryGetAsset(DamageTypeFlags damageType, out SoundAsset soundAsset)
        {
            soundAsset = GetAsset(damageType);
            if (soundAsset == null)
            {
                soundAsset = basic;
            }
            
            return soundAsset != null;
        }

        /// <summary>
        /// Exact-value match. Crush has no case here, so it gets basic, as do combined values.
        /// Oxygen maps to the water field.
        /// </summary>
        private SoundAsset GetAsset(DamageTypeFlags damageType)
        {
            return damageType switch
            {
                DamageTypeFlags.Kinetic => kinetic,
                DamageTypeFlags.Ballistic => ballistic,
                DamageTypeFlags.Fire => fire,
                DamageTypeFlags.Explosive => explosive,
                DamageTypeFlags.Poison => poison,
                DamageTypeFlags.Oxygen => water,
                DamageTypeFlags.Magic => magic,
                _ => basic
            };
        }
    }
}
