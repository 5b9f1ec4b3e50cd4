/*
 * Fades the alpha of a mesh's fog colour, writing through a MaterialPropertyBlock so the shared
 * material is never changed. In Awake it reads the material's starting colour and joins its owner
 * group, which then calls FadeIn or FadeOut. Those calls set the two end alphas and a timer, and
 * Update interpolates between them until the timer runs out. Only alpha changes; the RGB values
 * stay those read in Awake.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class FogOccluder : MonoBehaviour
    {
        public FogOccluderGroup ownerGroup;

        new private MeshRenderer renderer;
        private MaterialPropertyBlock block;

        private const string fogColorKey = "_MainColor";

        private bool isFading = false;
        private float fadeTimer = 0f;
        private float fadeTime = 0f;

        private Color startColor;
        private Color currentColor;
        private Color lastColor;
        private Color targetColor;

        void Awake()
        {
            renderer = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();

            // If the material has no such colour property, startColor keeps its default value.
            if (renderer.sharedMaterial && renderer.sharedMaterial.HasProperty(fogColorKey))
            {
                startColor = renderer.sharedMaterial.GetColor(fogColorKey);
            }

            lastColor = startColor;
            currentColor = lastColor;
            targetColor = lastColor;

            if (ownerGroup)
            {
                ownerGroup.AddOccluder(this);
            }
        }

        void Update()
        {
            if (fadeTimer > 0f)
            {
                float dt = Time.deltaTime;
                fadeTimer -= dt;
                // For example, with fadeTime 2, after 0.5 s fadeTimer is 1.5 and the progress is
                // 0.25. On the last frame fadeTimer can drop below zero and the progress can pass
                // 1, but Lerp clamps it, so the alpha ends exactly on the target.
                float timer = 1f - (fadeTimer / fadeTime);
                currentColor.a = Mathf.Lerp(lastColor.a, targetColor.a, timer);

                // The current block is read first so that other properties already set on this
                // renderer are kept.
                renderer.GetPropertyBlock(block);
                block.SetColor(fogColorKey, currentColor);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// A zero or negative duration writes the target alpha at once and stops any running fade.
        /// </summary>
        public void FadeIn(float duration)
        {
            // A fade in always starts from zero alpha, not from the current alpha, so calling it
            // in the middle of a fade out jumps to transparent first.
            lastColor.a = 0f;
            targetColor.a = startColor.a;

            if (duration > 0f)
            {
                fadeTime = duration;
                fadeTimer = fadeTime;
            }
            else
            {
                fadeTimer = 0f;
                currentColor.a = targetColor.a;
                renderer.GetPropertyBlock(block);
                block.SetColor(fogColorKey, currentColor);
                renderer.SetPropertyBlock(block);
            }
        }

        public void FadeOut(float duration)
        {
            // A fade out always starts from the material's original alpha, whatever the current
            // alpha is.
            lastColor.a = startColor.a;
            targetColor.a = 0f;

            if (duration > 0f)
            {
                fadeTime = duration;
                fadeTimer = fadeTime;
            }
            else
            {
                fadeTimer = 0f;
                currentColor.a = targetColor.a;
                renderer.GetPropertyBlock(block);
                block.SetColor(fogColorKey, currentColor);
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
