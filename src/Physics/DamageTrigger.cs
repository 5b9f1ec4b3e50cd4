/*
 * Defines a damage-trigger asset holding an ordered list of target properties, each pairing an
 * entity target filter with the damage, force, delay, condition and sound settings for targets
 * that pass it. Lookups test the properties in array order against a target and instigator and
 * stop at the first whose filter accepts them.
 */
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Sound;

namespace Elnevel.Physics
{
    [CreateAssetMenu(fileName = "DamageTrigger", menuName = "Trigger/Damage")]
    public class DamageTriggerConfig : ScriptableObject
    {
        [SerializeField]
        private DamageTriggerTargetProperty[] targetProperties = System.Array.Empty<DamageTriggerTargetProperty>();

        /// <summary>
        /// Returns true as soon as one filter accepts; an empty array yields false.
        /// </summary>
        public bool HasTargetProperty(EntityBehaviour target, EntityBehaviour instigator)
        {
            int count = targetProperties.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    DamageTriggerTargetProperty property = targetProperties[i];
                    bool allowTarget = property.AllowEntityTarget(target, instigator);
                    if (allowTarget) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan as HasTargetProperty but hands back the first accepting property, so earlier
        /// entries win when filters overlap; property is null whenever it returns false.
        /// </summary>
        public bool TryGetTargetProperty(EntityBehaviour target, EntityBehaviour instigator, out DamageTriggerTargetProperty property)
        {
            int count = targetProperties.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    property = targetProperties[i];
                    bool allowTarget = property.AllowEntityTarget(target, instigator);
                    if (allowTarget) return true;
                }
            }

            property = null;
            return false;
        }
    }

    [System.Serializable]
    public class DamageTriggerTargetProperty
    {
        [SerializeField]
        private string propertyId;

        [Header("Target")]
        [SerializeField]
        private EntityTargetFilterProperty targetFilter;

        [Header("Effect")]
        [SerializeField]
        private float delayTimeMin;
        [SerializeField]
        private float delayTimeMax;
        [SerializeField]
        private DamageConfig damageConfig;
        [SerializeField]
        private PhysicsForceConfig forceConfig;
        [SerializeField, EnumMask]
        private DamageConditionFlags conditionFlags;
        [SerializeField]
        private bool playSoundOnTarget;
        [SerializeField]
        private EntitySoundChannelAction soundEvent;

        public string PropertyId => propertyId;
        public EntityTargetFilterProperty TargetFilter => targetFilter;
        /// <summary>
        /// Calls MathHelper.RandomFloat with the min and max on every read, so two reads can
        /// differ; read it once when the same delay is needed twice.
        /// </summary>
        public float DelayTime => MathHelper.RandomFloat(delayTimeMin, delayTimeMax);
        public DamageConfig DamageConfig => damageConfig;
        public DamageConditionFlags ConditionFlags => conditionFlags;
        public PhysicsForceConfig ForceConfig => forceConfig;
        public EntitySoundChannelAction SoundEvent => soundEvent;
        public bool PlaySoundOnTarget => playSoundOnTarget;

        /// <summary>
        /// Acceptance rests entirely on the target filter; the effect fields play no part in it.
        /// </summary>
        public bool AllowEntityTarget(EntityBehaviour target, EntityBehaviour instigator) =>
            targetFilter.AllowEntityTarget(target, instigator);
    }
}
