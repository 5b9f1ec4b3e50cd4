using Elnevel.Entity;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel
{
    /// <summary>
    /// Performs a shake effect on a transform with configurable movement, duration, and intensity.
    /// Supports position, rotation, and scale shaking, with optional physics-based behavior for Rigidbodies.
    /// </summary>
    public class TransformShake : GameLoopComponent
    {
        // Inspector Fields
        [SerializeField]
        private GameLoopCycleFlags cycleFlag = GameLoopCycleFlags.Update;

        [SerializeField]
        private TransformShakeConfig config;

        [SerializeField]
        private float speed = 1.0f;

        [SerializeField]
        private float duration = 1.0f;

        [SerializeField, FormerlySerializedAs("amountScale")]
        private float strength = 1f;

        [SerializeField, FormerlySerializedAs("decayCurve")]
        private AnimationCurve rangeCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0.0f);

        [SerializeField]
        private bool shakeOnStart;

        [SerializeField]
        private bool continuousShake;

        [Header("Position")]
        [SerializeField, FormerlySerializedAs("positionRange")]
        private Vector3 positionRangeMin = Vector3.one;

        [SerializeField]
        private Vector3 positionRangeMax = Vector3.one;

        [SerializeField, FormerlySerializedAs("randomizeInvert")]
        private bool randomSign;

        [Header("Rotation")]

        [SerializeField]
        private Vector3 rotationRangeMin;

        [SerializeField]
        private Vector3 rotationRangeMax;

        [Header("Scale")]

        [SerializeField]
        private Vector3 scaleRangeMin = Vector3.one;

        [SerializeField]
        private Vector3 scaleRangeMax = Vector3.one;

        // Instance Fields & Properties
        private float timer;
        private Vector3 startPosition;
        private Vector3 startScale;
        private Quaternion startRotation;
        private Vector3 lastPosition;
        private Quaternion lastRotation;
        private Vector3 lastScale;
        private Vector3 positionAmount;
        private Vector3 rotationAmount;
        private Vector3 scaleAmount;
        private Vector3 targetDirection;
        private Vector3 positionOffset;
        private Quaternion rotationOffset = Quaternion.identity;
        private Rigidbody rb;

        public bool IsRunning { get; private set; }
        private bool HasConfig { get; set; }

        /// <summary>
        /// Initializes the TransformShake component.
        /// </summary>
        protected override void OnInitialize()
        {
            // Config is checked once here, so assigning a config after initialization has no
            // effect and the inspector values stay in use.
            HasConfig = config != null;
            // Start values are captured once and are what Clear restores, unlike the last values
            // that each Play refreshes.
            startPosition = tr.localPosition;
            startRotation = tr.localRotation;
            startScale = tr.localScale;

            // Only objects with a PhysicsBehaviour take the Rigidbody path; a Rigidbody alone is
            // ignored and the shake overwrites the transform directly.
            if (TryGetComponent(out PhysicsBehaviour _))
            {
                rb = GetComponent<Rigidbody>();
            }
        }

        private void Start()
        {
            if (shakeOnStart)
            {
                Play();
            }
        }

        /// <summary>
        /// Updates the transform shake.
        /// </summary>
        /// <param name="deltaTime"></param>
        protected override void OnUpdate(float deltaTime)
        {
            // The cycle flag picks which loop drives motion; if several bits are set the shake
            // advances once per selected loop each frame.
            if (IsRunning && (cycleFlag & GameLoopCycleFlags.Update) != 0)
            {
                UpdateMotion(deltaTime);
            }
        }

        /// <summary>
        /// Updates the transform shake.
        /// </summary>
        private void LateUpdate()
        {
            if (IsRunning && (cycleFlag & GameLoopCycleFlags.LateUpdate) != 0)
            {
                UpdateMotion(Time.deltaTime);
                TrySleep();
            }
        }

        /// <summary>
        /// Updates the transform shake.
        /// </summary>
        private void FixedUpdate()
        {
            if (IsRunning && (cycleFlag & GameLoopCycleFlags.FixedUpdate) != 0)
            {
                UpdateMotion(Time.fixedDeltaTime);
                TrySleep();
            }
        }

        /// <summary>
        /// Determines if the component should sleep.
        /// </summary>
        /// <returns> True if the component should sleep. False otherwise. </returns>
        protected override bool ShouldSleep()
        {
            if (IsRunning)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the transform shake.
        /// </summary>
        /// <param name="deltaTime"></param>
        private void UpdateMotion(float deltaTime)
        {
            // A duration of zero or less stops the shake on the first tick without moving
            // anything.
            float duration = GetDuration();

            // Update movement
            if (timer < duration && duration > 0f)
            {
                timer += deltaTime;

                // The lerp clamps timer / duration to 0..1, so the last tick, which can overshoot
                // the duration, still samples the curve end.
                float normalizedTime = Mathf.Lerp(0.0f, 1.0f, timer / duration);
                float rangeMultiplier = GetRangeCurveMultiplier(normalizedTime);
                float speed = GetSpeed();
                // The sine uses Time.time, not the shake timer, so the oscillation phase depends
                // on when Play was called and can start at any point of the wave.
                float strength = GetStrength() * rangeMultiplier * Mathf.Sin(Time.time * speed);

                if (positionAmount.sqrMagnitude > Mathf.Epsilon)
                {
                    if (rb)
                    {
                        // With physics, the body moves itself, so only the change of offset since
                        // the last tick is added to the current position.
                        tr.localPosition += (positionAmount * strength) - positionOffset;
                        positionOffset = positionAmount * strength;
                    }
                    else
                    {
                        // Without physics the offset is applied to the position saved by Play, so
                        // nothing drifts from frame to frame.
                        tr.localPosition = lastPosition + (positionAmount * strength);
                    }
                }

                if (rotationAmount.sqrMagnitude > Mathf.Epsilon)
                {
                    if (rb)
                    {
                        // With physics, the last tick's offset is taken off the current rotation
                        // before the new one is composed on.
                        tr.localRotation = (tr.localRotation * Quaternion.Inverse(rotationOffset)) *
                            Quaternion.Euler(rotationAmount * strength);
                        rotationOffset = Quaternion.Euler(rotationAmount * strength);
                    }
                    else
                    {
                        tr.localRotation = lastRotation * Quaternion.Euler(rotationAmount * strength);
                    }
                }

                if (scaleAmount.sqrMagnitude > Mathf.Epsilon)
                {
                    // Scale is scaled by deltaTime while position and rotation are not, so scale
                    // ranges must be much larger for a visible effect; e.g. amount 1, strength 1
                    // at 60 fps gives about 0.017.
                    tr.localScale = lastScale + (scaleAmount * strength * deltaTime);
                }
                else
                {
                    tr.localScale = lastScale;
                }
            }
            else
            {
                // On finish, non-physics objects snap back to the values saved by Play; physics
                // objects stay where they ended.
                IsRunning = false;

                if (!rb)
                {
                    tr.localPosition = lastPosition;
                    tr.localRotation = lastRotation;
                    tr.localScale = lastScale;
                }

                if (continuousShake)
                {
                    // Continuous mode starts again from the current transform, drawing new random
                    // amounts each cycle.
                    Play();
                }
            }
        }

        /// <summary>
        /// Plays the transform shake.
        /// </summary>
        public void Play()
        {
            // Play captures the current transform as the base, so calling it mid-shake bases the
            // next shake on the already displaced pose.
            lastPosition = tr.localPosition;
            lastRotation = tr.localRotation;
            lastScale = tr.localScale;
            positionOffset = Vector3.zero;
            rotationOffset = Quaternion.identity;

            positionAmount = GetPositionAmount();
            rotationAmount = GetRotationAmount();
            scaleAmount = GetScaleAmount();

            // Scale is left out of sign randomization, so scale offsets keep the sign of their
            // range.
            if (ShouldRandomizeSign())
            {
                positionAmount = MathHelper.RandomSign(positionAmount);
                rotationAmount = MathHelper.RandomSign(rotationAmount);
            }

            IsRunning = true;
            timer = 0.0f;

            // Wake is needed because ShouldSleep returns true whenever the shake is not running.
            Wake();
        }

        /// <summary>
        /// Return true if sign should be randomized.
        /// </summary>
        /// <returns> True if sign should be randomized. False otherwise. </returns>
        private bool ShouldRandomizeSign()
        {
            if (HasConfig)
            {
                return config.RandomSign;
            }
            else
            {
                return randomSign;
            }
        }

        /// <summary>
        /// Gets the duration of the transform shake.
        /// </summary>
        /// <returns> The duration of the transform shake. </returns>
        private float GetDuration()
        {
            if (HasConfig)
            {
                return config.Duration;
            }
            else
            {
                return duration;
            }
        }

        /// <summary>
        /// Gets the speed of the transform shake.
        /// </summary>
        /// <returns> The speed of the transform shake. </returns>
        private float GetSpeed()
        {
            if (HasConfig)
            {
                return config.Speed;
            }
            else
            {
                return speed;
            }
        }

        /// <summary>
        /// Gets the strength of the transform shake.
        /// </summary>
        /// <returns> The strength of the transform shake. </returns>
        private float GetStrength()
        {
            if (HasConfig)
            {
                return config.Strength;
            }
            else
            {
                return strength;
            }
        }

        /// <summary>
        /// Gets a random position displacement between the configured range.
        /// </summary>
        /// <returns> A random position displacement. </returns>
        private Vector3 GetPositionAmount()
        {
            Vector3 positionMin = HasConfig ? config.PositionRangeMin : positionRangeMin;
            Vector3 positionMax = HasConfig ? config.PositionRangeMax : positionRangeMax;

            return MathHelper.RandomVector3(positionMin, positionMax);
        }

        /// <summary>
        /// Gets a random rotation displacement between the configured range.
        /// </summary>
        /// <returns> A random rotation displacement. </returns>
        private Vector3 GetRotationAmount()
        {
            Vector3 rotationMin = HasConfig ? config.RotationRangeMin : rotationRangeMin;
            Vector3 rotationMax = HasConfig ? config.RotationRangeMax : rotationRangeMax;

            return MathHelper.RandomVector3(rotationMin, rotationMax);
        }

        /// <summary>
        /// Gets a random scale displacement between the configured range.
        /// </summary>
        /// <returns> A random scale displacement. </returns>
        private Vector3 GetScaleAmount()
        {
            Vector3 scaleMin = HasConfig ? config.ScaleRangeMin : scaleRangeMin;
            Vector3 scaleMax = HasConfig ? config.ScaleRangeMax : scaleRangeMax;

            return MathHelper.RandomVector3(scaleMin, scaleMax);
        }

        /// <summary>
        /// Gets the range curve multiplier at the given normalized time.
        /// </summary>
        /// <param name="t"> The normalized time. </param>
        /// <returns> The range curve multiplier. </returns>
        public float GetRangeCurveMultiplier(float t)
        {
            if (HasConfig)
            {
                return config.RangeAnimCurve.Evaluate(t);
            }
            else
            {
                return rangeCurve.Evaluate(t);
            }
        }

        /// <summary>
        /// Clears the transform shake.
        /// </summary>
        public void Clear()
        {
            // Clear restores the values from initialization, not the last Play, and does not wake
            // or reset the timer.
            tr.localPosition = startPosition;
            tr.localRotation = startRotation;
            tr.localScale = startScale;
            IsRunning = false;
        }
    }
}
