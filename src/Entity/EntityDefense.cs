/*
 * Serializable per-entity defense values: damage-type immunities as a flag mask,
 * critical/backstab/headshot values defaulting to 1.0, a protection hit mask, a trap duration
 * value, and a list of defense modifiers.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{

    [Serializable]
    public class EntityDefense
    {

        [EnumMask]
        public DamageTypeFlags immunities;

        [Header("Armor")]

        public float critical = 1.0f;
        public float backstab = 1.0f;
        public float headshot = 1.0f;

        [SerializeField]
        private AttackHitFlags protection;

        // Absorption

        [Header("Resistances")]

        [SerializeField]
        private float trapDurationMod = 1.0f;

        // Modifiers

        [SerializeField]
        private EntityDefenseModifier[] modifiers;

        public AttackHitFlags Protection
        {
            get { return protection; }
        }

        public float TrapDurationMod
        {
            get { return trapDurationMod; }
        }

        /// <summary>
        /// With no immunities set, the result is false at once. Otherwise HasFlag needs every bit
        /// of damageType to be present in immunities. A combined type is therefore immune only when
        /// all of its parts are.
        /// </summary>
        public bool IsImmune(DamageTypeFlags damageType)
        {
            bool immune = false;
            if (immunities != DamageTypeFlags.None)
            {
                immune = immunities.HasFlag(damageType);
            }

            return immune;
        }

        public bool TryGetDefenseModifiers(DamageEventInfo damageEvent, out EntityDefenseModifier damageModifier)
        {
            damageModifier = new EntityDefenseModifier();
            return false;
        }
    }
}
