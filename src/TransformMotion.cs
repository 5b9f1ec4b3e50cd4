/*
 * Moves the object back and forth along direction around its starting local position on a sine
 * wave, after a random initial delay. Amplitude, speed and the interval between rerolls are each
 * drawn from their min-max ranges. They are redrawn every interval, and the component never
 * sleeps.
 */
using UnityEngine;

namespace Elnevel {
    public class TransformMotion : GameLoopComponent {
        [SerializeField] private float amplitudeMin = 1f;
        [SerializeField] private float amplitudeMax = 1f;
        [SerializeField] private float speedMin = 1f;
        [SerializeField] private float speedMax = 1f;
        [SerializeField] private float updateTimeMin = 0.5f;
        [SerializeField] private float updateTimeMax = 0.5f;
        [SerializeField] private float delayMin;
        [SerializeField] private float delayMax;
        [SerializeField] private Vector3 direction = Vector3.up;

        private float delayTimer;
        private float updateTime;
        private float updateTimer;
        private float moveTimer;
        private float amplitude;
        private float speed;
        private Vector3 startPosition;

        protected override void OnInitialize() {
            // The motion centres on the local position at initialization, and any other change to
            // localPosition is overwritten every frame.
            startPosition = tr.localPosition;
            delayTimer = MathHelper.RandomFloat(delayMin, delayMax);
            amplitude = MathHelper.RandomFloat(amplitudeMin, amplitudeMax);
            speed = MathHelper.RandomFloat(speedMin, speedMax);
            updateTime = MathHelper.RandomFloat(updateTimeMin, updateTimeMax);
        }

        protected override void OnUpdate(float deltaTime) {
            if (delayTimer > 0f) {
                delayTimer -= deltaTime;
                return;
            }

            // If updateTime is at or below zero, rerolling stops for good, because updateTime is
            // only redrawn inside this block.
            if (updateTime > 0f) {
                updateTimer += deltaTime;

                if (updateTimer >= updateTime) {
                    amplitude = MathHelper.RandomFloat(amplitudeMin, amplitudeMax);
                    speed = MathHelper.RandomFloat(speedMin, speedMax);
                    // Subtracting instead of zeroing carries the leftover time into the next
                    // interval, so interval lengths do not drift with frame time.
                    updateTimer -= updateTime;
                    updateTime = MathHelper.RandomFloat(updateTimeMin, updateTimeMax);
                }
            }

            // The phase stays continuous when speed is rerolled, but a new amplitude rescales the
            // current offset and can make the position jump. With speed 2 and amplitude 0.5 the
            // object peaks 0.5 units out once every π seconds.
            moveTimer += deltaTime * speed;
            // Wrapping the phase to one period keeps it small for float precision, and since sine
            // repeats every 2π the motion looks the same.
            moveTimer %= Mathf.PI * 2;
            float offset = Mathf.Sin(moveTimer) * amplitude;

            tr.localPosition = startPosition + direction * offset;
        }

        protected override bool ShouldSleep() {
            return false;
        }
    }
}
