/*
 * Wraps an entity reference and forwards scene-level commands to it as an AI entity: mode changes,
 * sense and sound settings, turret mode, spawn animations and killing. The AIEntity property
 * reinterprets the base class's entityBehaviour and gives null when that behaviour is not an
 * AIEntity. Each command checks HasEntity first, and component-backed settings also check the
 * matching component flag, so a call on a link without an entity or without that component does
 * nothing.
 */
using Elnevel.AI.Weapons;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIEntityLink : EntityLink
    {
        public AIEntity AIEntity => entityBehaviour as AIEntity;

        public void SetAIEntity(AIEntity aiEntity) => SetEntity(aiEntity);

        public void SetMode(AIModes mode)
        {
            if (HasEntity)
                AIEntity.SetMode(mode);
        }

        public override void WakeEntity()
        {
            if (HasEntity)
                AIEntity.SetMode(AIModes.Awake);
        }

        /// <summary>
        /// Only entities carrying the Inventory component have their item slots disabled.
        /// </summary>
        protected override void DisableEntityAttachments()
        {
            if (HasEntity && AIEntity.HasComponent(EntityComponentFlags.Inventory))
                AIEntity.Inventory.DisableItemSlots();
        }

        public void SetTurretMode(bool turretMode)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Think))
                AIEntity.Think.SetTurretMode(turretMode);
        }

        public void SetBarkMute(bool barkMute)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Sound))
                AIEntity.Sounds.SetMuteBarks(barkMute);
        }

        public void SetSenseIgnoreLures(bool ignoreLures)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Sense))
                AIEntity.Sense.SetIgnoreLures(ignoreLures);
        }

        public void SetSenseDontGoAlert(bool dontGoAlert)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Sense))
                AIEntity.Sense.DontGoAlert = dontGoAlert;
        }

        /// <summary>
        /// The int is cast straight to AISenseProficiency, so callers pass the enum's numeric
        /// value; SetHearProficiency works the same way.
        /// </summary>
        public void SetSightProficiency(int proficiency)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Sense))
                AIEntity.Sense.SetSightProficiency((AISenseProficiency)proficiency);
        }

        public void SetHearProficiency(int proficiency)
        {
            if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Sense))
                AIEntity.Sense.SetHearProficiency((AISenseProficiency)proficiency);
        }

        public void PlaySpawnAnimation(string animationTrigger)
        {
            // Requires both a model and an Animator on it; otherwise the trigger is skipped
            // without error.
            if (HasEntity && AIEntity.Model && AIEntity.Model.Animator)
                AIEntity.Model.PlayAnimation(animationTrigger);
        }

        public override void KillEntity()
        {
            if (HasEntity)
            {
                // if this entity has any weapons, douse any possible fire effect
                // from them so that the lit visual effects don't linger forever
                if (AIEntity.HasComponent(EntityComponentFlags.Equipment))
                {
                    int weaponCount = AIEntity.Equipment.GetWeaponCount();
                    // Weapons are fetched by index, and an index that TryGetWeapon rejects or a
                    // weapon without a fire source is skipped.
                    for (int i = 0; i < weaponCount; i++)
                    {
                        if (AIEntity.Equipment.TryGetWeapon(i, out AIWeapon aiWeapon) && aiWeapon.FireSource)
                            aiWeapon.FireSource.Douse();
                    }
                }

                // Entities with a health component die through EntityHealth.Kill; any other entity
                // is just deactivated instead.
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
                    entityHealth.Kill();
                else 
                    entityBehaviour.gameObject.SetActive(false);
            }
        }
    }
}
