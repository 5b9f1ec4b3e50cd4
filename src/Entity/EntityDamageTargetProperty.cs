/*
 * Holds one damage-target rule: a target filter plus a list of damage modifiers, editable in the
 * inspector or filled from an EntityDamageTargetConfig. TryApplyModifier first asks the filter
 * whether the target and instigator pair is allowed. Only if it is, each modifier is offered the
 * damage event. The constructor and ApplyConfig both copy the filter and modifier array straight
 * from the config.
 */
using System;
using UnityEngine;
using UnityEngine.Pool;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityDamageTargetProperty
    {

        [SerializeField]
        private string propertyId;

        // Target

        [Header("Target")]

        [SerializeField]
        private EntityTargetFilterProperty targetFilter;

        // Modifier

        [Header("Modifiers")]

        [SerializeField]
        private EntityDamageModifierProperty[] modifiers;

        public EntityDamageTargetProperty(EntityDamageTargetConfig config)
        {
            targetFilter = config.TargetFilter;
            modifiers = config.Modifiers;
        }

        public string PropertyId
        {
            get { return propertyId; }
        }

        public EntityTargetFilterProperty TargetFilter
        {
            get { return targetFilter; }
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
        /// Replaces only the filter and the modifiers; propertyId keeps its serialized value.
        /// </summary>
        public void ApplyConfig(EntityDamageTargetConfig config)
        {
            targetFilter = config.TargetFilter;
            modifiers = config.Modifiers;
        }

        /// <summary>
        /// Argument order is target first, then instigator, matching the filter call.
        /// </summary>
        public bool AllowEntityTarget(EntityBehaviour target, EntityBehaviour instigator)
        {
            return targetFilter.AllowEntityTarget(target, instigator);
        }

        /// <summary>
        /// Returns true if at least one modifier reported a change. The loop does not stop at the
        /// first success, so every modifier gets the same damageEvent in array order and can build
        /// on earlier changes.
        /// </summary>
        public bool TryApplyModifier(EntityBehaviour target, EntityBehaviour instigator, DamageEventInfo damageEvent)
        {
            bool applied = false;

            if (AllowEntityTarget(target, instigator))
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
