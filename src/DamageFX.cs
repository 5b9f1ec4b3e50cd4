/*
 * Maps a damage type value to a visual effect asset. A basic effect covers types with no slot and
 * slots left unassigned.
 */
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Damage FX", menuName = "FX/Damage")]
    public class DamageFX : ScriptableObject
    {
        public VFXSystem basic;
        
        [Header("Damage Types")]
        public VFXSystem kinetic;
        public VFXSystem ballistic;
        public VFXSystem fire;
        public VFXSystem explosive;
        public VFXSystem poison;
        public VFXSystem water;
        public VFXSystem magic;
        public VFXSystem crush;
        
        /// <summary>
        /// Returns false only when both the type's slot and basic are unassigned. Example: Fire
        /// with fire unset yields basic.
        /// </summary>
        public bool TryGetFX(DamageTypeFlags damageType, out VFXSystem fx)
        {
            fx = GetFX(damageType);
            if (fx == null)
            {
                fx = basic;
            }
            
            return fx != null;
        }

        /// <summary>
        /// Matches single enum values only, so combined flag values, None and unlisted types return
        /// basic. Oxygen maps to the water slot.
        /// </summary>
        private VFXSystem GetFX(DamageTypeFlags damageType)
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
                DamageTypeFlags.Crush => crush,
                _ => basic
            };
        }
    }
}
