/*
 * Shows a two-point tracer line and fades it with a colour gradient rebuilt each update from
 * startColor and endColor, with alpha falling as activeTimer moves from delay toward delay plus
 * duration. SetPoints places both ends, and SetAttached makes LateUpdate keep pinning the start
 * point to a transform. Timing comes from the base update, which stops advancing activeTimer once
 * the effect ends.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    [RequireComponent(typeof(LineRenderer))]
    public class TracerFX : VFXComponent
    {
        public Color                startColor;
        public Color                endColor;

        LineRenderer                lr;
        bool                        attached;
        Transform                   attachTr;
        float                       alpha;
        Color                       c1, c2;
        Gradient                    colorGradient;
        GradientColorKey            gck1, gck2;
        GradientAlphaKey            gak1, gak2;
        GradientColorKey[]          gckeys;
        GradientAlphaKey[]          gakeys;

        protected override void OnInitialize()
        {
            lr = GetComponent<LineRenderer>();
            colorGradient = new Gradient();
            gck1 = new GradientColorKey(lr.startColor, 0);
            gck2 = new GradientColorKey(lr.endColor, 1);

            // The keys are seeded from the renderer's own colours, but OnUpdate overwrites them
            // before the gradient is first applied.
            gak1 = new GradientAlphaKey(lr.startColor.a, 0);
            gak2 = new GradientAlphaKey(lr.endColor.a, 1);

            gckeys = new GradientColorKey[2];
            gakeys = new GradientAlphaKey[2];
        }

        protected override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // With delay 0.2 and duration 1, at activeTimer 0.7 p is 0.5 and the end key's alpha
            // is 0.5.
            if(activeTimer >= delay)
            {
                // Update fade progress
                float p = (activeTimer - delay) / duration;

                // Animate color
                c1 = startColor;
                c1.a = 0.1f - p;

                c2 = endColor;
                c2.a = 1.0f - p;

                // Update key colors
                gck1.color = c1;
                gck2.color = c2;

                gak1.alpha = c1.a;
                gak2.alpha = c2.a;

                gckeys[0] = gck1;
                gckeys[1] = gck2;

                gakeys[0] = gak1;
                gakeys[1] = gak2;

                // Update color gradient
                colorGradient.SetKeys(gckeys, gakeys);
                // The gradient and key arrays are reused each frame; assigning colorGradient
                // pushes the new keys to the renderer.
                lr.colorGradient = colorGradient;
            }
        }

        private void LateUpdate()
        {
            if(attached)
            {
                lr.SetPosition(0, attachTr.position);
            }
        }

        // ========================================================================================
        //  PUBLIC
        // ========================================================================================
        public void SetPoints(Vector3 startPoint, Vector3 endPoint)
        {
            lr.SetPosition(0, startPoint);
            lr.SetPosition(1, endPoint);
        }

        // Attach start point to this transform
        public void SetAttached(Transform attachTarget)
        {
            attachTr = attachTarget;
            attached = true;
        }
    }
}
