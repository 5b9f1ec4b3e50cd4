using System;
using UnityEngine;

namespace Elnevel.Entity
{
    /// <summary>
    /// Serialized damage modifier rule: filters on damage type and critical flags, can rewrite
    /// critical and condition flags, and adds its modifiers to the event's group.
    /// </summary>
    [Serializable]
    public class EntityDamageModifierProperty
    {
        [SerializeField]
        private string propertyId;

        [Header("Conditions")]
        [SerializeField]
        private DamageTypeConfig[] damageTypes;

        [SerializeField][EnumMask]
        private DamageCriticalFlags requireCriticalFlags;

        [Header("Flags")]
        [SerializeField]
        private MathEnumOperationFlags criticalFlagsOperator;

        [SerializeField][EnumMask]
        private DamageCriticalFlags criticalFlags;

        [SerializeField]
        private MathEnumOperationFlags conditionFlagsOperator;

        [SerializeField][EnumMask]
        private DamageConditionFlags conditionFlags;

        [Header("Modifiers")]
        [SerializeField]
        private EntityDamageModifier[] modifiers;

        // Properties
        public string PropertyId => propertyId;

        public DamageTypeConfig[] DamageTypes => damageTypes;

        public DamageCriticalFlags RequireCriticalFlags => requireCriticalFlags;

        public MathEnumOperationFlags CriticalFlagsOperator => criticalFlagsOperator;

        public DamageCriticalFlags CriticalFlags => criticalFlags;

        public MathEnumOperationFlags ConditionFlagsOperator => conditionFlagsOperator;

        public DamageConditionFlags ConditionFlags => conditionFlags;

        /// <summary>
        /// Inspector serialization gives an empty array rather than null, so this and the loop
        /// below can use Length directly.
        /// </summary>
        public int ModifierCount => modifiers.Length;

        public EntityDamageModifier[] Modifiers => modifiers;

        // Methods

        public EntityDamageModifier GetModifier(int index)
        {
            return modifiers[index];
        }

        /// <summary>
        /// Checks if the damage types match the specified damage type.
        /// </summary>
        /// <param name="damageType">The damage type to test.</param>
        /// <returns>True if the damage types match the specified damage type; otherwise false.</returns>
        /// <remarks>This method returns true if no damage types have been defined.</remarks>
        public bool HasDamageType(DamageTypeConfig damageType)
        {
            bool isValid = true;

            // An empty list matches every damage type; unlike EntityDamageModifierData, a null
            // array is not checked here.
            if (damageTypes.Length > 0)
            {
                isValid = DamageHelper.Contains(damageTypes, damageType);
            }

            return isValid;
        }

        public bool HasRequiredCriticalFlags(DamageCriticalFlags flags)
        {
            // With no requirement, every hit passes; otherwise every critical flag on the hit must
            // be in the required set, and there must be at least one.
            return requireCriticalFlags == DamageCriticalFlags.None || flags != DamageCriticalFlags.None && (requireCriticalFlags & flags) == flags;
        }


        /// <summary>
        /// Evaluates this modifier against the <paramref name="damageEvent"/> to check if it can be applied.
        /// If the modifier is valid, it will update the entity modifier on the <paramref name="damageEvent"/>.
        /// </summary>
        /// <param name="damageEvent">The damage event information.</param>
        /// <returns>True if the <paramref name="damageEvent"/> modifier was updated; otherwise false if the modifier was not applied.</returns>
        public bool TryApplyModifier(DamageEventInfo damageEvent)
        {
            bool isValid = false;

            var damageInfo = damageEvent.DamageType;
            var critical = damageEvent.CriticalFlags;
            var damageModification = damageEvent.ModifierGroup;

            if (HasDamageType(damageInfo) && HasRequiredCriticalFlags(damageEvent.GetCriticalFlags()))
            {
                // Critical flags change before condition flags; later rules see the updated event
                // flags.
                if (criticalFlagsOperator != MathEnumOperationFlags.None)
                {
                    damageEvent.ApplyCriticalFlagOperation(criticalFlags, criticalFlagsOperator);
                    isValid = true;
                }

                if (conditionFlagsOperator != MathEnumOperationFlags.None)
                {
                    damageEvent.ApplyConditionFlagOperation(conditionFlags, conditionFlagsOperator);
                    isValid = true;
                }

                int count = modifiers.Length;

                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        damageModification.Apply(modifiers[i]);
                        isValid = true;
                    }
                }
            }

            return isValid;
        }
    }
}
