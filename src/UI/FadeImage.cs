/*
 * Fades one or more UI Images between colors over time, driven frame by frame from Update. Each
 * public fade call records a start color (lastColor) and an end color (targetColor) per image,
 * applies the start at once, and arms fadeTimer and fadeDuration. Update then lerps each image
 * toward its target and, once the duration elapses, snaps to it and fires the stored completion
 * callbacks. A zero or negative duration applies the end color immediately with no fade. Calls may
 * come before Awake, so each one builds the per-image color arrays on demand.
 */
using Elnevel.RuntimeConsole;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class FadeImage : MonoBehaviour
    {
        [SerializeField]
        private Image[] targets;

        [SerializeField]
        private bool useUnscaledTime;

        [SerializeField]
        private float fadeInTime = 1f;

        [SerializeField]
        private float fadeOutTime = 1f;

        private const int delayFrameCount = 1;

        private bool initialized = false;
        private bool isFading = false;

        /// <summary>
        /// Seconds left before SetShowTime's automatic fade-out; zero or less means none is
        /// pending.
        /// </summary>
        private float showTimer = 0f;
        private float fadeTimer = 0f;
        private float fadeDuration = 0f;

        private int waitFrameCount = 0;

        /// <summary>
        /// Each image's authored color, captured once in Initialize; the clear fades use it as the
        /// fully visible color.
        /// </summary>
        private Color[] startColor;
        private Color[] currentColor;
        /// <summary>
        /// Per-image color at which the running fade started; Update lerps from this, not from
        /// currentColor.
        /// </summary>
        private Color[] lastColor;
        private Color[] targetColor;

        /// <summary>
        /// Completion callbacks run when a fade finishes; they are not cleared afterward, so a
        /// later fade that doesn't replace them runs them again.
        /// </summary>
        private System.Action    OnFadeComplete;
        private UnityEngine.Events.UnityEvent OnFadeCompleteEvent;

        public bool IsFading => isFading;

        public Color[] LastColor => lastColor;
        /// <summary>
        /// These report only the first target's color.
        /// </summary>
        public Color CurrentColor => currentColor[0];

        public Color TargetColor => targetColor[0];
        public Color[] TargetColors => targetColor;

        private void Awake()
        {
            if (!initialized)
                Initialize();
        }

        private void Initialize()
        {
            int count = targets.Length;
            // Example: an empty array on an object with its own Image becomes a one-element array
            // holding that Image; with no Image, count stays 0 and the arrays are empty.
            if (count == 0 && TryGetComponent(out Image self))
            {
                count++;
                targets = new Image[count];
                targets[0] = self;
            }
            startColor   = new Color[count];
            currentColor = new Color[count];
            lastColor    = new Color[count];
            targetColor  = new Color[count];
            for (int i = 0; i < count; i++)
            {
                startColor[i]   = targets[i].color;
                currentColor[i] = targets[i].color;
            }
            initialized = true;
        }

        private void Update()
        {
            // This delay fixes a weird bug where the first frame would always show the wrong color
            if (waitFrameCount < delayFrameCount)
            {
                ++waitFrameCount;
                return;
            }

            if (showTimer > 0f)
            {
                showTimer -= GetDeltaTime();
                if (showTimer <= 0f)
                {
                    FadeToClear(fadeOutTime);
                }
            }

            if (isFading)
            {
                fadeTimer += GetDeltaTime();
                if (fadeTimer < fadeDuration)
                {
                    // Example: with fadeDuration 2 and fadeTimer 0.5, lerpDelta is 0.25, so each
                    // image sits a quarter of the way from lastColor to targetColor.
                    float lerpDelta = fadeTimer / fadeDuration;
                    for (int i = 0; i < targets.Length; i++)
                    {
                        currentColor[i] = Color.Lerp(lastColor[i], targetColor[i], lerpDelta);
                        ApplyColor(i, currentColor[i]);
                    }
                }
                else
                {
                    // lerpDelta stays below 1 in the branch above, so this is the only step that
                    // lands exactly on targetColor before the fade stops and notifies.
                    for (int i = 0; i < targets.Length; i++)
                    {
                        currentColor[i] = targetColor[i];
                        ApplyColor(i, currentColor[i]);
                    }
                    fadeTimer = 0f;
                    isFading = false;

                    OnFadeComplete?.Invoke();
                    OnFadeCompleteEvent?.Invoke();
                }
            }
        }

        private float GetDeltaTime()
        {
            // Unscaled time is also used whenever ConsoleController.Instance reports IsOpen,
            // regardless of useUnscaledTime.
            if (useUnscaledTime || ConsoleController.Instance.IsOpen)
                return Time.unscaledDeltaTime;
            else
                return Time.deltaTime;
        }

        /// <summary>
        /// Fades in from clear over fadeInTime, then Update counts duration down and starts
        /// FadeToClear with fadeOutTime; the countdown runs alongside the fade-in, so it includes
        /// it.
        /// </summary>
        public void SetShowTime(float duration)
        {
            showTimer = duration;
            FadeFromClear(fadeInTime);
        }

        /// <summary>
        /// Changes the destination of a running fade without restarting it: the color is
        /// re-evaluated at the current progress, so the image jumps onto the new path at once.
        /// fadeDuration is positive whenever isFading is set, so the division is defined. When no
        /// fade runs, only the stored target changes.
        /// </summary>
        public void SetTargetColor(Color color)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                targetColor[i] = color;
                if (isFading)
                {
                    currentColor[i] = Color.Lerp(lastColor[i], targetColor[i], fadeTimer / fadeDuration);
                    ApplyColor(i, currentColor[i]);
                }
            }
        }

        /// <summary>
        /// Fades the given color in from its own fully transparent version rather than from the
        /// image's current color.
        /// </summary>
        public void FadeToColor(Color targetColor, float duration)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]       = targetColor;
                lastColor[i].a     = 0f;
                this.targetColor[i] = targetColor;
                if (duration > 0f)
                {
                    ApplyColor(i, lastColor[i]);
                }
                else
                {
                    ApplyColor(i, targetColor);
                }
            }
            if (duration > 0f)
            {
                fadeTimer    = 0f;
                fadeDuration = duration;
                isFading     = true;
            }
            else
            {
                isFading = false;
            }
        }

        public void FadeToClear()
        {
            FadeToClear(fadeOutTime);
        }

        /// <summary>
        /// Starts from each image's actual current color, so it can take over from another fade
        /// without a jump, and ends at the authored color with alpha 0. With a positive duration
        /// nothing is applied now; Update moves the colors from the next frame on.
        /// </summary>
        public void FadeToClear(float duration)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i] = targets[i].color;
                targetColor[i] = startColor[i];
                targetColor[i].a = 0f;
                if (duration <= 0f)
                {
                    ApplyColor(i, targetColor[i]);
                }
            }
            if (duration > 0f)
            {
                fadeTimer    = 0f;
                fadeDuration = duration;
                isFading     = true;
            }
            else
            {
                isFading = false;
            }
        }

        public void FadeFromClear()
        {
            FadeFromClear(fadeInTime);
        }

        /// <summary>
        /// Enables each image and fades it from the authored color at alpha 0 up to the authored
        /// color.
        /// </summary>
        public void FadeFromClear(float duration)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]     = startColor[i];
                lastColor[i].a   = 0f;
                targetColor[i]   = startColor[i];
                targets[i].enabled = true;
                if (duration > 0f)
                {
                    ApplyColor(i, lastColor[i]);
                }
                else
                {
                    ApplyColor(i, targetColor[i]);
                }
            }
            if (duration > 0f)
            {
                fadeTimer    = 0f;
                fadeDuration = duration;
                isFading     = true;
            }
            else
            {
                isFading = false;
            }
        }

        public void FadeToBlack()
        {
            FadeToBlack(fadeInTime);
        }

        public void FadeToBlack(float duration)
        {
            FadeToBlack(duration, null);
        }

        /// <summary>
        /// Unlike the clear fades, this stores OnComplete, replacing any earlier one even with
        /// null, and resets waitFrameCount, so Update skips one frame before the fade advances.
        /// With zero duration both callbacks run before this method returns.
        /// </summary>
        public void FadeToBlack(float duration, System.Action OnComplete)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]     = Color.black;
                lastColor[i].a   = 0f;
                targetColor[i]   = Color.black;
                if (duration > 0f)
                {
                    ApplyColor(i, lastColor[i]);
                }
                else
                {
                    ApplyColor(i, targetColor[i]);
                }
                targets[i].enabled = true;
            }
            OnFadeComplete = OnComplete;
            if (duration > 0f)
            {
                fadeTimer     = 0f;
                fadeDuration  = duration;
                waitFrameCount = 0;
                isFading       = true;
            }
            else
            {
                OnFadeComplete?.Invoke();
                OnFadeCompleteEvent?.Invoke();
                isFading = false;
            }
        }

        public void FadeFromBlack()
        {
            FadeFromBlack(fadeOutTime);
        }

        public void FadeFromBlack(float duration)
        {
            FadeFromBlack(duration, null);
        }

        /// <summary>
        /// Goes from opaque black to Color.clear, which is transparent black, not the authored
        /// color.
        /// </summary>
        public void FadeFromBlack(float duration, System.Action OnComplete)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]     = Color.black;
                targetColor[i]   = Color.clear;
                if (duration > 0f)
                {
                    ApplyColor(i, lastColor[i]);
                }
                else
                {
                    ApplyColor(i, targetColor[i]);
                }
                targets[i].enabled = true;
            }
            OnFadeComplete = OnComplete;
            if (duration > 0f)
            {
                fadeTimer      = 0f;
                fadeDuration   = duration;
                waitFrameCount = 0;
                isFading       = true;
            }
            else
            {
                OnFadeComplete?.Invoke();
                OnFadeCompleteEvent?.Invoke();
                isFading = false;
            }
        }

        /// <summary>
        /// Stores only the System.Action callback; a UnityEvent stored earlier stays set and is
        /// also invoked on completion.
        /// </summary>
        public void FadeFromColorToColor(Color startColor, Color targetColor, float duration, System.Action OnComplete)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]     = startColor;
                this.targetColor[i] = targetColor;
                targets[i].enabled  = true;
                if (duration > 0f)
                    ApplyColor(i, lastColor[i]);
                else
                    ApplyColor(i, this.targetColor[i]);
            }
            OnFadeComplete = OnComplete;
            if (duration > 0f)
            {
                fadeTimer      = 0f;
                fadeDuration   = duration;
                waitFrameCount = 0;
                isFading       = true;
            }
            else
            {
                OnFadeComplete?.Invoke();
                OnFadeCompleteEvent?.Invoke();
                isFading = false;
            }
        }

        /// <summary>
        /// Same as the overload above, but stores only the UnityEvent and keeps any earlier
        /// System.Action callback.
        /// </summary>
        public void FadeFromColorToColor(Color startColor, Color targetColor, float duration, UnityEngine.Events.UnityEvent OnComplete)
        {
            if (!initialized)
                Initialize();
            for (int i = 0; i < targets.Length; i++)
            {
                lastColor[i]     = startColor;
                this.targetColor[i] = targetColor;
                targets[i].enabled  = true;
                if (duration > 0f)
                    ApplyColor(i, lastColor[i]);
                else
                    ApplyColor(i, this.targetColor[i]);
            }
            OnFadeCompleteEvent = OnComplete;
            if (duration > 0f)
            {
                fadeTimer      = 0f;
                fadeDuration   = duration;
                waitFrameCount = 0;
                isFading       = true;
            }
            else
            {
                OnFadeComplete?.Invoke();
                OnFadeCompleteEvent?.Invoke();
                isFading = false;
            }
        }

        /// <summary>
        /// Freezes the images at their current color; no completion callback runs.
        /// </summary>
        public void Stop()
        {
            if (isFading)
                isFading = false;
        }

        /// <summary>
        /// Sets every image directly without touching the fade state, so a running fade overwrites
        /// it on the next Update.
        /// </summary>
        public void ApplyColor(Color color)
        {
            for (int i = 0; i < targets.Length; i++)
                ApplyColor(i, color);
        }

        /// <summary>
        /// Makes every image fully transparent and cancels any fade without invoking callbacks.
        /// </summary>
        public void ClearFade()
        {
            if (!initialized)
                Initialize();

            for (int i = 0; i < targets.Length; i++)
                ApplyColor(i, Color.clear);
            isFading = false;
        }

        /// <summary>
        /// Every color write goes through here, so currentColor always mirrors what the Image
        /// shows.
        /// </summary>
        private void ApplyColor(int targetIndex, Color color)
        {
            currentColor[targetIndex] = color;
            targets[targetIndex].color = color;
        }
    }
}
