/*
 * Animates a transform's local scale from its current value to a target by linear interpolation,
 * with progress advanced by scaleSpeed each frame. It can optionally snap to startScale when
 * initialized and animate to targetScale on Start, and Play and PlayReverse rerun that span in
 * either direction.
 */
using UnityEngine;

namespace Elnevel
{
    public class TransformScaler : GameLoopComponent
    {
        [SerializeField]
        private Vector3 startScale = Vector3.one;
        [SerializeField]
        private Vector3 targetScale = Vector3.one;
        [SerializeField]
        private float scaleSpeed = 1.0f;
        [SerializeField]
        private Vector3 scaleAxis = Vector3.one;
        [SerializeField]
        private bool playOnAwake = true;

        private bool isPlaying = false;
        private float runTimer = 0.0f;
        private Vector3 lastScale;
        private Vector3 runTarget;

        protected override void OnInitialize()
        {
            if (playOnAwake)
            {
                // Snapping here, before Start runs, means the first frame already shows the start
                // scale.
                tr.localScale = startScale;
            }
        }

        private void Start()
        {
            // Nothing animates when the two scales are equal.
            if (startScale != targetScale && playOnAwake)
            {
                SetTargetScale(targetScale, 1.0f);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (isPlaying)
            {
                // Progress runs from 0 to 1 at scaleSpeed per second, so scaleSpeed 2 finishes in
                // 0.5 s whatever time was passed to SetTargetScale.
                runTimer += deltaTime * scaleSpeed;
                if (runTimer >= 1.0f)
                {
                    // The final step lands exactly on the target rather than on an overshooting
                    // interpolation.
                    tr.localScale = runTarget;
                    isPlaying = false;
                }
                else
                {
                    tr.localScale = Vector3.Lerp(lastScale, runTarget, runTimer);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            if (isPlaying)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The time argument only chooses between animating (above zero) and snapping (zero or
        /// less); the duration comes from scaleSpeed.
        /// </summary>
        public void SetTargetScale(Vector3 scale, float time)
        {
            TryInitialize();
            if (time > 0.0f)
            {
                // The run starts from the current scale, so a call made mid-animation continues
                // smoothly from where it is.
                lastScale = tr.localScale;
                runTarget = scale;
                runTimer = 0.0f;
                isPlaying = true;
                Wake();
            }
            else
            {
                tr.localScale = scale;
                isPlaying = false;
            }
        }

        public void SetTargetScale(float scale, float time)
        {
            SetTargetScale(Vector3.one * scale, time);
        }

        /// <summary>
        /// Without setStartScale, the animation runs from the current scale to targetScale.
        /// </summary>
        public void Play(bool setStartScale)
        {
            TryInitialize();
            if (startScale != targetScale)
            {
                if (setStartScale)
                {
                    tr.localScale = startScale;
                }
                SetTargetScale(targetScale, 1.0f);
            }
        }

        /// <summary>
        /// Animates from the current scale back to startScale.
        /// </summary>
        public void PlayReverse()
        {
            TryInitialize();
            if (startScale != targetScale)
            {
                SetTargetScale(startScale, 1.0f);
            }
        }
    }
}
