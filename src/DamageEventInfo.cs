/*
 * Carries the mutable state of one hit: who was involved, where it landed, the damage values,
 * flags, the modifier and stim groups, and the outcome. Values come either from a referenced
 * DamageConfig, which the getters prefer while HasConfig is true, or from the event's own fields.
 * Most getters then pass the chosen value through modifierGroup, so modifiers adjust config and
 * raw values alike. Clear resets an instance for reuse, ApplyValues(DamageConfig) prepares it from
 * an asset, and ApplyValues(DamageEventInfo) copies another event into it.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel
{
    public class DamageEventInfo
    {
        public GameObject target;
        public GameObject source;
        public GameObject instigator;
        public DamageTypeConfig damageTypeConfig;
        public EntityDamageModifierGroup modifierGroup;
        public EntityStimTagGroup stimGroup;
        public EntityModelFX modelFX;
        
        /// <summary>
        /// A separately stored amount: GetBaseDamageAmount returns it only when no config is held,
        /// and CalculateAmount never reads it.
        /// </summary>
        public int amount;
        public int amountMin;
        public int amountMax;
        /// <summary>
        /// Clear resets this to -1 rather than 0.
        /// </summary>
        public int hitboxIndex;
        public float armorDamage;
        public float armorPenetration;
        public float poiseDamage;
        public float guardDamage;
        public float sanityDamage;
        public float lifestealMultiplier;
        public DamageTypeFlags damageType;
        public DamageCriticalFlags criticalFlags;
        public DamageConditionFlags conditionFlags;
        public Vector3 origin;
        public Vector3 forward;
        public Vector3 direction;
        public Vector3 point;
        public Vector3 normal;
        public PhysicsForceParams force;
        public bool playSound;
        public bool ignoreInvincibilityTimer;
        public float time;
        public EntityDamageResult result;
        
        /// <summary>
        /// Referenced asset. While HasConfig is true, the amount, critical and secondary damage
        /// getters read from it instead of the matching fields.
        /// </summary>
        private DamageConfig config;

        /// <summary>
        /// Both groups are created once here. Clear and ApplyValues empty or refill these objects
        /// rather than replacing them.
        /// </summary>
        public DamageEventInfo()
        {
            modifierGroup = new EntityDamageModifierGroup();
            stimGroup = new EntityStimTagGroup();
        }

        public DamageConfig Config => config;

        /// <summary>
        /// Prefers the config's type, so copying from an event that holds a config takes that
        /// config's type, not the other event's field.
        /// </summary>
        public DamageTypeConfig DamageType => HasConfig ? config.DamageTypeConfig : damageTypeConfig;
        public GameObject Source => source;
        public GameObject Target => target;
        public GameObject Instigator => instigator;

        public EntityDamageModifierGroup ModifierGroup => modifierGroup;
        public EntityStimTagGroup StimGroup => stimGroup;
        public EntityModelFX ModelFX => modelFX;
        
        public DamageConditionFlags ConditionFlags => conditionFlags;
        public DamageCriticalFlags CriticalFlags => criticalFlags;
        public PhysicsForceParams Force => force;
        public bool IsSilent => (conditionFlags & DamageConditionFlags.Silent) != 0;
        
        /// <summary>
        /// SetConfiguration, both ApplyValues overloads and Clear keep this in step with config, so
        /// the getters test a bool instead of comparing the asset to null.
        /// </summary>
        public bool HasConfig { get; private set; }
        
        /// <summary>
        /// Passing null clears HasConfig, so the getters fall back to this event's own fields.
        /// </summary>
        public void SetConfiguration(DamageConfig config)
        {
            this.config = config;
            HasConfig = config != null;
        }
        
        /// <summary>
        /// Stores the asset, copies a subset of its values into the fields, then empties both
        /// groups so nothing carries over from an earlier hit. config must not be null, or the
        /// property reads throw.
        /// </summary>
        public void ApplyValues(DamageConfig config)
        {
            SetConfiguration(config);
            
            amountMin = config.AmountMin;
            amountMax = config.AmountMax;
            damageTypeConfig = config.DamageTypeConfig;
            damageType = config.DamageType;
            poiseDamage = config.PoiseDamage;
            playSound = config.PlaySound;
            ignoreInvincibilityTimer = config.IgnoreInvincibilityTimer;
            
            modifierGroup.Clear();
            stimGroup.ClearStimTags();
        }
        
        /// <summary>
        /// Copies another event field by field. The stim and modifier groups are refilled through
        /// this event's own group objects instead of taking the other event's instances.
        /// </summary>
        public void ApplyValues(DamageEventInfo damageEvent)
        {
            config = damageEvent.Config;
            HasConfig = config != null;
            source = damageEvent.Source;
            target = damageEvent.Target;
            instigator = damageEvent.Instigator;
            point = damageEvent.point;
            direction = damageEvent.direction;
            normal = damageEvent.normal;
            force = damageEvent.Force;
            damageTypeConfig = damageEvent.DamageType;
            damageType = damageEvent.damageType;
            hitboxIndex = damageEvent.hitboxIndex;
            amount = damageEvent.amount;
            amountMin = damageEvent.amountMin;
            amountMax = damageEvent.amountMax;
            armorDamage = damageEvent.armorDamage;
            armorPenetration = damageEvent.armorPenetration;
            poiseDamage = damageEvent.poiseDamage;
            guardDamage = damageEvent.guardDamage;
            sanityDamage = damageEvent.sanityDamage;
            lifestealMultiplier = damageEvent.lifestealMultiplier;
            criticalFlags = damageEvent.CriticalFlags;
            conditionFlags = damageEvent.ConditionFlags;
            modelFX = damageEvent.ModelFX;
            ignoreInvincibilityTimer = damageEvent.ignoreInvincibilityTimer;
            time = damageEvent.time;
            playSound = damageEvent.playSound;
            result = damageEvent.result;
            
            stimGroup.SetStimTags(damageEvent.StimGroup);
            modifierGroup.SetModifiers(damageEvent.ModifierGroup);
        }

        /// <summary>
        /// Rolls between the min and max, taken from the config when one is held and from the
        /// fields otherwise, lets the modifier group adjust the roll, scales it and rounds.
        /// Example: min 8, max 12, roll 10, group leaves 10, modifier 1.5 gives 15.0, which returns
        /// 15. A half such as 12.5 rounds to the even 12.
        /// </summary>
        public int CalculateAmount(float modifier)
        {
            float result = 0f;

            int minimum = 0;
            int maximum = 0;
            if (HasConfig)
            {
                minimum = config.AmountMin;
                maximum = config.AmountMax;
            }
            else
            {
                minimum = amountMin;
                maximum = amountMax;
            }

            result = MathHelper.RandomInt(minimum, maximum);
            result = modifierGroup.GetAmountModifier(result);
            result *= modifier;
            return Mathf.RoundToInt(result);
        }

        public bool HasCriticalFlags(DamageCriticalFlags flags)
        {
            // True only if every bit of flags is set in the merged flags. Passing None always
            // returns true.
            return (GetCriticalFlags() & flags) == flags;
        }

        /// <summary>
        /// Merges the event's own flags with the config's by OR, so a flag set on the config still
        /// shows after SetCriticalFlags.
        /// </summary>
        public DamageCriticalFlags GetCriticalFlags()
        {
            DamageCriticalFlags result = criticalFlags;
            if (HasConfig)
            {
                result |= config.CriticalFlags;
            }
            return result;
        }
        
        public void SetCriticalFlags(DamageCriticalFlags flags)
        {
            criticalFlags = flags;
        }

        /// <summary>
        /// Starts from the merged flags, so after this call the config's critical flags are also
        /// stored in the event's own field.
        /// </summary>
        public DamageCriticalFlags ApplyCriticalFlagOperation(DamageCriticalFlags flags, MathEnumOperationFlags operation)
        {
            DamageCriticalFlags result = GetCriticalFlags();
            result.ApplyOperation(flags, operation);
            criticalFlags = result;
            return result;
        }

        public DamageConditionFlags GetConditionFlags()
        {
            return conditionFlags;
        }
        
        /// <summary>
        /// Only adds flags: the Silent and Backstab hit flags are ORed in, and existing condition
        /// flags are never cleared here.
        /// </summary>
        public void SetConditionFlags(AttackHitFlags hitFlags)
        {
            if ((hitFlags & AttackHitFlags.Silent) != 0)
            {
                conditionFlags |= DamageConditionFlags.Silent;
            }
            
            if ((hitFlags & AttackHitFlags.Backstab) != 0)
            {
                conditionFlags |= DamageConditionFlags.Backstab;
            }
        }
        
        public bool HasConditionFlags(DamageConditionFlags flags)
        {
            return (conditionFlags & flags) == flags;
        }
        
        public DamageConditionFlags ApplyConditionFlagOperation(DamageConditionFlags flags, MathEnumOperationFlags operation)
        {
            DamageConditionFlags result = GetConditionFlags();
            result.ApplyOperation(flags, operation);
            conditionFlags = result;
            return result;
        }

        /// <summary>
        /// Replaces the reference, so the event then shares the caller's group, and a later Clear
        /// or ApplyValues empties that same object.
        /// </summary>
        public void SetModifierGroup(EntityDamageModifierGroup group)
        {
            modifierGroup = group;
        }

        public void SetModelFX(EntityModelFX modelFX)
        {
            this.modelFX = modelFX;
        }
        
        /// <summary>
        /// With a config this is the config's minimum, not a roll. Without one it is the amount
        /// field, not amountMin.
        /// </summary>
        public int GetBaseDamageAmount()
        {
            int result = 0;
            if (HasConfig)
            {
                result = config.AmountMin;
            }
            else
            {
                result = amount;
            }
            return result;
        }

        /// <summary>
        /// This and the following getters pick the config value when one is held, otherwise the
        /// event's own field, then let the modifier group adjust it. Example: no config and
        /// armorDamage 5 sends 5 to GetArmorDamageModifier.
        /// </summary>
        public float GetArmorDamageAmount()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.ArmorDamage;
            }
            else
            {
                result = armorDamage;
            }

            result = modifierGroup.GetArmorDamageModifier(result);
            return result;
        }
        
        public float GetArmorPenetrationAmount()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.ArmorPenetration;
            }
            else
            {
                result = armorPenetration;
            }

            result = modifierGroup.GetArmorPenetrationModifier(result);
            return result;
        }

        public float GetPoiseDamageAmount()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.PoiseDamage;
            }
            else
            {
                result = poiseDamage;
            }

            result = modifierGroup.GetPoiseDamageModifier(result);
            return result;
        }
        
        public float GetGuardDamageAmount()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.GuardDamage;
            }
            else
            {
                result = guardDamage;
            }

            result = modifierGroup.GetGuardDamageModifier(result);
            return result;
        }
        
        public float GetSanityDamageAmount()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.SanityDamage;
            }
            else
            {
                result = sanityDamage;
            }

            result = modifierGroup.GetSanityDamageModifier(result);
            return result;
        }
        
        /// <summary>
        /// Without a config this reads the lifestealMultiplier field, which is set directly or
        /// copied by ApplyValues(DamageEventInfo).
        /// </summary>
        public float GetLifestealMultiplier()
        {
            float result = 0f;
            if (HasConfig)
            {
                result = config.LifestealMultiplier;
            }
            else
            {
                result = lifestealMultiplier;
            }

            result = modifierGroup.GetLifestealMultiplier(result);
            return result;
        }

        /// <summary>
        /// Returns the event to its reset state for reuse. hitboxIndex becomes -1 and playSound
        /// becomes true, so a cleared event is not all zeros.
        /// </summary>
        public void Clear()
        {
            config = null;
            HasConfig = false;
            
            source = null;
            target = null;
            instigator = null;
            hitboxIndex = -1;
            amount = 0;
            amountMin = 0;
            amountMax = 0;
            damageTypeConfig = null;
            damageType = DamageTypeFlags.None;
            armorDamage = 0f;
            armorPenetration = 0f;
            poiseDamage = 0f;
            guardDamage = 0f;
            sanityDamage = 0f;
            lifestealMultiplier = 0f;
            criticalFlags = DamageCriticalFlags.None;
            conditionFlags = DamageConditionFlags.None;
            modifierGroup.Clear();
            stimGroup.ClearStimTags();
            modelFX = null;
            origin = default;
            direction = default;
            point = default;
            normal = default;
            force.Clear();
            ignoreInvincibilityTimer = false;
            playSound = true;
            time = 0f;
            result = EntityDamageResult.None;
        }
    }
}
