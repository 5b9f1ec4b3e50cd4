/*
 * Drives one rotating dial that holds an integer between minCount and maxCount and turns its
 * transform in equal steps around turnAxis. Turn and its TurnNext and TurnPrevious wrappers wrap
 * past either end and pass the value to SetTurnIndex, which clamps it, computes the target
 * rotation and either snaps there or starts an interpolated move, optionally after a delay.
 * OnUpdate advances the delay, the move and a cooldown after the move, and ShouldSleep keeps the
 * entity awake until all three are done. A CombinationLock can claim the dial through SetOwner;
 * the dial then reports each value change to it and refuses turns during the lock's lockout.
 */
using Elnevel.Entity;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    public class CombinationDial : EntityBehaviour
    {
        /// <summary>
        /// Inclusive upper value; with minCount 0 and maxCount 9 the dial has ten positions.
        /// </summary>
        [SerializeField] private int maxCount = 9;

        /// <summary>
        /// Multiplied by the step angle before Quaternion.Euler, so a unit axis turns by exactly
        /// one step per index.
        /// </summary>
        [SerializeField] private Vector3 turnAxis = new Vector3(0.0f, 1.0f, 0.0f);
        [SerializeField] private Transform motionTransform = null;
        /// <summary>
        /// Fraction of a move completed per second: 1 takes one second, 2 takes half a second.
        /// </summary>
        [SerializeField] private float turnSpeed = 1.0f;

        [SerializeField] private int startValue = 0;
        [SerializeField] private int minCount = 0;

        /// <summary>
        /// Seconds after a move finishes during which CanTurn refuses further turns.
        /// </summary>
        [SerializeField] private float turnCooldown = 0.0f;

        [Header("FX")]
        [SerializeField] private SoundSource soundSource = null;

        [Header("Events")]
        [SerializeField] private bool createInputEvents = false;
        [SerializeField] private InteractiveBehaviour interactive = null;

        /// <summary>
        /// Compared against startValue; CombinationLock uses it to decide whether anything needs
        /// saving.
        /// </summary>
        public bool HasChanged => startValue != turnIndex;
        public int TurnIndex => turnIndex;

        public int MinValue => minCount;
        public int MaxValue => maxCount;
        public bool InMotion { get; set; }
        public bool InMotionCooldown => motionCooldownTimer > 0.0f;

        private bool PlayDelayedSound { get; set; }
        private bool HasOwner { get; set; }

        private int turnIndex = 0;
        private int nextIndex = 0;
        private float delayTimer = 0.0f;
        private float motionTimer = 0.0f;
        private float motionCooldownTimer = 0.0f;

        private Quaternion startRotation;
        private Quaternion lastRotation;
        private Quaternion targetRotation;
        private Transform motionTr;

        private GameObject lastInstigator;
        private CombinationLock owner;
        /// <summary>
        /// Lets Start skip applying startValue once a value has already been set, for example by
        /// the owning lock or a load.
        /// </summary>
        private bool HasSetRotation { get; set; } = false;

        private static PropertyName entityTypeId = new PropertyName("entity_dial");

        protected override void OnInitialize()
        {
            // Falls back to the dial's own transform when no separate motion transform is given.
            motionTr = motionTransform ? motionTransform : transform;
            // Captured once as the pose for minCount; every target rotation is an offset from it.
            startRotation = motionTr.localRotation;

            if (createInputEvents)
            {
                CreateInteractEvent();
            }
        }

        private void CreateInteractEvent()
        {
            if (!interactive) { return; }

            // Interact and alternate fire turn forward; reload always turns back, and primary fire
            // turns back only in the case checked below.
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFire);
            AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Press, OnInputAlternateFire);
            AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Press, OnInputReload);
        }

        public void OnInputInteractPress(GameObject instigator)
        {
            TurnNext(instigator);
        }

        public void OnInputPrimaryFire(GameObject instigator)
        {
            // Primary fire is ignored unless the instigator resolves to a player whose luggage is
            // open.
            if (instigator.TryFindPlayer(out var playerEntity))
            {
                if (playerEntity.Equipment.IsLuggageOpen)
                {
                    TurnPrevious(instigator);
                }
            }
        }

        public void OnInputAlternateFire(GameObject instigator)
        {
            TurnNext(instigator);
        }

        public void OnInputReload(GameObject instigator)
        {
            TurnPrevious(instigator);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        private void Start()
        {
            if (!HasSetRotation)
            {
                // Instant and silent; turnIndex starts at 0, so a clamped startValue of 0 returns
                // early inside SetTurnIndex and Start then marks the rotation as set.
                SetTurnIndex(startValue, 0.0f, gameObject, true, false);
                HasSetRotation = true;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
                if (delayTimer <= 0.0f && PlayDelayedSound)
                {
                    // The sound queued by a delayed SetTurnIndex plays once, when the delay runs
                    // out.
                    soundSource.Play(lastInstigator);
                    PlayDelayedSound = false;
                }
            }

            if (motionCooldownTimer > 0.0f)
            {
                motionCooldownTimer -= deltaTime;
            }

            if (InMotion)
            {
                // The move waits for the delay; motionTimer runs from 0 to 1 as the lerp factor.
                // With turnSpeed 2 at 60 frames per second it grows by about 0.033 a frame and
                // finishes in about 30 frames.
                if (delayTimer <= 0.0f)
                {
                    motionTimer += turnSpeed * deltaTime;
                    motionTr.localRotation = Quaternion.Lerp(lastRotation, targetRotation, motionTimer);

                    // Check if we're done
                    if (motionTimer >= 1.0f)
                    {
                        // The cooldown starts only once the move completes.
                        motionCooldownTimer = turnCooldown;
                        InMotion = false;
                    }
                }
            }
        }

        protected override bool ShouldSleep()
        {
            // Wait for delay to elapse
            if (delayTimer > 0.0f)
            {
                return false;
            }

            // Wait for cooldown
            if (motionCooldownTimer > 0.0f)
            {
                return false;
            }

            // Wait to finish motion
            if (InMotion)
            {
                return false;
            }

            return true;
        }

        public void SetOwner(CombinationLock combinationLock)
        {
            // Ensures motionTr and startRotation exist before the lock starts setting values on
            // this dial.
            TryInitialize();

            owner = combinationLock;
            HasOwner = owner != null;
        }

        public void SetTurnIndex(int value, float delay, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            // Clamp within range
            var newValue = Mathf.Clamp(value, minCount, maxCount);

            // Skip if new value is the same
            if (turnIndex == newValue)
            {
                return;
            }

            lastInstigator = instigator;

            // Assign new value
            turnIndex = newValue;

            // Calculate new rotation offset
            var incrementalAngle = (turnIndex - minCount) * GetIncrementalTurnAngle();
            targetRotation = startRotation * Quaternion.Euler(turnAxis * incrementalAngle);

            if (instant)
            {
                // Immediately set rotation
                motionTr.localRotation = targetRotation;
            }
            else
            {
                // The move starts from the current pose, so a SetTurnIndex call during a move
                // continues from wherever the dial is.
                lastRotation = motionTr.localRotation;

                delayTimer = delay;
                motionTimer = 0.0f;
                InMotion = true;
            }

            // Tell owner we've moved
            if (HasOwner)
            {
                // The owner hears about the new value at once, before any animation finishes, so
                // the lock state follows the target value.
                owner.OnChangeDial(this);
            }

            if (playSound)
            {
                // With a delay the sound is left for OnUpdate to play when the delay ends;
                // otherwise it plays now.
                if (delay > 0.0f)
                {
                    PlayDelayedSound = true;
                }
                else
                {
                    soundSource.Play(instigator);
                }
            }

            HasSetRotation = true;

            // Only a delay or a move needs updates; an instant change with no delay leaves the
            // entity free to sleep.
            if (delayTimer > 0.0f || InMotion)
            {
                Wake();
            }
        }

        public void TurnNext(GameObject instigator)
        {
            Turn(1, instigator, false, true);
        }

        public void TurnPrevious(GameObject instigator)
        {
            Turn(-1, instigator, false, true);
        }

        /// <summary>
        /// Wrapping jumps to the opposite end instead of taking a modulo, so on a 0 to 9 dial index
        /// 8 with direction 3 gives 11, which becomes 0.
        /// </summary>
        public void Turn(int direction, GameObject instigator, bool instant, bool playSound)
        {
            if (!CanTurn())
            {
                return;
            }

            TryInitialize();

            var value = turnIndex + direction;

            // Loop around
            if (value > maxCount)
            {
                value = minCount;
            }
            else if (value < minCount)
            {
                value = maxCount;
            }

            nextIndex = value;

            SetTurnIndex(value, 0.0f, instigator, instant, playSound);
        }

        /// <summary>
        /// Blocks turns during a move, during the cooldown or while the owning lock is in lockout;
        /// direct SetTurnIndex calls do not pass through this check.
        /// </summary>
        private bool CanTurn()
        {
            if (InMotion || motionCooldownTimer > 0.0f)
            {
                return false;
            }

            if (owner && owner.InLockoutTime)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Divides the full circle by the count of positions, maxCount - minCount + 1.
        /// </summary>
        private float GetIncrementalTurnAngle()
        {
            return 360.0f / (maxCount - minCount + 1);
        }
    }
}
