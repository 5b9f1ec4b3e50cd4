/*
 * Serializable per-target settings for an area effect. They decide which entities it may affect,
 * through the target filter, condition flags, sightline block layers, view range and view angle.
 * They also set what it does to those entities: a delay range, damage, force, entity effect,
 * contact fire, stim actions and stim tags. It is plain data exposed read-only; its only logic
 * passes target checks to the filter and tests condition flags.
 */
using System;
using Elnevel.Entity.Effects;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class AreaEffectTargetProperty
    {
        [SerializeField] string propertyId;

        [Header("Target")]
        [SerializeField] EntityTargetFilterProperty targetFilter;

        [SerializeField, EnumMask]
        AreaEffectTargetConditionFlags conditionFlags;

        [SerializeField] Vector3 originFallbackOffset;
        [SerializeField] AimTargetConfig aimTarget;

        /// <summary>
        /// Exposed under the name SightlineBlockLayers.
        /// </summary>
        [SerializeField] LayerMask sightcastBlockLayers;

        [SerializeField] float viewRange;
        /// <summary>
        /// The default of 180 is the largest value the inspector range allows.
        /// </summary>
        [SerializeField, Range(0f, 180f)] float viewAngle = 180f;

        [SerializeField] bool affectTargetOwnerEntity;

        [Header("Effect")]
        [SerializeField] float delayTimeMin;
        [SerializeField] float delayTimeMax;
        [SerializeField] DamageConfig damage;
        [SerializeField] PhysicsForceConfig force;
        [SerializeField] EntityEffect effect;
        [SerializeField] FireSource contactFire;

        [SerializeField] EntityStimAction[] stimActions = new EntityStimAction[] { };
        [SerializeField] EntityStimTag[] stimTags = new EntityStimTag[] { };

        public string PropertyId => propertyId;

        public AreaEffectTargetConditionFlags ConditionFlags => conditionFlags;

        public Vector3 OriginFallbackOffset => originFallbackOffset;
        public AimTargetConfig AimTarget => aimTarget;
        public LayerMask SightlineBlockLayers => sightcastBlockLayers;
        public float ViewRange => viewRange;
        public float ViewAngle => viewAngle;

        public bool AffectTargetOwnerEntity => affectTargetOwnerEntity;

        public float DelayTimeMin => delayTimeMin;
        public float DelayTimeMax => delayTimeMax;
        public DamageConfig Damage => damage;
        public PhysicsForceConfig Force => force;
        public EntityEffect Effect => effect;
        public FireSource ContactFire => contactFire;

        public int StimActionCount => stimActions.Length;
        public int StimTagCount => stimTags.Length;

        public EntityStimAction[] StimActions => stimActions;
        public EntityStimTag[] StimTags => stimTags;

        /// <summary>
        /// The decision rests entirely on the serialized target filter, given both the candidate
        /// target and the instigator.
        /// </summary>
        public bool AllowEntityTarget(EntityBehaviour target, EntityBehaviour instigator)
        {
            return targetFilter.AllowEntityTarget(target, instigator);
        }

        /// <summary>
        /// Any-bit rule: a mask of A|B queried with B returns true, and a zero query always returns
        /// false.
        /// </summary>
        public bool HasConditionFlag(AreaEffectTargetConditionFlags flags)
        {
            return (conditionFlags & flags) != 0;
        }
    }
}
