/*
 * Holds one damage-type rule: a set of damage types and the modifiers that run when an incoming
 * damage event's type is in that set. TryApplyModifier reads the type from the DamageEventInfo,
 * checks it with HasDamageType, then offers the event to each modifier in turn.
 */
using System;
using UnityEngine;
using UnityEngine.Pool;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityDamageTypeProperty
    {

        [SerializeField]
        private string propertyId;

        // Damage

        [SerializeField]
        private DamageTypeConfig[] damageTypes = Array.Empty<DamageTypeConfig>();

        // Modifier

        [Header("Modifiers")]

        [SerializeField]
        private EntityDamageModifierProperty[] modifiers;

        public string PropertyId
        {
            get { return propertyId; }
        }

        public DamageTypeConfig[] DamageTypes
        {
            get { return damageTypes; }
        }

        public int ModifierCount
        {
            get
            {
                return modifiers.Length;
            }
        }

        public EntityDamageModifierProperty[] Modifiers
        {
            get { return modifiers; }
        }

        /// <summary>
        /// An empty damageTypes array acts as a wildcard, so every damage type matches. Otherwise
        /// membership is decided by DamageHelper.Contains.
        /// </summary>
        public bool HasDamageType(DamageTypeConfig damageType)
        {

            bool valid = true;

            if (damageTypes.Length > 0)
            {
                valid = DamageHelper.Contains(damageTypes, damageType);
            }

            return valid;
        }

        /// <summary>
        /// True when any modifier applied. All modifiers are tried in order even after one
        /// succeeds, each acting on the same damageEvent.
        /// </summary>
        public bool TryApplyModifier(DamageEventInfo damageEvent)
        {
            bool applied = false;

            DamageTypeConfig damageType = damageEvent.DamageType;
            EntityDamageModifierGroup modifierGroup = damageEvent.ModifierGroup;

            if (HasDamageType(damageType))
            {

                int modIndex = modifiers.Length;
                if (modIndex > 0)
                {
                    for (int i = 0; i < modIndex; i++)
                    {

                        EntityDamageModifierProperty damageModifier = modifiers[i];
                        if (damageModifier.TryApplyModifier(damageEvent))
                        {
                            applied = true;
                        }

                    }
                }

            }

            return applied;
        }
    }
}
