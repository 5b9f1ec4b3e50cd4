/*
 * Trigger volume that swaps an entering entity's surface contact override and fires an event with
 * a cooldown. Each entity that enters goes to Trigger, which sets the first configured override
 * its EntityMobility accepts or clears the override if none match. Leaving the volume clears it.
 * OnTrigger fires only after a match when no cooldown is running. OnUpdate counts the timer down,
 * and ShouldSleep keeps the entity awake while the timer is positive.
 */
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class SoundTrap : EntityBehaviour
    {
        private static PropertyName entityTypeId = "entity_soundtrap";
        /// <summary>
        /// Null when the assigned config is not a SoundTrapConfig, so Trigger requires that config
        /// type.
        /// </summary>
        private SoundTrapConfig Config => base.config as SoundTrapConfig;

        [SerializeField]
        private SoundSource soundSource;

        [SerializeField]
        private float cooldownMin;

        [SerializeField]
        private float cooldownMax;

        [SerializeField]
        private UnityEvent<GameObject> OnTrigger;

        #region Runtime
        private float cooldownTimer;

        /// <summary>
        /// Overwritten on every Trigger call, including calls during cooldown, and passed to
        /// OnTrigger.
        /// </summary>
        private GameObject lastInstigator;
        #endregion

        /// <summary>
        /// Every entering entity is passed to Trigger, even during cooldown, so its contact sound
        /// is swapped; the cooldown holds back only the event.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.TryFindEntity(out EntityBehaviour entity))
            {
                Trigger(entity);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Clears whatever override the entity holds, whether or not this trap set it.
            if (other.gameObject.TryFindEntity(out EntityBehaviour entity) && entity.TryGetComponent(out EntityMobility entityMobility))
            {
                entityMobility.ClearContactOverride();
            }
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        protected override void OnUpdate(float deltaTime)
        {
            // The timer can end slightly negative: 0.05 minus a 0.1 step gives -0.05. Later checks
            // use greater than or less-or-equal to zero, so that still counts as expired.
            if (cooldownTimer > 0f)
            {
                cooldownTimer -= deltaTime;
            }
        }

        protected override bool ShouldSleep()
        {
            if (cooldownTimer > 0f)
            {
                return false;
            }

            return true;
        }

        public void Trigger(EntityBehaviour entity)
        {
            lastInstigator = entity.gameObject;

            SurfaceContactOverride contactOverride = null;

            bool hasValidOverride = false;

            int configOverrideCount = Config.ContactOverrideCount;
            int configOverrideIndex = 0;

            // With no configured overrides or no EntityMobility, the search is skipped and
            // hasValidOverride stays false, so no event fires.
            if (configOverrideCount > 0 && entity.TryGetComponent(out EntityMobility mobility))
            {
                // Stops at the first accepted override. With overrides A, B and C, where A is
                // rejected and B accepted, the index ends at 2 and C is never checked.
                while (configOverrideIndex < configOverrideCount && !hasValidOverride)
                {
                    contactOverride = Config.GetProperty(configOverrideIndex++);

                    if (mobility.ShouldPlayContactOverride(contactOverride))
                    {
                        hasValidOverride = true;
                    }
                }

                if (hasValidOverride)
                {
                    mobility.SetContactOverride(contactOverride);
                }
                else
                {
                    // With no match, an override left by an earlier trap is removed.
                    mobility.ClearContactOverride();
                }
            }

            // The event and cooldown happen only after a matching override and once any running
            // cooldown is over; cooldown is random between cooldownMin and cooldownMax.
            if (hasValidOverride && cooldownTimer <= 0f)
            {
                // Trigger the OnTrigger event:

                OnTrigger?.Invoke(lastInstigator);

                // Start the cooldown:

                cooldownTimer = MathHelper.RandomFloat(cooldownMin, cooldownMax);
            }
        }
    }
}
