namespace Elnevel.Entity
{
    /// <summary>
    /// Runtime copy of an EntityDamageModifierProperty, optionally with a different damage type
    /// list. The modifier array is shared with the property, not copied.
    /// </summary>
    public class EntityDamageModifierData
    {
        private string propertyId;

        private DamageTypeConfig[] damageTypes;

        private DamageCriticalFlags requireCriticalFlags;
        private MathEnumOperationFlags criticalFlagsOperator;
        private DamageCriticalFlags criticalFlags;

        private MathEnumOperationFlags conditionFlagsOperator;
        private DamageConditionFlags conditionFlags;

        private EntityDamageModifier[] modifiers;

        // Constructors
        public EntityDamageModifierData(DamageTypeConfig[] damageTypes, EntityDamageModifierProperty modifierProperty)
        {
            propertyId = modifierProperty.PropertyId;

            this.damageTypes = damageTypes;

            requireCriticalFlags = modifierProperty.RequireCriticalFlags;
            criticalFlagsOperator = modifierProperty.CriticalFlagsOperator;
            criticalFlags = modifierProperty.CriticalFlags;

            conditionFlagsOperator = modifierProperty.ConditionFlagsOperator;
            conditionFlags = modifierProperty.ConditionFlags;

            modifiers = modifierProperty.Modifiers;
        }

        /// <summary>
        /// This constructor leaves damageTypes null, which HasDamageType treats as matching every
        /// type.
        /// </summary>
        public EntityDamageModifierData(EntityDamageModifierProperty modifierProperty)
        {
            propertyId = modifierProperty.PropertyId;

            requireCriticalFlags = modifierProperty.RequireCriticalFlags;
            criticalFlagsOperator = modifierProperty.CriticalFlagsOperator;
            criticalFlags = modifierProperty.CriticalFlags;

            conditionFlagsOperator = modifierProperty.ConditionFlagsOperator;
            conditionFlags = modifierProperty.ConditionFlags;

            modifiers = modifierProperty.Modifiers;
        }

        // Properties
        public string PropertyId => propertyId;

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

            if (damageTypes != null && damageTypes.Length > 0)
            {
                isValid = DamageHelper.Contains(damageTypes, damageType);
            }

            return isValid;
        }

        public bool HasRequiredCriticalFlags(DamageCriticalFlags flags)
        {
            // With no requirement, every hit passes. Otherwise the hit needs at least one flag,
            // all of which are in the required set; for example, required A|B passes a hit of A
            // but not a hit of A|C.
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

            // Even when the filters pass, the result stays false unless an operator is set or
            // there is at least one modifier.
            if (HasDamageType(damageInfo) && HasRequiredCriticalFlags(damageEvent.GetCriticalFlags()))
            {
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
                        // Each entry is added as is; the stored operation decides how it combines
                        // when values are read.
                        damageModification.Apply(modifiers[i]);
                        isValid = true;
                    }
                }
            }

            return isValid;
        }
    }
}
