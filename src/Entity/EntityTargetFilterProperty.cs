/*
 * Inspector-set filter that decides whether an entity may be targeted. AllowEntityTarget runs its
 * checks in a fixed order and returns false at the first one that fails. Each check runs only when
 * it is configured: group membership, group flags, the target flags the instigator reports,
 * layers, AI size and faction for AI targets, and required or excluded stim tags. With nothing
 * configured, every target passes.
 */
using System;
using Elnevel.AI;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityTargetFilterProperty
    {
        [SerializeField] private EntityGroupConfig entityGroup;
        [SerializeField, EnumMask] private EntityGroupFlags entityGroupFlags;
        [SerializeField] private EntityTargetFlags targetFlags;
        [SerializeField] private LayerMask targetLayers;
        [SerializeField] private AIFactionGroup faction;

        [Header("AI")]
        [SerializeField, EnumMask] private AITargetSize aiTargetSizes = AITargetSize.All;

        [Header("Stims")]
        [SerializeField] private EntityStimTag[] stimTags = Array.Empty<EntityStimTag>();
        [SerializeField] private EntityStimTag[] ignoreStimTags = Array.Empty<EntityStimTag>();

        public bool AllowEntityTarget(EntityBehaviour target, EntityBehaviour instigator)
        {
            if (entityGroup && !entityGroup.Contains(target))
            {
                return false;
            }
            
            // At least one flag must be shared, and a target with no group flags is rejected
            // outright. For example, filter A|B passes a target with B and rejects one with only
            // C.
            if (entityGroupFlags != EntityGroupFlags.None)
            {
                EntityGroupFlags flags = target.EntityGroupFlags;
                if (flags != EntityGroupFlags.None)
                {
                    if ((entityGroupFlags & flags) == EntityGroupFlags.None) return false;
                }
                else return false;
            }

            // Skipped when there is no instigator, so target flags only constrain targets judged
            // from an instigator.
            if (targetFlags != EntityTargetFlags.None && instigator)
            {
                EntityTargetFlags flags = instigator.GetTargetFlags(target);
                if (flags != EntityTargetFlags.None)
                {
                    if ((targetFlags & flags) == EntityTargetFlags.None) return false;
                }
                else return false;
            }
            
            // A mask of 0 means any layer.
            if (targetLayers != 0)
            {
                if (!LayerHelper.Contains(targetLayers, target.gameObject)) return false;
            }
            
            // Non-AI targets skip the size and faction checks.
            if (target is AIEntity aiEntity)
            {
                // None and All both mean no size limit. Any other mask requires the AI's size to
                // lie within it.
                if (aiTargetSizes != AITargetSize.None && aiTargetSizes != AITargetSize.All && !HasAITargetSize(aiEntity)) return false;
                if (faction && aiEntity.Faction != faction) return false;
            }
            
            int stimTagCount = stimTags.Length;
            int ignoreStimTagCount = ignoreStimTags.Length;
            // Without a stim receiver, a target fails only when required tags are set. Ignore tags
            // alone let it pass.
            if (stimTagCount > 0 || ignoreStimTagCount > 0)
            {
                if (target.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver receiver))
                {
                    // One matching tag from the list is enough, both to satisfy the required tags
                    // and to trigger exclusion.
                    if (stimTagCount > 0 && !receiver.HasAnyStimTags(stimTags)) return false;
                    if (ignoreStimTagCount > 0 && receiver.HasAnyStimTags(ignoreStimTags)) return false;
                }
                else if (stimTagCount > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// The AI's size bits must all lie in the mask. With mask A|B, a size of B passes and a
        /// size of C fails. An AI without a mobility component always fails this check.
        /// </summary>
        private bool HasAITargetSize(AIEntity aiEntity)
        {
            bool result = false;
            if (aiEntity.HasComponent(AI.AIComponentFlags.Mobility))
            {
                AITargetSize targetSize = aiEntity.Mobility.TargetSize;
                if ((aiTargetSizes & targetSize) == targetSize)
                {
                    result = true;
                }
            }
            return result;
        }
    }
}
