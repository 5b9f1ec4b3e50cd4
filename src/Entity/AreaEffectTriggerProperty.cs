/*
 * Describes one rule the emitter can trigger on. It holds the conditions (trigger flags, damage
 * types, incoming stim tags, tags on the emitter that block or allow it) and the effect to apply
 * (trigger damage and a random delay range). AreaEffectEmitter.TryFindTriggerProperty reads the
 * counts, calls these tests in turn and uses the first property that passes.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class AreaEffectTriggerProperty
    {
        [SerializeField] string propertyId;

        [Header("Conditions")]
        [SerializeField]
        [EnumMask]
        AreaEffectEmitterTriggerFlags triggerFlags;

        [SerializeField]
        DamageTypeConfig[] damageTypes = new DamageTypeConfig[] { };

        [SerializeField]
        EntityStimTag[] stimTags = new EntityStimTag[] { };

        [SerializeField]
        EntityStimTag[] blockerTags = new EntityStimTag[] { };

        [SerializeField]
        EntityStimTag[] stimTagsOnSelf = new EntityStimTag[] { };

        [Header("Effect")]
        [SerializeField] DamageConfig triggerDamage;
        [SerializeField] float delayMin;
        [SerializeField] float delayMax;

        public string PropertyId => propertyId;
        public int DamageTypeCount => damageTypes.Length;
        public int StimTagCount => stimTags.Length;
        public int StimTagOnSelfCount => stimTagsOnSelf.Length;
        public float DelayMin => delayMin;
        public float DelayMax => delayMax;
        public AreaEffectEmitterTriggerFlags TriggerFlags => triggerFlags;
        public DamageTypeConfig[] DamageTypes => damageTypes;
        public EntityStimTag[] StimTags => stimTags;
        public EntityStimTag[] StimTagsOnSelf => stimTagsOnSelf;
        public EntityStimTag[] BlockerTags => blockerTags;
        public DamageConfig TriggerDamage => triggerDamage;

        /// <summary>
        /// Stricter than the config's any-bit test. A zero mask matches every query; otherwise
        /// every queried bit must be set. Example: mask Damage|Death matches Damage, mask Damage
        /// does not match Damage|Death, and a zero query matches only a zero mask.
        /// </summary>
        public bool HasTriggerFlag(AreaEffectEmitterTriggerFlags flags)
        {
            return (TriggerFlags == 0)
                || (flags != 0 && (TriggerFlags & flags) == flags);
        }

        /// <summary>
        /// An empty list accepts any damage type, but the emitter only calls this when
        /// DamageTypeCount is above zero.
        /// </summary>
        public bool HasDamageType(DamageTypeConfig damageType)
        {
            return damageTypes.Length <= 0
                || DamageHelper.Contains(damageTypes, damageType);
        }

        /// <summary>
        /// The emitter calls this only when StimTagCount is above zero.
        /// </summary>
        public bool HasAnyStimTags(EntityStimTag[] tags)
        {
            return EntityStimHelper.HasAnyStimTags(stimTags, tags);
        }

        public bool HasAnyStimTagsOnSelf(EntityStimTag[] tags)
        {
            return EntityStimHelper.HasAnyStimTags(stimTagsOnSelf, tags);
        }

        /// <summary>
        /// Reports only whether any blockers are configured; the emitter tests them against its own
        /// stim receiver.
        /// </summary>
        public bool HasAnyBlockerStimTags()
        {
            return blockerTags.Length != 0;
        }

        public bool HasBlockerStimTag(EntityStimTag[] tags)
        {
            return EntityStimHelper.HasAnyStimTags(blockerTags, tags);
        }
    }
}
