/*
 * Plays a shake and a touch sound when a collider enters or leaves this trigger, as the flags
 * select, and then optionally ignores touches for a cooldown. Each trigger callback passes the
 * touching object through CanTrigger, which checks the cooldown, the layer mask and, for players,
 * crouching or sneaking. Play starts the timer and wakes the component so that the update counts
 * the timer down.
 */
using UnityEngine;
using Elnevel.Players;
using Elnevel.Sound;

namespace Elnevel.World
{
    public class TouchEffectTrigger : GameLoopComponent
    {
        /// <summary>
        /// The values are separate bits, so playFlags can select both entering and leaving.
        /// </summary>
        public enum TriggerFlags
        {
            OnEnter = 1,
            OnExit = 1 << 1,
        }

        [EnumMask]
        [SerializeField]
        private TriggerFlags playFlags = TriggerFlags.OnEnter;
        [SerializeField]
        private LayerMask touchFlags;
        [SerializeField]
        private bool ignoreCrouchSneak;
        [SerializeField]
        private float cooldown;

        [Header("Effects")]
        [SerializeField]
        private Transform targetTr;
        [SerializeField]
        private TransformShake shakeEffect;
        [SerializeField]
        private SoundAsset touchSound;
        [SerializeField]
        private SoundSource soundSource;

        private float cooldownTimer = 0;

        protected override void OnUpdate(float deltaTime)
        {
            if (cooldownTimer > 0)
            {
                // The timer may end slightly below zero, and any value at or below 0 allows
                // triggering again.
                cooldownTimer -= deltaTime;
            }
        }

        protected override bool ShouldSleep()
        {
            if (cooldownTimer > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Objects in the layer mask that have no PlayerEntity always pass; the crouch and sneak
        /// test applies only to players, and only when ignoreCrouchSneak is set.
        /// </summary>
        private bool CanTrigger(GameObject instigator)
        {
            if (cooldownTimer > 0) return false;

            if (LayerHelper.Contains(touchFlags, instigator))
            {
                if (instigator.TryGetComponent(out PlayerEntity player) && ignoreCrouchSneak)
                {
                    if (player.movement.IsCrouching || player.movement.IsSneaking)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        private void Play(GameObject instigator)
        {
            if (shakeEffect)
            {
                shakeEffect.Play();
            }

            if (soundSource)
            {
                soundSource.Play(touchSound, instigator);
            }

            // With a cooldown of 0 no timer starts and every touch plays; a cooldown of 1.5
            // rejects touches for about 1.5 seconds of updates.
            if (cooldown > 0)
            {
                cooldownTimer = cooldown;
                Wake();
            }
        }

        void OnTriggerEnter(Collider other)
        {
            if (playFlags.HasFlag(TriggerFlags.OnEnter) && CanTrigger(other.gameObject))
            {
                Play(other.gameObject);
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (playFlags.HasFlag(TriggerFlags.OnExit) && CanTrigger(other.gameObject))
            {
                Play(other.gameObject);
            }
        }
    }
}
