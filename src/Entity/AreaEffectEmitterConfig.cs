/*
 * Holds an emitter's trigger setup: the config-wide trigger flags, the ordered trigger properties
 * that AreaEffectEmitter scans, the default trigger damage and blocker tags, and legacy
 * damage-type and stim-tag lists. Legacy stim tags are matched through a hash set of tag ids that
 * is built lazily. OnValidate clears that set, so editor changes rebuild it on next use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "AreaEffectEmitter", menuName = "Entity/Components/Area Effect Emitter")]
    public class AreaEffectEmitterConfig : ScriptableObject
    {
        [SerializeField, EnumMask]
        AreaEffectEmitterTriggerFlags triggerFlags;

        [SerializeField]
        AreaEffectTriggerProperty[] triggerProperties = new AreaEffectTriggerProperty[] { };

        [SerializeField] DamageConfig triggerDamage;
        [SerializeField] EntityStimTag[] blockerStimTags = new EntityStimTag[] { };

        [Header("Legacy")]
        [SerializeField] DamageTypeConfig[] triggerDamageTypes = new DamageTypeConfig[] { };
        [SerializeField] EntityStimTag[] triggerStimTags = new EntityStimTag[] { };

        /// <summary>
        /// Built on the first HasTriggerStim call, so each incoming tag costs one set lookup
        /// instead of a scan of the array.
        /// </summary>
        private HashSet<PropertyName> tagHash;

        public int TriggerPropertyCount => triggerProperties.Length;
        public AreaEffectEmitterTriggerFlags TriggerFlags => triggerFlags;
        public DamageConfig TriggerDamage => triggerDamage;
        public EntityStimTag[] TriggerStimTags => triggerStimTags;
        public EntityStimTag[] BlockerStimTags => blockerStimTags;

        private bool HasCachedTags { get; set; }

        /// <summary>
        /// Unity calls this when the asset is edited; dropping the cache makes the next
        /// HasTriggerStim call rebuild it from the edited tags.
        /// </summary>
        private void OnValidate()
        {
            tagHash = null;
            HasCachedTags = false;
        }

        /// <summary>
        /// Duplicate tag ids collapse into a single set entry.
        /// </summary>
        private void CacheTags()
        {
            tagHash = new HashSet<PropertyName>();
            for (int i = 0, count = triggerStimTags.Length; i < count; i++)
            {
                tagHash.Add(triggerStimTags[i].TagId);
            }
            HasCachedTags = true;
        }

        /// <summary>
        /// The index must lie between 0 and TriggerPropertyCount - 1, or the array access throws.
        /// </summary>
        public AreaEffectTriggerProperty GetTriggerProperty(int index)
        {
            return triggerProperties[index];
        }

        /// <summary>
        /// Any-bit rule: a mask of Damage|Death queried with Death returns true.
        /// </summary>
        public bool HasTriggerFlag(AreaEffectEmitterTriggerFlags flags)
        {
            return (triggerFlags & flags) != 0;
        }

        public bool HasTriggerDamageType(DamageTypeConfig damageType)
        {
            return DamageHelper.Contains(triggerDamageTypes, damageType);
        }

        /// <summary>
        /// Returns true at the first incoming tag whose id is cached, and false for an empty array.
        /// Example: with cached ids {A, B} and tags [C, B], it returns true on the second tag.
        /// </summary>
        public bool HasTriggerStim(EntityStimTag[] tags)
        {
            if (!HasCachedTags)
            {
                CacheTags();
            }
            for (int i = 0, count = tags.Length; i < count; i++)
            {
                if (tagHash.Contains(tags[i].TagId))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
