/*
 * Rotates a transform to an absolute angle, to a fraction of maxRotateDegrees, for a bounded
 * amount of progress, or continuously, and can also play an angle animation taken from the config.
 * Each public request funnels into SetTargetMotion, which records the target rotation, the target
 * speed, an optional delay and a speed ramp. OnUpdate then advances motionTimer by the ramped
 * speed every frame, writes the rotation, switches the light by angle, and ends the motion when
 * progress reaches 1 or a loop has spun down. OnChangeMotion applies the side effects (damage, AI
 * reaction, sounds), either at once or after the delay. Start applies the inspector's starting
 * mode unless LoadData or an earlier request has already set one, and power events from the
 * electrical behaviour start or stop looping.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;
using Elnevel.World.Lighting;
using Elnevel.AI;

namespace Elnevel
{
    /// <summary>
    ///  Used to rotate transforms.
    /// </summary>
    public class TransformRotate : GameLoopComponent, ISaveComponent
    {

        /// <summary>
        /// Degrees targets an absolute angle measured from the start rotation, Percentage a
        /// fraction of maxRotateDegrees, Time spins until motionTimer uses up a budget, and Loop
        /// spins until stopped. None is set while an animation plays and makes Start apply nothing.
        /// </summary>
        public enum RotateMode
        {
            None,
            Degrees,
            Percentage,
            Time,
            Loop
        }

        /// <summary>
        /// Rotate runs the current RotateMode and Animation plays a config sequence; only None lets
        /// ShouldSleep return true once both timers have run out.
        /// </summary>
        private enum MotionStates
        {
            None,
            Rotate,
            Animation
        }

        /// <summary>
        /// Last Save version.
        /// </summary>
        static SaveVersion saveVersion = new SaveVersion(0, 0, 1);

        /// <summary>
        /// Save state data.
        /// </summary>
        private struct StateData
        {
            public int state;
            public int mode;
            public int direction;
            public float time;
            public float timer;
            /// <summary>
            /// Written from targetSpeed, not from currentSpeed, so a load resumes at the speed the
            /// motion was heading for rather than partway through a ramp.
            /// </summary>
            public float speed;
            /// <summary>
            /// Filled from the degree fields in Degrees mode and from the percentage fields in
            /// Percentage mode; in Time, Loop and None all three stay 0.
            /// </summary>
            public float value;
            public float lastValue;
            public float targetValue;
            /// <summary>
            /// Left at its default when there is no instigator or the instigator has no save id.
            /// </summary>
            public SaveObjectId instigatorId;
        }

        /// <summary>
        /// Registration in OnInitialize happens only when this equals Active exactly, while
        /// ShouldSave reports true for any nonzero value.
        /// </summary>
        [SerializeField, EnumMask]
        private SaveObjectRegisterFlags saveFlags;
        [SerializeField]
        private bool shouldSave = false;

        [Header("Rotator")]
        [SerializeField]
        private TransformRotateConfig config;
        /// <summary>
        /// Copied into rotateMode by OnInitialize and applied by Start when nothing else has set a
        /// mode.
        /// </summary>
        [SerializeField, FormerlySerializedAs("rotateMode")]
        private RotateMode startRotateMode = RotateMode.Percentage;
        /// <summary>
        /// When unset, the component's own transform is the one rotated.
        /// </summary>
        [SerializeField]
        private Transform motionTransform;
        /// <summary>
        /// Serves as the axis for AngleAxis in Percentage mode and animations, but as per-axis
        /// angle scales in Degrees mode (Euler) and in Time and Loop modes (torque), so its length
        /// matters there.
        /// </summary>
        [SerializeField]
        private Vector3 rotateAxis = new Vector3(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// Degrees per second per unit of speed in Time and Loop modes: 90 at speed 1 spins 90°
        /// each second. AddRotateDegrees also multiplies the axis by it.
        /// </summary>
        [SerializeField]
        private float rotateAngle = 90.0f;
        /// <summary>
        /// Becomes targetSpeed for every starting motion and sets how fast motionTimer advances: at
        /// 2, a Degrees move with motionTime 1 finishes in half a second. AddRotateDegrees also
        /// multiplies its input by it.
        /// </summary>
        [SerializeField]
        private float rotationSpeed = 1.0f;
        /// <summary>
        /// Seconds during which the speed is held at its old value and OnChangeMotion is deferred.
        /// </summary>
        [SerializeField]
        private float transitionDelay = 0.0f;
        /// <summary>
        /// Any nonzero value replaces both startTransitionTime and stopTransitionTime as the ramp
        /// length.
        /// </summary>
        [SerializeField]
        private float transitionTime = 0.0f;
        [SerializeField]
        private float startTransitionTime = 0.0f;
        [SerializeField]
        private float stopTransitionTime = 0.0f;
        /// <summary>
        /// Sign multiplier copied into direction; it flips Percentage, Degrees, torque and spring
        /// angles.
        /// </summary>
        [SerializeField]
        private int startDirection = 1;
        /// <summary>
        /// The span that Percentage 1.0 maps to, and the upper clamp in AddRotateDegrees; -1 there
        /// means no clamp, with wrapping instead.
        /// </summary>
        [SerializeField, Range(0, 360)]
        private int maxRotateDegrees = 360;
        [SerializeField, Range(0.0f, 360.0f)]
        private float startDegrees = 0.0f;
        [SerializeField, Range(0.0f, 1.0f)]
        private float startPercentage = 0.0f;
        /// <summary>
        /// Progress budget for Time mode; at rotationSpeed 1 and a speed modifier of 1 it equals
        /// seconds of spinning.
        /// </summary>
        [SerializeField]
        private float startTime = 0.0f;
        [SerializeField]
        private Vector3 amount = new Vector3(0.0f, 90.0f, 0.0f);
        /// <summary>
        /// Falls back to this GameObject when unset.
        /// </summary>
        [SerializeField]
        private GameObject startInstigator;
        /// <summary>
        /// Damage is enabled only while the speed being switched to is positive.
        /// </summary>
        [SerializeField]
        private DamageTrigger damageTrigger;
        [SerializeField]
        private ElectricalBehaviour electricalBehaviour;

        [Header("FX")]
        [SerializeField]
        private LightSource lightSource;
        /// <summary>
        /// Compared with the local Euler Y angle of motionTr in [0, 360); the light is on for the
        /// half-open range [lightAngleMin, lightAngleMax).
        /// </summary>
        [SerializeField, Range(0, 360)]
        private int lightAngleMin;
        [SerializeField, Range(0, 360)]
        private int lightAngleMax;

        /// <summary>
        /// Plays one-shot clips: start, stop and animation sounds.
        /// </summary>
        [SerializeField]
        private SoundSource sfxSoundSource;
        /// <summary>
        /// Plays the continuous sound while moving and is stopped when the speed goes to zero.
        /// </summary>
        [SerializeField, FormerlySerializedAs("soundSource")]
        private SoundSource loopSoundSource;
        
        [SerializeField]
        private bool debugMode = false;
        
        [Header("AI")]
        [SerializeField]
        private AIReactionTarget aiReactTarget;

        /// <summary>
        /// Lets TurnOn and TurnOff run once per crossing instead of every frame.
        /// </summary>
        private bool lightOn = false;
        /// <summary>
        /// SetDirection accepts any int, so a value such as 2 also doubles angles and torque.
        /// </summary>
        private int direction = 1;
        /// <summary>
        /// While positive, OnUpdate holds the speed ramp at lastSpeed, and a pending OnChangeMotion
        /// fires when it runs out.
        /// </summary>
        private float delayTimer = 0.0f;
        /// <summary>
        /// Set when SetTargetMotion deferred its side effects; pendingPlaySound keeps that call's
        /// playSound value.
        /// </summary>
        private bool pendingMotionChange = false;
        private bool pendingPlaySound = false;
        /// <summary>
        /// Counts down from currentTransitionTime; the ramp fraction is (currentTransitionTime -
        /// transitionTimer) / currentTransitionTime.
        /// </summary>
        private float transitionTimer = 0.0f;
        private float currentTransitionTime = 0.0f;
        private float rotationDelta = 0.0f;
        /// <summary>
        /// Progress is motionTimer / motionTime. A motionTime of 0 makes progress 1 at once, which
        /// is how instant requests finish on the next frame.
        /// </summary>
        private float motionTimer = 0.0f;
        private float motionTime = 0.0f;
        /// <summary>
        /// Multiplies the speed used to advance motionTimer only, not the Time or Loop torque;
        /// PlayAnimation overwrites it and it stays set afterwards.
        /// </summary>
        private float speedModifier = 1.0f;
        private float lastDegrees = 0.0f;
        private float currentDegrees = 0.0f;
        private float targetDegrees = 0.0f;
        /// <summary>
        /// Speed at the start of the current ramp.
        /// </summary>
        private float lastSpeed = 0.0f;
        private float currentSpeed = 0.0f;
        private float targetSpeed = 0.0f;
        private float lastPercentage = 0.0f;
        private float currentPercentage = 0.0f;
        private float targetPercentage = 0.0f;
        private RotateMode rotateMode = RotateMode.None;
        private RotatorAnimationSequence animSequence;
        private GameObject lastInstigator = null;
        private MotionStates motionState = MotionStates.None;
        /// <summary>
        /// Captured once in OnInitialize as the base for every absolute target (Degrees, Percentage
        /// and animations).
        /// </summary>
        private Quaternion startRotation = Quaternion.identity;
        private Quaternion targetRotation = Quaternion.identity;
        /// <summary>
        /// Start point of the Percentage slerp, captured by SetTargetMotion.
        /// </summary>
        private Quaternion lastRotation = Quaternion.identity;
        private Transform motionTr;

        public float RotationDegrees => currentDegrees;
        /// <summary>
        /// Also true while the speed is still ramping after the motion state has already changed.
        /// </summary>
        public bool InMotion => (motionState != MotionStates.None || !Mathf.Approximately(currentSpeed, targetSpeed));
        /// <summary>
        /// Set by LoadData, by Start and by any SetTargetMotion call, so the starting mode is
        /// applied at most once and never over loaded state.
        /// </summary>
        private bool HasSetRotateMode { get; set; } = false;
        private const string loadID = "transform_rotator";
        public string LoadID => loadID;
        public bool ShouldSave => saveFlags != 0 || shouldSave;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            float lastValue = 0.0f;
            float value = 0.0f;
            float targetValue = 0.0f;
            switch (rotateMode)
            {
                case RotateMode.Degrees:
                    lastValue = lastDegrees;
                    value = currentDegrees;
                    targetValue = targetDegrees;
                    break;
                case RotateMode.Percentage:
                    lastValue = lastPercentage;
                    value = currentPercentage;
                    targetValue = targetPercentage;
                    break;
            }
            StateData stateData = new StateData
            {
                state = (int)motionState,
                mode = (int)rotateMode,
                direction = direction,
                speed = targetSpeed,
                time = motionTime,
                timer = motionTimer,
                lastValue = lastValue,
                value = value,
                targetValue = targetValue
            };
            // An instigator that has no save id is not stored, and loading then leaves
            // lastInstigator as it was.
            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId instigatorId))
            {
                stateData.instigatorId = instigatorId;
            }
            return stateData;
        }

        public void LoadData(object dataIn)
        {
            StateData stateData = (StateData)dataIn;
            bool hasRequirements = HasRequirements();
            // An object without power is restored as not moving, but its other values are still
            // loaded.
            motionState = (MotionStates)(hasRequirements ? stateData.state : (int)MotionStates.None);

            direction = stateData.direction;
            // The saved value was targetSpeed, so the motion resumes without a ramp.
            currentSpeed = stateData.speed;
            motionTimer = stateData.timer;
            motionTime = stateData.time;
            rotateMode = (RotateMode)stateData.mode;
            // The saved mode is applied before the switch, so the values land in the fields of
            // the mode that was saved.
            switch (rotateMode)
            {
                case RotateMode.Degrees:
                    lastDegrees = stateData.lastValue;
                    currentDegrees = stateData.value;
                    targetDegrees = stateData.targetValue;
                    break;
                case RotateMode.Percentage:
                    lastPercentage = stateData.lastValue;
                    currentPercentage = stateData.value;
                    targetPercentage = stateData.targetValue;
                    break;
            }
            // If the id cannot be resolved, lastInstigator keeps its current value.
            if (SaveLoadManager.TryFindGameObject(stateData.instigatorId, out GameObject instigator))
            {
                lastInstigator = instigator;
            }

            // Keeps Start from overwriting the loaded state with the inspector's starting mode.
            HasSetRotateMode = true;
        }

        protected override void OnInitialize()
        {
            tr = GetComponent<Transform>();

            // Rotation is applied to motionTransform when set, otherwise to this transform;
            // startRotation is read from that same target.
            motionTr = motionTransform ? motionTransform : tr;
            startRotation = motionTr.localRotation;
            rotateMode = startRotateMode;
            direction = startDirection;

            // Power changes route through the SetRotating overloads, which only start or stop Loop
            // motion.
            if (electricalBehaviour)
            {
                electricalBehaviour.OnPowerLoadedFromSave += SetRotating;
                electricalBehaviour.OnPowerChangedImmediate += SetRotating;
            }

            // OnPreDestroy removes the save object under this same condition.
            if (saveFlags == SaveObjectRegisterFlags.Active || shouldSave)
            {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            }
        }

        private void Start()
        {
            // Skipped when LoadData or an earlier public request already set a mode.
            if (!HasSetRotateMode)
            {
                GameObject instigator = startInstigator ? startInstigator : gameObject;
                bool instant = true;
                bool playSound = true;
                bool hasRequirements = HasRequirements();
                // Without power nothing is applied and HasSetRotateMode stays false.
                if (hasRequirements)
                {
                    switch (startRotateMode)
                    {
                        case RotateMode.Degrees:
                            // The starting value is applied instantly, so the object appears
                            // already at its start angle; start and stop one-shots are skipped
                            // because the change is instant.
                            SetRotateMode(RotateMode.Degrees, startDegrees, instigator, instant, playSound);
                            break;
                        case RotateMode.Percentage:
                            SetRotateMode(RotateMode.Percentage, startPercentage, instigator, instant, playSound);
                            break;
                        case RotateMode.Time:
                            SetRotateMode(RotateMode.Time, startTime, instigator, instant, playSound);
                            break;
                        case RotateMode.Loop:
                            // Any value above zero turns looping on.
                            SetRotateMode(RotateMode.Loop, 1.0f, instigator, instant, playSound);
                            break;
                    }
                    HasSetRotateMode = true;
                }
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // The pending OnChangeMotion uses lastInstigator and is never instant.
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
                if (delayTimer <= 0.0f && pendingMotionChange)
                {
                    pendingMotionChange = false;
                    OnChangeMotion(targetSpeed, lastInstigator, false, pendingPlaySound);
                }
            }
            // Both timers count down together, so a delay uses up part of the ramp: with delay 0.5
            // and ramp 1.0, the speed stays at lastSpeed for 0.5 s, then jumps to halfway and
            // reaches targetSpeed 0.5 s later.
            if (transitionTimer > 0.0f)
            {
                transitionTimer -= deltaTime;
                if (transitionTimer <= 0.0f)
                {
                    currentSpeed = targetSpeed;
                }
                else
                {
                    currentSpeed = GetTransitionSpeed(delayTimer, transitionTimer, currentTransitionTime);
                }
            }
            float t = 0.0f;
            // Loop rotation ignores progress, so t stays 0 and ShouldStopMotion falls back to
            // checking speed.
            if (motionState == MotionStates.Animation || rotateMode != RotateMode.Loop)
            {
                if (motionTimer < motionTime)
                {
                    // With speed 1, modifier 1 and motionTime 1, each second adds 1, giving t =
                    // 0.5 after half a second. The last step can overshoot past 1, which the t < 1
                    // checks below absorb.
                    motionTimer += currentSpeed * speedModifier * deltaTime;
                    t = motionTimer / motionTime;
                }
                else
                {
                    // Reached at once when motionTime is 0 (instant requests, Stop), so the motion
                    // snaps to its end and stops this frame.
                    t = 1.0f;
                }
            }

            switch (motionState)
            {
                case MotionStates.Rotate:
                    switch (rotateMode)
                    {
                        case RotateMode.Degrees:
                            if (t < 1.0f)
                            {
                                currentDegrees = Mathf.Lerp(lastDegrees, targetDegrees, t);
                            }
                            else
                            {
                                currentDegrees = targetDegrees;
                            }
                            // The rotation is rebuilt from the interpolated angle each frame,
                            // overwriting targetRotation as a side effect.
                            targetRotation = GetTargetRotationDegrees(currentDegrees);
                            motionTr.localRotation = targetRotation;
                            break;
                        case RotateMode.Percentage:
                            if (t < 1.0f)
                            {
                                currentPercentage = Mathf.Lerp(lastPercentage, targetPercentage, t);
                                // The scalar percentage is tracked for saving and Add calls, while
                                // the visible rotation slerps between the quaternions captured by
                                // SetTargetMotion.
                                motionTr.localRotation = Quaternion.Slerp(lastRotation, targetRotation, t);
                            }
                            else
                            {
                                currentPercentage = targetPercentage;
                                motionTr.localRotation = targetRotation;
                            }
                            break;
                        case RotateMode.Time:
                            if (t < 1.0f)
                            {
                                // Rotation is applied per frame by the time-scaled torque, so the
                                // total angle depends on speed and on how long t stays below 1.
                                Vector3 target = GetTargetTorque(currentSpeed, rotateAngle, deltaTime);
                                motionTr.Rotate(target);
                            }
                            break;
                        case RotateMode.Loop:
                            {                                
                                // Spins every frame until ShouldStopMotion sees the speed ramp
                                // reach zero.
                                Vector3 target = GetTargetTorque(currentSpeed, rotateAngle, deltaTime);
                                motionTr.Rotate(target);
                            }
                            break;
                    }
                    break;
                case MotionStates.Animation:
                    switch (animSequence.AnimationType)
                    {
                        case HandleAnimationTypes.Turn:
                            // Turn ignores direction; the sequence's curve remaps linear progress
                            // before the slerp.
                            targetRotation = startRotation * Quaternion.AngleAxis(animSequence.Angle, rotateAxis);
                            if (t < 1.0f)
                            {
                                float t2 = animSequence.AngleCurve.Evaluate(t);
                                motionTr.localRotation = Quaternion.Slerp(startRotation, targetRotation, t2);
                            }
                            else
                            {
                                if (animSequence.ResetOnComplete)
                                {
                                    motionTr.localRotation = startRotation;
                                }
                                else
                                {
                                    motionTr.localRotation = targetRotation;
                                }
                            }
                            break;
                        // With s = motionTimer, angle = exp(-Dampening·s) · Angle ·
                        // (cos(s·Amount·π + π) + 1)/2 · (1 - (s/Duration)²), so it starts and ends
                        // at 0. Example: Duration 2, Angle 30, Dampening 0, Amount 0.5, s = 1
                        // gives 30 · 0.5 · 0.75 = 11.25°.
                        case HandleAnimationTypes.Spring:
                            if (t < 1.0f)
                            {
                                float timePassed = animSequence.Duration - motionTimer;
                                float angle = Mathf.Exp(-animSequence.Dampening * (animSequence.Duration - timePassed));
                                angle *= animSequence.Angle;
                                angle *= (Mathf.Cos((animSequence.Duration - timePassed) * animSequence.Amount * Mathf.PI + Mathf.PI) + 1.0f) * 0.5f;
                                float t3 = ((animSequence.Duration - timePassed) / animSequence.Duration);
                                t3 *= t3;
                                t3 = 1.0f - t3;
                                angle *= t3;
                                if (direction < 0)
                                {
                                    angle = -angle;
                                }
                                motionTr.localRotation = startRotation * Quaternion.AngleAxis(angle, rotateAxis);
                            }
                            else
                            {
                                motionTr.localRotation = startRotation;
                            }
                            break;
                    }
                    break;
            }

            if (lightSource)
            {
                // Only the Y component of the local Euler angles is tested, whatever rotateAxis
                // is.
                Vector3 eulerAngles = motionTr.localRotation.eulerAngles;
                float angle = eulerAngles.y;
                if (angle >= lightAngleMin && angle < lightAngleMax)
                {
                    if (!lightOn)
                    {
                        lightSource.TurnOn(gameObject);
                        lightOn = true;
                    }
                }
                else
                {
                    if (lightOn)
                    {
                        lightSource.TurnOff(gameObject);
                        lightOn = false;
                    }
                }
            }

            // The stop goes through OnChangeMotion with speed 0 and sound on, which disables
            // damage, stops the loop sound and may play the stop clip.
            if (ShouldStopMotion(motionState, rotateMode, t))
            {
                motionState = MotionStates.None;
                OnChangeMotion(0.0f, lastInstigator, false, true);
            }
        }

        /// <summary>
        /// Stays awake while a delay, a ramp or any motion is active.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (delayTimer > 0.0f || transitionTimer > 0.0f) return false;
            if (motionState != MotionStates.None) return false;

            return true;
        }

        /// <summary>
        /// Objects without an electrical behaviour always count as powered.
        /// </summary>
        public bool HasRequirements()
        {
            bool hasRequirements = true;
            if (electricalBehaviour)
            {
                hasRequirements = electricalBehaviour.HasPowerRequirements();
            }
            return hasRequirements;
        }

        public void SetInstigator(GameObject instigator)
        {
            lastInstigator = instigator;
        }

        public void InvertDirection()
        {
            direction = -direction;
        }

        public void SetDirection(int direction)
        {
            this.direction = direction;
        }

        public void SetSpeedModifier(float modifier)
        {
            speedModifier = modifier;
        }

        /// <summary>
        /// Routes to the setter for the mode; for Loop, the value's sign decides on or off, and
        /// None does nothing.
        /// </summary>
        public void SetRotateMode(RotateMode mode, float value, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();
            switch (mode)
            {
                case RotateMode.Degrees:
                    SetRotateDegrees(value, instigator, instant, playSound);
                    break;
                case RotateMode.Percentage:
                    SetRotatePercentage(value, instigator, instant, playSound);
                    break;
                case RotateMode.Time:
                    SetRotateTime(value, instigator, instant, playSound);
                    break;
                case RotateMode.Loop:
                    SetRotateLoop(value > 0.0f, instigator, instant, playSound);
                    break;
            }
        }

        /// <summary>
        /// Uses this GameObject as instigator, with a ramp and with sound.
        /// </summary>
        public void SetRotating(bool rotate)
        {
            SetRotating(rotate, gameObject, false, true);
        }

        /// <summary>
        /// The instigator argument is not used; rotation follows the current power state, and
        /// nothing happens without an electrical behaviour.
        /// </summary>
        public void SetRotating(GameObject instigator)
        {
            if (electricalBehaviour)
            {
                SetRotating(HasRequirements());
            }
        }

        /// <summary>
        /// The named argument picks the GameObject overload rather than the bool one.
        /// </summary>
        public void SetRotating()
        {
            SetRotating(instigator: null);
        }

        public void SetRotating(int direction, GameObject instigator, bool instant, bool playSound)
        {
            SetDirection(direction);
            SetRotating(true, instigator, instant, playSound);
        }

        /// <summary>
        /// Both starting and stopping switch the mode to Loop.
        /// </summary>
        public void SetRotating(bool rotate, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            // A second start request is ignored while any Rotate motion runs, so the ramp and
            // start sound are not restarted.
            if (motionState == MotionStates.Rotate && rotate)
            {
                return;
            }

            // Stopping is allowed without power; starting is not.
            if (rotate && !HasRequirements())
            {
                return;
            }

            MotionStates nextMotionState = rotate ? MotionStates.Rotate : MotionStates.None;
            SetTargetMotion(nextMotionState, RotateMode.Loop, Quaternion.identity, 1.0f, instigator, instant, playSound);
        }

        public void AddRotateDegrees(float degrees)
        {
            AddRotateDegrees(degrees, gameObject, true, true);
        }

        /// <summary>
        /// Steps the angle relative to the current one; the requested change is scaled by
        /// rotationSpeed.
        /// </summary>
        public void AddRotateDegrees(float degrees, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            if (!HasRequirements()) return;

            // Only -1 turns off the clamp.
            bool hasMaxDegrees = maxRotateDegrees != -1;

            lastDegrees = currentDegrees;
            // When the angle already lies above the limit, the request is dropped.
            if (currentDegrees <= maxRotateDegrees || !hasMaxDegrees)
            {
                rotationDelta = degrees * rotationSpeed;
                if (hasMaxDegrees)
                {
                    // Example: current 80, max 90, degrees 20, rotationSpeed 1 gives a target of
                    // 90.
                    targetDegrees = Mathf.Clamp(currentDegrees + rotationDelta, 0.0f, maxRotateDegrees);
                }
                else
                {
                    targetDegrees = MathHelper.ClampDegree(currentDegrees + rotationDelta);
                }
                // The axis is scaled by rotateAngle and the angle negated, relative to the current
                // rotation. During a non-instant move, OnUpdate replaces this target with one
                // rebuilt from the degree value.
                Quaternion rotation = Quaternion.AngleAxis(-rotationDelta, rotateAngle * rotateAxis);
                targetRotation = motionTr.localRotation * rotation;

                if (instant)
                {
                    currentDegrees = targetDegrees;
                }

                // An instant step leaves the state at None after snapping, so OnUpdate does not
                // rebuild the rotation.
                SetTargetMotion(instant ? MotionStates.None : MotionStates.Rotate, RotateMode.Degrees, targetRotation, 1.0f, instigator, instant, playSound);
            }
        }

        /// <summary>
        /// Sets an absolute angle from startRotation; a request equal to the current angle is
        /// ignored.
        /// </summary>
        public void SetRotateDegrees(float degrees, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            if (!HasRequirements()) return;

            // An instant request still enters Rotate with motionTime 0, so OnUpdate finishes it on
            // the next frame.
            if (Mathf.Abs(currentDegrees - degrees) < Mathf.Epsilon)
            {
                return;
            }

            lastDegrees = currentDegrees;
            targetDegrees = degrees;
            targetRotation = GetTargetRotationDegrees(targetDegrees);

            if (instant)
            {
                currentDegrees = targetDegrees;
            }

            SetTargetMotion(MotionStates.Rotate, RotateMode.Degrees, targetRotation, 1.0f, instigator, instant, playSound);
        }

        /// <summary>
        /// Adds to the current percentage without clamping; for example, 0.25 + 0.5 targets 0.75.
        /// </summary>
        public void AddRotatePercentage(float percentage, GameObject instigator, bool instant, bool playSound)
        {
            percentage += currentPercentage;
            SetRotatePercentage(percentage, instigator, instant, playSound);
        }

        public void SetRotatePercentage(float percentage, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            if (!HasRequirements()) return;

            if (Mathf.Abs(currentPercentage - percentage) < Mathf.Epsilon)
            {
                return;
            }

            lastPercentage = currentPercentage;
            targetPercentage = percentage;
            // Example: maxRotateDegrees 90, direction 1 and 0.5 target 45° about rotateAxis from
            // startRotation; direction -1 gives -45°.
            targetRotation = GetTargetRotationPercentage(targetPercentage);

            if (instant)
            {
                currentPercentage = targetPercentage;
            }

            SetTargetMotion(MotionStates.Rotate, RotateMode.Percentage, targetRotation, 1.0f, instigator, instant, playSound);
        }

        /// <summary>
        /// No instigator, with a ramp and without sound.
        /// </summary>
        public void SetRotatePercentage(float percentage)
        {
            SetRotatePercentage(percentage, null, false, false);
        }

        /// <summary>
        /// Snaps at once, with no power check, no equality check, no state change and no sound;
        /// motionTr must already have been set by OnInitialize.
        /// </summary>
        public void ForceSetRotatePercentage(float percentage)
        {
            lastPercentage = currentPercentage;
            targetPercentage = percentage;
            targetRotation = GetTargetRotationPercentage(targetPercentage);
            currentPercentage = targetPercentage;
            motionTr.localRotation = targetRotation;
        }

        /// <summary>
        /// This overload replaces the current run with the new budget instead of extending it.
        /// </summary>
        public void AddRotateTime(float time)
        {
            SetRotateTime(time, lastInstigator, false, true);
        }

        /// <summary>
        /// Example: motionTime 3 and motionTimer 1 with time 2 start a new run of 4.
        /// </summary>
        public void AddRotateTime(float time, GameObject instigator, bool instant, bool playSound)
        {
            // While moving, the remaining run is added to the new time, because SetTargetMotion
            // resets motionTimer to 0.
            if (motionState != MotionStates.None)
            {
                time += motionTime - motionTimer;
            }
            SetRotateTime(time, instigator, instant, playSound);
        }

        public void SetRotateTime(float time, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            if (!HasRequirements()) return;

            // A budget of zero or less stops rotation.
            MotionStates nextMotionState = time > 0.0f ? MotionStates.Rotate : MotionStates.None;
            SetTargetMotion(nextMotionState, RotateMode.Time, Quaternion.identity, time, instigator, instant, playSound);
        }

        public void SetRotateLoop(bool loop, GameObject instigator, bool instant, bool playSound)
        {
            TryInitialize();

            // Only turning on needs power.
            if (loop)
            {
                if (!HasRequirements()) return;
            }    

            MotionStates nextMotionState = loop ? MotionStates.Rotate : MotionStates.None;
            SetTargetMotion(nextMotionState, RotateMode.Loop, Quaternion.identity, 0.0f, instigator, instant, playSound);
        }

        public void PlayAnimation(int animationIndex)
        {
            PlayAnimation(animationIndex, 1.0f, gameObject);
        }

        public void PlayAnimation(int animationIndex, GameObject instigator)
        {
            PlayAnimation(animationIndex, 1.0f, instigator);
        }

        /// <summary>
        /// Starts a config sequence directly, without a power check, a ramp, a delay or
        /// OnChangeMotion at the start; the end of the sequence still goes through OnChangeMotion
        /// with speed 0. Unknown indices do nothing.
        /// </summary>
        public void PlayAnimation(int animationIndex, float speed, GameObject instigator)
        {
            TryInitialize();

            if (config && config.TryGetAnimationSequence(animationIndex, out RotatorAnimationSequence animSequence))
            {
                this.animSequence = animSequence;
                lastInstigator = instigator;

                if (this.animSequence.SoundAsset && sfxSoundSource)
                {
                    sfxSoundSource.Play(this.animSequence.SoundAsset, instigator);
                }

                targetSpeed = this.animSequence.Speed;
                currentSpeed = targetSpeed;
                // Remains in effect for later motions until changed again.
                speedModifier = speed;
                motionTimer = 0.0f;
                motionTime = this.animSequence.Duration;
                motionState = MotionStates.Animation;
                // With None, SaveData stores no angle values, and progress is computed because the
                // state is Animation.
                rotateMode = RotateMode.None;

                Wake();
            }
        }

        public void PlayAnimation(PropertyName animationId, GameObject instigator)
        {
            PlayAnimation(animationId, 1.0f, instigator);
        }

        /// <summary>
        /// Same as the index overload, but looks the sequence up by id.
        /// </summary>
        public void PlayAnimation(PropertyName animationId, float speed, GameObject instigator)
        {
            TryInitialize();

            if (config && config.TryGetAnimationSequence(animationId, out RotatorAnimationSequence animSequence))
            {
                this.animSequence = animSequence;
                lastInstigator = instigator;

                if (this.animSequence.SoundAsset && sfxSoundSource)
                {
                    sfxSoundSource.Play(this.animSequence.SoundAsset, instigator);
                }

                targetSpeed = this.animSequence.Speed;
                currentSpeed = targetSpeed;
                speedModifier = speed;
                motionTimer = 0.0f;
                motionTime = this.animSequence.Duration;
                motionState = MotionStates.Animation;
                rotateMode = RotateMode.None;

                Wake();
            }
        }

        /// <summary>
        /// Requests made before initialization are ignored, since motionTr is not yet set. The
        /// current rotation becomes the target, so Percentage and Degrees motion halts where it is.
        /// </summary>
        public void Stop(GameObject instigator, bool instant, bool playSound)
        {
            if(!HasInitialized)
            {
                return;
            }
            SetTargetMotion(MotionStates.None, rotateMode, motionTr.localRotation, 0.0f, instigator, instant, playSound);
        }

        /// <summary>
        /// Central transition for every rotate request: it records the target, picks the ramp, and
        /// applies the side effects now or marks them pending.
        /// </summary>
        private void SetTargetMotion(MotionStates nextMotionState, RotateMode mode, Quaternion rotation, float time, GameObject instigator, bool instant, bool playSound)
        {
            lastInstigator = instigator;
            // Every starting motion heads for rotationSpeed, and every stop heads for 0.
            targetSpeed = nextMotionState != MotionStates.None ? rotationSpeed : 0.0f;
            rotateMode = mode;
            targetRotation = rotation;
            // Captured before any snap, as the start of the Percentage slerp.
            lastRotation = motionTr.localRotation;

            if (instant)
            {
                currentSpeed = targetSpeed;
                motionState = nextMotionState;
                // An instant change snaps to targetRotation only in Degrees and Percentage modes;
                // Time and Loop modes keep the current rotation.
                if (mode == RotateMode.Degrees || mode == RotateMode.Percentage)
                {
                    motionTr.localRotation = targetRotation;
                }

                motionTime = 0.0f;
                motionTimer = 0.0f;
            }
            else
            {
                // The delay and ramp are read from the inspector on every call, so a new request
                // restarts both.
                delayTimer = transitionDelay;
                bool rotate = nextMotionState != MotionStates.None;
                currentTransitionTime = GetTransitionTime(rotate);
                transitionTimer = currentTransitionTime;

                motionTime = time;
                motionTimer = 0.0f;

                // During a stop ramp, motionState stays as it was, so a Loop keeps spinning while
                // its speed falls and ShouldStopMotion ends it at 0.
                if (transitionTimer > 0.0f)
                {
                    lastSpeed = currentSpeed;
                    if (nextMotionState != MotionStates.None)
                    {
                        motionState = nextMotionState;
                    }
                }
                else
                {
                    // Without a ramp, motion starts or stops at once even when transitionDelay is
                    // set; only OnChangeMotion waits.
                    currentSpeed = targetSpeed;
                    motionState = nextMotionState;
                }
            }

            // With a delay, sounds and damage are updated by OnUpdate once the delay runs out.
            if (delayTimer <= 0)
            {
                pendingMotionChange = false;
                OnChangeMotion(targetSpeed, instigator, instant, playSound);
            }
            else
            {
                pendingMotionChange = true;
                pendingPlaySound = playSound;
            }

            if (!HasSetRotateMode)
            {
                HasSetRotateMode = true;
            }

            Wake();
        }

        /// <summary>
        /// Example: transitionTime 0, start 0.5, stop 2 spins up in 0.5 s and down in 2 s;
        /// transitionTime 1 makes both 1 s.
        /// </summary>
        private float GetTransitionTime(bool rotate)
        {
            float t = 0.0f;
            if (Mathf.Abs(transitionTime) > Mathf.Epsilon)
            {
                t = transitionTime;
            }
            else
            {
                t = rotate ? startTransitionTime : stopTransitionTime;
            }
            return t;
        }

        /// <summary>
        /// Holds lastSpeed while the delay runs, then interpolates by the elapsed fraction of the
        /// ramp.
        /// </summary>
        private float GetTransitionSpeed(float delay, float time, float duration)
        {
            float speed = currentSpeed;
            if (time > 0.0f)
            {
                if (delay > 0)
                {
                    speed = lastSpeed;
                }
                else
                {
                    speed = Mathf.Lerp(lastSpeed, targetSpeed, (duration - time) / duration);
                }
            }
            return speed;
        }

        /// <summary>
        /// Also stores the result in targetRotation.
        /// </summary>
        private Quaternion GetTargetRotationPercentage(float percentage)
        {
            targetRotation = startRotation * Quaternion.AngleAxis(((float)maxRotateDegrees) * direction * percentage, rotateAxis);
            return targetRotation;
        }

        /// <summary>
        /// Euler uses the scaled axis components as per-axis angles, so this matches a rotation
        /// about rotateAxis only when the axis lies along one local axis. The result is also stored
        /// in targetRotation.
        /// </summary>
        private Quaternion GetTargetRotationDegrees(float degrees)
        {
            targetRotation = startRotation * Quaternion.Euler(rotateAxis * direction * degrees);
            return targetRotation;
        }

        /// <summary>
        /// Example: axis (0,1,0), angle 90, direction 1, speed 1 and deltaTime 0.02 give (0, 1.8,
        /// 0).
        /// </summary>
        private Vector3 GetTargetTorque(float speed, float angle, float deltaTime)
        {
            return rotateAxis * angle * direction * speed * deltaTime;
        }

        /// <summary>
        /// A running Loop ends only when the ramp has brought the speed to 0 and 0 is the target;
        /// every other case ends at progress 1.
        /// </summary>
        private bool ShouldStopMotion(MotionStates state, RotateMode mode, float t)
        {
            bool shouldStop = false;
            if (state == MotionStates.Rotate && mode == RotateMode.Loop)
            {
                shouldStop = Mathf.Approximately(currentSpeed, 0.0f) && Mathf.Approximately(currentSpeed, targetSpeed);
            }
            else
            {
                shouldStop = t >= 1.0f;
            }
            return shouldStop;
        }

        /// <summary>
        /// Applies the effects of a speed change: damage on or off, AI reaction, start and stop
        /// one-shots, and the loop sound.
        /// </summary>
        private void OnChangeMotion(float speed, GameObject instigator, bool instant, bool playSound)
        {
            // When SetTargetMotion set the speed without a ramp, currentSpeed already equals the
            // new speed here, so no start or stop clip plays for that change.
            bool oldValue = currentSpeed > 0.0f;
            bool newValue = speed > 0.0f;

            if (damageTrigger)
            {
                damageTrigger.SetDamageable(newValue);
            }
            if (aiReactTarget)
            {
                aiReactTarget.TrySetInstigator(instigator);
                // The AI target is made reactive on both starts and stops.
                aiReactTarget.SetReactive(true);
            }
            if (playSound)
            {
                if (newValue)
                {
                    // One-shots are skipped for instant changes.
                    if (!instant && oldValue != newValue && sfxSoundSource && config && config.Sounds.StartSound)
                    {
                        sfxSoundSource.Play(config.Sounds.StartSound, instigator);
                    }
                    if (loopSoundSource)
                    {
                        // The configured loop clip starts only when nothing is playing; otherwise
                        // the source is told to play with just the instigator.
                        if (config && config.Sounds.LoopSound && !loopSoundSource.IsPlaying)
                        {
                            loopSoundSource.Play(config.Sounds.LoopSound, instigator);
                        }
                        else
                        {
                            loopSoundSource.Play(instigator);
                        }
                    }
                }
                else
                {
                    if (!instant && oldValue != newValue && sfxSoundSource && config && config.Sounds.StopSound)
                    {
                        sfxSoundSource.Play(config.Sounds.StopSound, instigator);
                    }
                    if (loopSoundSource)
                    {
                        loopSoundSource.Stop();
                    }
                }
            }
        }

        protected override void OnPreDestroy()
        {
            // Mirrors the registration condition in OnInitialize.
            if (saveFlags == SaveObjectRegisterFlags.Active || shouldSave)
            {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }
    }
}
