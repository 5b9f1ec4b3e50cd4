/*
 * Drives a fill-amount shader property on a renderer, either set instantly or animated toward a
 * target. SetTargetFillPercentage records the start value, starts a timer at 1 and wakes the
 * component. Each update shrinks the timer and lerps by the elapsed fraction, and ShouldSleep
 * stops updates once the timer runs out.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    public class MeshStatusBar : GameLoopComponent
    {
        [SerializeField]
        private float changeSpeed = 1.0f;
        [SerializeField]
        private float startPercentage = 1.0f;
        [SerializeField]
        private AnimationCurve changeCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
        [SerializeField]
        private new Renderer renderer = null;

        private static int fillAmountPropId = Shader.PropertyToID("_FillAmount");

        private float fillAmount = 0.0f;
        private float targetFillAmount = 0.0f;
        private float lastFillAmount = 0.0f;
        private float fillTimer = 0.0f;

        private MaterialPropertyBlock block = null;

        public float FillPercentage => fillAmount;


        protected override void OnInitialize()
        {
            block = new MaterialPropertyBlock();
            fillAmount = startPercentage;
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (fillTimer > 0)
            {
                // Curve values above 1 speed the change up at that point of progress. The timer
                // can drop below zero on the last step, and Mathf.Lerp clamps its factor to 1, so
                // the fill lands exactly on the target.
                fillTimer -= deltaTime * changeSpeed * changeCurve.Evaluate(1.0f - fillTimer);
                fillAmount = Mathf.Lerp(lastFillAmount, targetFillAmount, 1.0f - fillTimer);
                SetFillPercentage(fillAmount);
            }
        }

        protected override bool ShouldSleep()
        {
            return fillTimer > 0 ? false : true;
        }

        public void SetFillPercentage(float percentage)
        {
            TryInitialize();

            fillAmount = percentage;
            // Reading the current block first keeps any other properties already set on the
            // renderer.
            renderer.GetPropertyBlock(block);
            block.SetFloat(fillAmountPropId, fillAmount);
            renderer.SetPropertyBlock(block);
        }

        public void SetTargetFillPercentage(float percentage)
        {
            TryInitialize();

            lastFillAmount = fillAmount;
            targetFillAmount = percentage;

            if (changeSpeed > 0)
            {
                fillTimer = 1.0f;
                Wake();
            }
            else
            {
                SetFillPercentage(percentage);
            }
        }

        public void Reset()
        {
            targetFillAmount = startPercentage;
            fillTimer = 0.0f;

            // A negative start percentage skips the visual reset and leaves the shown fill as it
            // was.
            if (startPercentage >= 0)
                SetFillPercentage(startPercentage);
        }
    }
}
