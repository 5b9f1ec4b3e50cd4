/*
 * Holds designer-tuned settings for one kind of hit: a roll range, a damage type, secondary damage
 * values, critical flags and a list of target modifiers. A DamageEventInfo either keeps a
 * reference to the asset (SetConfiguration or ApplyValues) or receives field copies through Apply.
 * While it holds the asset, the event's getters read these values instead of its own fields.
 * TryApplyModifier is a separate step that lets each target modifier react to an already built
 * event.
 */
using System;
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Damage", menuName = "Entity/Effects/Damage")]
    public class DamageConfig : ScriptableObject
    {
        [SerializeField] private DamageTypeConfig damageTypeConfig;
        /// <summary>
        /// When the asset is held by an event, CalculateAmount rolls between AmountMin and
        /// AmountMax, while GetBaseDamageAmount returns AmountMin alone.
        /// </summary>
        [SerializeField] private int amountMin = 10;
        [SerializeField] private int amountMax = 10;
        
        /// <summary>
        /// DamageEventInfo.GetCriticalFlags ORs these into the event's own critical flags whenever
        /// the event holds this asset.
        /// </summary>
        [SerializeField] private DamageCriticalFlags criticalFlags;
        
        [SerializeField][Tooltip("Armor damage determines the kind of materials this damage can affect.")][FormerlySerializedAs("armorPenetration")]
        private float armorDamage;
        [SerializeField][Tooltip("Armor penetration determines how much damage can bypass armor.")]
        private float armorPenetration;
        [SerializeField] [Tooltip("Poise damage causes targets or objects to flinch when their poise is broken.")]
        private float poiseDamage;
        [SerializeField] [Tooltip("Guard damage deals damage to targets wielding a shield or blocking weapon.")]
        private float guardDamage;
        [SerializeField] [Tooltip("Sanity damage deals damage to target mind state.")]
        private float sanityDamage;
        [SerializeField] [Tooltip("Lifesteal multiplier converts damage to life for attacker.")]
        private float lifestealMultiplier;
        [SerializeField] private bool ignoreInvincibilityTimer;

        [Header("Modifiers")]
        [SerializeField] private EntityDamageTargetProperty[] targetModifiers = Array.Empty<EntityDamageTargetProperty>();

        [Header("Legacy")]
        [SerializeField] private DamageTypeFlags damageType = DamageTypeFlags.Kinetic;
        [SerializeField] private bool playSound = true;
        
        public DamageTypeConfig DamageTypeConfig => damageTypeConfig;
        public int AmountMin => amountMin;
        public int AmountMax => amountMax;
        public float ArmorDamage => armorDamage;
        public float ArmorPenetration => armorPenetration;
        public float PoiseDamage => poiseDamage;
        public float GuardDamage => guardDamage;
        public float SanityDamage => sanityDamage;
        public float LifestealMultiplier => lifestealMultiplier;
        public DamageTypeFlags DamageType => damageType;
        public DamageCriticalFlags CriticalFlags => criticalFlags;
        public int TargetModifierCount => targetModifiers.Length;
        public EntityDamageTargetProperty[] TargetModifiers => targetModifiers;
        public bool PlaySound => playSound;
        public bool IgnoreInvincibilityTimer => ignoreInvincibilityTimer;
        
        /// <summary>
        /// Writes the amounts, poise, armor, guard and sanity values, type and sound flag into the
        /// event's own fields without storing the asset on it. Lifesteal, critical flags, the
        /// invincibility flag and target modifiers are not written here.
        /// </summary>
        public void Apply(ref DamageEventInfo damageEvent)
        {
            damageEvent.amountMin = amountMin;
            damageEvent.amountMax = amountMax;
            damageEvent.poiseDamage = poiseDamage;
            damageEvent.armorDamage = armorDamage;
            damageEvent.armorPenetration = armorPenetration;
            damageEvent.guardDamage = guardDamage;
            damageEvent.sanityDamage = sanityDamage;
            damageEvent.damageType = damageType;
            damageEvent.damageTypeConfig = damageTypeConfig;
            damageEvent.playSound = playSound;
        }

        /// <summary>
        /// Passes the hit to every target modifier in array order without stopping at the first
        /// success. Returns true if at least one reports applying, and false for an empty array.
        /// </summary>
        public bool TryApplyModifier(EntityBehaviour target, EntityBehaviour instigator, DamageEventInfo damageEvent)
        {
            bool modifierApplied = false;
            
            int modifierCount = targetModifiers.Length;
            if (modifierCount > 0)
            {
                for (int i = 0; i < modifierCount; i++)
                {
                    EntityDamageTargetProperty targetModifier = targetModifiers[i];
                    if (targetModifier.TryApplyModifier(target, instigator, damageEvent))
                    {
                        modifierApplied = true;
                    }
                }
            }

            return modifierApplied;
        }
    }
}
