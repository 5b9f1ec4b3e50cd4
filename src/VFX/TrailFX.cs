/*
 * Controls a TrailRenderer's emission. Emission starts on play and stops on Stop or once delay
 * plus duration passes. When fadeOverTime is set, a two-key gradient lowers the trail's alpha
 * after fadeDelay. The original colours are read from the renderer once at initialization, and
 * each OnPlay resets the keys to them.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    [RequireComponent(typeof(TrailRenderer))]
    public class TrailFX : VFXComponent
    {
        [Header("Fade")]
        [SerializeField] bool fadeOverTime;
        [SerializeField] float fadeDuration = 1.0f;
        [SerializeField] float fadeDelay;
        Color c1, c2;
        Color startColor, endColor;

        private TrailRenderer trailRenderer;
        private Gradient colorGradient;
        private GradientColorKey gck1, gck2;
        private GradientAlphaKey gak1, gak2;
        private GradientColorKey[] gcKeys;
        private GradientAlphaKey[] gaKeys;

        protected override void OnInitialize()
        {
            trailRenderer = GetComponent<TrailRenderer>();
            // Emission stays off until OnPlay, so the trail doesn't draw before the effect is
            // played.
            trailRenderer.emitting = false;

            // The gradient and key arrays exist only when fadeOverTime is set, and OnUpdate checks
            // the same flag before touching them.
            if(fadeOverTime)
            {
                colorGradient = new Gradient();
                startColor = trailRenderer.startColor;
                endColor = trailRenderer.endColor;

                c1 = startColor;
                c2 = endColor;

                gck1 = new GradientColorKey(startColor, 0);
                gck2 = new GradientColorKey(endColor, 1);

                gak1 = new GradientAlphaKey(startColor.a, 0);
                gak2 = new GradientAlphaKey(endColor.a, 1);

                gcKeys = new GradientColorKey[2];
                gaKeys = new GradientAlphaKey[2];
            }
        }

        protected override void OnPlay()
        {
            if(fadeOverTime)
            {
                gck1.color = startColor;
                gak1.alpha = startColor.a;

                gck2.color = endColor;
                gak2.alpha = endColor.a;
            }

            trailRenderer.emitting = true;
        }

        protected override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if(activeTimer >= delay)
            {
                // Progress is measured over fadeDuration minus fadeDelay. With fadeDelay 0.5 and
                // fadeDuration 1.5, at activeTimer 1 p is 0.5 and the end alpha is 0.5.
                if(fadeOverTime && activeTimer >= fadeDelay)
                {
                    // Update fade
                    float p = (activeTimer - fadeDelay) / (fadeDuration - fadeDelay);
                    c1.a = 0.1f - p;
                    c2.a = 1.0f - p;

                    // Update key colors
                    gck1.color = c1;
                    gck2.color = c2;

                    gak1.alpha = c1.a;
                    gak2.alpha = c2.a;

                    gcKeys[0] = gck1;
                    gcKeys[1] = gck2;

                    gaKeys[0] = gak1;
                    gaKeys[1] = gak2;

                    // Update color gradient
                    colorGradient.SetKeys(gcKeys, gaKeys);
                    trailRenderer.colorGradient = colorGradient;
                }

                // Kill if lifetime ran out
                if(duration > 0)
                {
                    // A duration of 0 never switches emission off here, so the trail then emits
                    // until Stop.
                    if(activeTimer >= delay + duration)
                    {
                        trailRenderer.emitting = false;
                    }
                }
            }
        }

        protected override void OnStop(VFXComponentStopFlags flags)
        {
            trailRenderer.emitting = false;

            // Any flag value containing the StopAndClear bit also removes the trail already drawn.
            if((flags & VFXComponentStopFlags.StopAndClear) != 0)
            {
                trailRenderer.Clear();
            }
        }

        protected override void OnClear()
        {
            trailRenderer.Clear();
        }
    }
}
