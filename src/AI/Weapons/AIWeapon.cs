/*
 * Weapon used by an AI entity: it scales attack speed by the current difficulty preset and damage
 * by the owner's combat output, and filters hits by the owner's relationship to the target.
 * CanHitTarget(EntityBehaviour, ...) runs the base check first, gets the relationship through the
 * owner's Targeting component, then passes it to the flag overload, where only Allied and Enemy
 * relations can block a hit.
 */
namespace Elnevel.AI.Weapons {
    using System.Collections.Generic;
    using UnityEngine;
    using Elnevel.Entity;
    using Elnevel.Entity.Weapons;
    using Elnevel.Players;
    
    public class AIWeapon : WeaponEntity {
        [SerializeField] private bool hideOnDeath;

        private Transform originTr;

        private PlayerEntity player;

        public bool HideOnDeath { get { return hideOnDeath; } }
        public AIEntity Owner { get { return owner; } }
        public WeaponModel Model { get { return model; } }
        
        /// <summary>
        /// Read from GameManager on every access, so a difficulty change applies to the next
        /// attack.
        /// </summary>
        private DifficultyPreset DifficultyPreset { get { return GameManager.DifficultySettings.GetDifficultyPreset(); } }

        private AIEntity owner { get { return ownerEntity as AIEntity; } }
        private WeaponModel model { get { return base.model; } }
        private AIWeaponConfig config { get { return base.config as AIWeaponConfig; } }

        public bool AnimEventControlled { get { return config.AnimEventControlled; } }
        public AIAnimationPlayProperty[] DrawAnimProperties { get { return config.DrawAnimProperties; } }
        public AIAnimationPlayProperty[] HolsterAnimProperties { get { return config.HolsterAnimProperties; } }

        protected override void OnInitialize() {
            base.OnInitialize();
            
            player = GameManager.Player;
            hitCountDict = new Dictionary<GameObject, int>();
        }

        /// <summary>
        /// Multiplies the base modifier by the preset's AI factor; for example 1.2 with
        /// AIAttackSpeedMod 0.5 gives 0.6.
        /// </summary>
        protected override float GetAttackSpeedModifier() {
            return attackSpeedModifier * DifficultyPreset.AIAttackSpeedMod;
        }

        /// <summary>
        /// The target is not consulted; the result is 1 unless the owner has a Combat component, in
        /// which case it is that component's damage output modifier.
        /// </summary>
        protected override float GetAttackDamageModifier(EntityBehaviour target) {
            float dmgMod = 1f;
            
            if (owner.HasComponent(Entity.AI.AIComponentFlags.Combat)) {
                dmgMod *= owner.Combat.GetDamageOutputModifier();
            }

            return dmgMod;
        }

        protected override void OnAttackState(WeaponAttackState state) {
            base.OnAttackState(state);

            // An interrupted attack also interrupts the owner's combat component.
            if (wasInterrupted) { owner.Combat.Interrupt(); }
        }

        protected override GameObject GetInstigator() {
            return owner.Targeting.GetTarget();
        }

        public override bool CanHitTarget(EntityBehaviour target, AttackHitInfo attackEvent) {
            if (!base.CanHitTarget(target, attackEvent)) { return false; }

            AIRelationType relationship = AIRelationType.None;

            // Only AI and player targets get a relationship; any other entity keeps None, which
            // the flag check lets through.
            AIEntity targetAI = target as AIEntity;
            if (targetAI != null) {
                relationship = owner.Targeting.GetRelationship(targetAI);
            } else {
                PlayerEntity targetPlayer = target as PlayerEntity;
                if (targetPlayer != null) {
                    relationship = owner.Targeting.GetRelationship(targetPlayer);
                }
            }

            return CanHitTarget(attackEvent.targetFlags, relationship);
        }

        /// <summary>
        /// Allied targets need the Allies bit and enemies the Enemies bit; every other
        /// relationship, including None and Neutral, returns true.
        /// </summary>
        public bool CanHitTarget(AttackTargetHitFlags flags, AIRelationType relationship) {
            switch (relationship) {
            case AIRelationType.Allied: {
                    if ((flags & AttackTargetHitFlags.Allies) == 0) { return false; }
                    break;
                }
            case AIRelationType.Enemy: {
                    if ((flags & AttackTargetHitFlags.Enemies) == 0) { return false; }
                    break;
                }
            }

            return true;
        }
    }
}
