/*
 * A defense rule that decides, per damage event, whether an instigator's damage is cancelled or
 * changed. TryApplyModifier first runs the instigator filter and the damage-type check. It then
 * zeroes the amount for an immune rule. Otherwise it strips matching critical flags from the event
 * and runs each modifier on it. The amount and the critical-fail result come back to the caller
 * through ref parameters.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityDefenseProperty
    {

        [SerializeField]
        private string propertyId;

        /// <summary>
        /// When set, a matching hit is zeroed, and critical stripping and modifiers are skipped.
        /// </summary>
        [SerializeField]
        private bool isImmune;

        // Type

        [Header("Types")]

        [SerializeField]
        private DamageTypeConfig[] damageTypes = Array.Empty<DamageTypeConfig>();

        // Target

        [Header("Target")]

        [SerializeField]
        private EntityGroupConfig groupConfig;

        [SerializeField]
        [EnumMask]
        private EntityGroupFlags groupFlags;

        [SerializeField]
        private EntityTargetFlags ignoreTargetTypes;

        [SerializeField]
        private EntityStimTag[] stimTags = Array.Empty<EntityStimTag>();

        // Modifier

        [Header("Modifiers")]

        [SerializeField]
        private DamageCriticalFlags criticalImmunity;

        [SerializeField]
        private EntityDamageModifierProperty[] modifiers;

        public string PropertyId
        {
            get { return propertyId; }
        }

        public int DamageTypeCount
        {
            get
            {
                return damageTypes.Length;
            }
        }

        public bool IsImmune
        {
            get
            {
                return isImmune;
            }
        }

        public DamageCriticalFlags CriticalImmunity
        {
            get
            {
                return criticalImmunity;
            }
        }

        // Instigator

        public bool AllowEntityInstigator(EntityBehaviour instigator, EntityBehaviour target, GameObject source)
        {

            bool allowed = true;

            if (groupConfig)
            {
                allowed = groupConfig.Contains(instigator);
            }
            else if (groupFlags != EntityGroupFlags.None)
            {
                EntityGroupFlags instigatorFlags = instigator.EntityGroupFlags;
                allowed = (groupFlags & instigatorFlags) != 0;
            }
            else
            {
                if (stimTags.Length > 0)
                {
                    if (instigator.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
                    {
                        allowed = stimReceiver.HasAnyStimTags(stimTags);
                    }
                }
            }

            // Ignore Targets

            if (allowed && ignoreTargetTypes != EntityTargetFlags.None)
            {

                // Exempt self

                if (HasIgnoreTargetType(EntityTargetFlags.Self) && target.gameObject == source)
                {
                    allowed = false;
                    return allowed;
                }

                // Exempt Ally or Enemy

                if (HasIgnoreTargetType(EntityTargetFlags.Allied) || HasIgnoreTargetType(EntityTargetFlags.Hostile))
                {
                    // Ally and enemy exemptions need an AIEntity target. For other targets, and
                    // for relations other than Allied or Enemy, the earlier result stands.
                    if (target is AIEntity targetAIEntity)
                    {

                        Elnevel.AI.AIRelationType relationType = targetAIEntity.GetRelationship(instigator);
                        allowed = relationType switch
                        {
                            Elnevel.AI.AIRelationType.Allied => !HasIgnoreTargetType(EntityTargetFlags.Allied),
                            Elnevel.AI.AIRelationType.Enemy => !HasIgnoreTargetType(EntityTargetFlags.Hostile),
                            _ => allowed,
                        };

                    }
                }

            }

            return allowed;
        }

        /// <summary>
        /// An empty damageTypes list matches every damage type.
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

        public DamageTypeConfig GetDamageType(int index)
        {
            return damageTypes[index];
        }

        // Ignore Target Flags

        public bool HasIgnoreTargetType(EntityTargetFlags flags)
        {
            return ignoreTargetTypes != EntityTargetFlags.None && flags != EntityTargetFlags.None && (ignoreTargetTypes & flags) == flags;
        }

        /// <summary>
        /// Note the order here is instigator then target, while EntityDamageTargetProperty uses
        /// target then instigator.
        /// </summary>
        public bool TryApplyModifier(EntityBehaviour instigator, EntityBehaviour target, DamageEventInfo damageEvent, ref int amount, ref bool criticalFail)
        {
            bool applied = false;

            if(AllowEntityInstigator(instigator, target, damageEvent.Source) && HasDamageType(damageEvent.DamageType))
            {

                if (isImmune)
                {
                    amount = 0;
                    applied = true;
                }
                else
                {

                    // Example: criticalImmunity = Headshot|Backstab. An event with only Headshot
                    // is stripped to no critical flags, and criticalFail is set. An event with
                    // Headshot|Critical is not a subset, so it is left as is.
                    DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();

                    if (HasCriticalImmunity(criticalFlags))
                    {
                        criticalFlags = DamageHelper.ApplyOperation(ref criticalFlags, criticalImmunity, MathEnumOperationFlags.Remove);
                        damageEvent.SetCriticalFlags(criticalFlags);
                        criticalFail = true;
                        applied = true;
                    }

                    // Modifiers run even after critical stripping, and they act on damageEvent
                    // rather than amount.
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

            }

            return applied;
        }

        /// <summary>
        /// True only when every incoming critical bit is covered by criticalImmunity. This is
        /// stricter than EntityDefenseConfig's any-overlap check.
        /// </summary>
        public bool HasCriticalImmunity(DamageCriticalFlags flags)
        {
            return criticalImmunity != DamageCriticalFlags.None && flags != DamageCriticalFlags.None && (criticalImmunity & flags) == flags;
        }
    }
}
