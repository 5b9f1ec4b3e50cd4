using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Entity
{
    /// <summary>
    /// Modifier entry chosen by critical hit flags; when any required flag is present it can alter
    /// condition flags and adds its modifiers to a group.
    /// </summary>
    [Serializable]
    public class EntityDamageCriticalProperty
    {
        [SerializeField]
        [EnumMask, FormerlySerializedAs("criticalFlags")]
        private DamageCriticalFlags requireCriticalFlags;

        [SerializeField]
        private MathEnumOperationFlags conditionFlagsOperator;

        [SerializeField][EnumMask]
        private DamageConditionFlags conditionFlags;

        [SerializeField]
        private EntityDamageModifierProperty modifier;

        // Properties

        public MathEnumOperationFlags ConditionFlagsOperator => conditionFlagsOperator;

        public DamageConditionFlags ConditionFlags => conditionFlags;

        public EntityDamageModifierProperty Modifier => modifier;

        // Methods

        public bool HasCriticalFlags(DamageCriticalFlags flags)
        {
            // Passes when any bit is shared; with no required flags set it never matches.
            return (requireCriticalFlags & flags) != 0;
        }

        /// <summary>
        /// Evaluates the modifier against the <paramref name="damageEvent"/>, and if it is valid,
        /// it updates the entity modifier on the <paramref name="damageEvent"/>.
        /// </summary>
        /// <param name="damageEvent">The damage event information.</param>
        /// <returns><c>true</c> if the <paramref name="damageEvent"/> modifier was updated; otherwise <c>false</c> if the modifier was not applied.</returns>
        public bool TryApplyModifier(DamageEventInfo damageEvent)
        {
            return TryApplyModifier(damageEvent, damageEvent.ModifierGroup);
        }

        /// <summary>
        /// Evaluates the modifier against the <paramref name="damageEvent"/>, and if it is valid,
        /// it updates the <paramref name="modifierGroup"/>.
        /// </summary>
        /// <param name="damageEvent">The damage event information.</param>
        /// <param name="modifierGroup">The modifier group to update.</param>
        /// <returns><c>true</c> if the <paramref name="modifierGroup"/> was updated; otherwise <c>false</c> if the modifier was not applied.</returns>
        public bool TryApplyModifier(DamageEventInfo damageEvent, EntityDamageModifierGroup modifierGroup)
        {
            bool isValid = false;

            if (HasCriticalFlags(damageEvent.GetCriticalFlags()))
            {
                // The default operator means condition flags are left unchanged.
                if (conditionFlagsOperator != default) {
                    damageEvent.ApplyConditionFlagOperation(conditionFlags, conditionFlagsOperator);
                }

                modifierGroup.Apply(modifier.Modifiers);
                isValid = true;
            }

            return isValid;
        }
    }
}
