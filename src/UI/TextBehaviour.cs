/*
 * Drives a TextMeshPro label, either the UI or the 3D variant, through show, hide, timed display
 * and alpha fades, with optional localization, sound and resizing. OnInitialize records the
 * label's color, position and font size as baselines, and later offset, scale, color and fade
 * calls work relative to them. The Show overloads set a display timer and optional fade flags.
 * OnUpdate counts down the start delay and the display timer, steps any active fade by lerping
 * from lastColor to targetColor, and calls FadeOut or Hide when the timer ends. ShouldSleep
 * reports false while a delay, display timer or fade is pending, and text changes go through
 * SetString, which also refreshes the attached resizers.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;

namespace Elnevel.UI
{
    public class TextBehaviour : GameLoopComponent
    {
        [SerializeField] private TextAnimationConfig animationConfig;
        [Header("Components")]
        [SerializeField] private TextMeshProUGUI textMesh;
        [SerializeField] private TextMeshPro textMesh3D;
        [SerializeField] private TextElementResizer resizer;
        [SerializeField] private Image background;
        [SerializeField] private TextElementResizer backgroundResizer;

        /// <summary>
        /// Written to the material used for rendering in OnInitialize, and only when setRenderQueue
        /// is true; the shown code applies it nowhere else.
        /// </summary>
        public int renderQueue = 4002;
        public bool setRenderQueue;
        /// <summary>
        /// Multiplies fade progress per frame: a fade of duration 1 with fadeSpeed 2 finishes in
        /// 0.5 seconds, because fadeTimer grows by deltaTime * 2 until it reaches fadeDuration.
        /// </summary>
        public float fadeSpeed = 1f;

        /// <summary>
        /// Gates the start behaviour in Start. With startDelay above zero the label is hidden, then
        /// revealed or faded in when the delay runs out. With no delay it fades in at once only if
        /// fadeOnStart or loopFade is set.
        /// </summary>
        public bool showOnStart;
        public float startDelay;
        public bool fadeOnStart;
        /// <summary>
        /// When set, each finished fade at once starts the opposite one, so the label pulses
        /// between transparent and its base color until StopFade, Hide or a non-fading Show clears
        /// the fade flags.
        /// </summary>
        public bool loopFade;

        [Header("Localization")]
        [SerializeField] private Languages.LocalizedText localizer;
        [SerializeField] private Languages.LanguageDataTypes localizationType;
        [SerializeField] private string localizedID;
        /// <summary>
        /// Optional format string looked up in Start, with the localized text inserted as argument
        /// {0}: a format of "Level {0}" with the text "Forest" gives "Level Forest".
        /// </summary>
        [SerializeField] private string localizedFormatId;
        /// <summary>
        /// Lowercasing also needs the lowercase argument of SetString, which the one-argument
        /// overload passes as true.
        /// </summary>
        [SerializeField] private bool setLowercase;
        [SerializeField] private bool localizeOnStart = true;

        [Header("Audio")]
        [SerializeField] private Sound.SoundAsset soundAsset;
        [SerializeField] private Sound.SoundSource soundSource;
        /// <summary>
        /// currentColor is the base color. Fades go to or from its alpha, and a Show without fade
        /// restores it. SetBaseColor changes it; SetColor does not.
        /// </summary>
        [NonSerialized] private Color currentColor;
        [NonSerialized] private Color targetColor;
        /// <summary>
        /// lastColor and targetColor are the endpoints of the active fade; the bg fields below hold
        /// the same for the background Image.
        /// </summary>
        [NonSerialized] private Color lastColor;
        /// <summary>
        /// Background color captured at initialization; fades and the non-fading Show move the
        /// background toward this, never toward its current color.
        /// </summary>
        [NonSerialized] private Color bgStartColor;
        [NonSerialized] private Color bgTargetColor;
        [NonSerialized] private Color bgLastColor;
        [NonSerialized] private Vector3 startLocalPosition;
        [NonSerialized] private Vector3 bgStartLocalPosition;

        /// <summary>
        /// Starts true, so a label that never had Show called is treated as visible and its display
        /// timer and fades still advance.
        /// </summary>
        private bool isShowing = true;
        [NonSerialized] private bool doFadeIn;
        [NonSerialized] private bool doFadeOut;
        [NonSerialized] private bool fadingIn;
        [NonSerialized] private bool fadingOut;
        /// <summary>
        /// Shared by the start delay and by the delay argument of FadeIn and FadeOut; fade progress
        /// waits until it is zero or less.
        /// </summary>
        [NonSerialized] private float delayTimer;
        [NonSerialized] private float showTimer;
        [NonSerialized] private float fadeTimer;
        /// <summary>
        /// fadeTimer advances from 0 toward fadeDuration, and their ratio is the lerp factor in
        /// OnUpdate.
        /// </summary>
        [NonSerialized] private float fadeDuration = 1f;

        /// <summary>
        /// Font size at initialization, the base for SetFontScaleModifier.
        /// </summary>
        [NonSerialized] private float startScale = 1f;
        [NonSerialized] private string startLocalizedID;
        /// <summary>
        /// Color at initialization, used by ResetColor; unlike currentColor it does not change
        /// after OnInitialize.
        /// </summary>
        [NonSerialized] private Color startColor = Color.white;

        // Language
        [NonSerialized] private Languages.LanguageTypes activeLanguage;

        public bool IsShowing => isShowing;
        public bool IsFading => (fadingIn || fadingOut);
        /// <summary>
        /// Seconds that a fade of duration 1, the default for FadeIn() and FadeOut(), takes at the
        /// current fadeSpeed.
        /// </summary>
        public float FadeTime => 1f / fadeSpeed;
        /// <summary>
        /// The count comes from textInfo, which RefreshTextMesh regenerates through
        /// ForceMeshUpdate.
        /// </summary>
        public int PageCount
        {
            get
            {
                if (Is3D)
                    return textMesh3D.textInfo.pageCount;

                return textMesh.textInfo.pageCount;
            }
        }
        public Languages.LocalizedText Localizer => localizer;
        public string LocalizationId => localizedID;

        // Props
        private bool Is3D { get; set; }
        private Languages.LanguageManager LanguageManager => GameManager.LanguageManager;

        /// <summary>
        /// An assigned 3D TextMeshPro takes priority. Otherwise the UI text is used, fetched from
        /// this GameObject if it is not assigned. Every method that branches on Is3D relies on this
        /// choice.
        /// </summary>
        protected override void OnInitialize()
        {
            if (textMesh3D)
                Is3D = true;
            else if (textMesh == null)
                textMesh = GetComponent<TextMeshProUGUI>();

            if (setRenderQueue)
            {
                if (Is3D)
                    textMesh3D.materialForRendering.renderQueue = renderQueue;
                else
                    textMesh.materialForRendering.renderQueue = renderQueue;
            }

            // SetLocalOffset, SetFontScaleModifier and ResetColor work relative to the baselines
            // captured here, so moving or recoloring the label before initialization shifts those
            // baselines.
            if (Is3D)
            {
                startColor = textMesh3D.color;
                startLocalPosition = textMesh3D.rectTransform.localPosition;
                startScale = textMesh3D.fontSize;
            }
            else
            {
                startColor = textMesh.color;
                startLocalPosition = textMesh.rectTransform.localPosition;
                startScale = textMesh.fontSize;
            }

            if (background)
            {
                bgStartColor = background.color;
                bgStartLocalPosition = background.rectTransform.localPosition;
            }

            // The base color starts as the initial text color until SetBaseColor changes it.
            currentColor = startColor;

            startLocalizedID = localizedID;
        }

        /// <summary>
        /// TryInitialize runs first so that startLocalizedID and the baselines set in OnInitialize
        /// are ready before they are read.
        /// </summary>
        private void Start()
        {
            TryInitialize();

            // With a localizer component the ID is handed to it. Otherwise the text is looked up
            // through the language manager and written directly, and a failed lookup leaves the
            // existing text unchanged.
            if (localizeOnStart && startLocalizedID != string.Empty)
            {
                if (localizer)
                {
                    localizer.SetContentID(startLocalizedID);
                }
                else
                {
                    if (LanguageManager.TryGetLocalizedContent(localizationType, startLocalizedID, out string str))
                    {
                        var formatStr = string.Empty;
                        // If the format lookup fails, the unformatted text is used.
                        if (localizedFormatId != string.Empty && LanguageManager.TryGetLocalizedContent(localizationType, localizedFormatId, out formatStr))
                            str = string.Format(formatStr, str);

                        SetString(str);
                    }
                }
            }

            if (showOnStart)
            {
                // A positive delay disables only the text component and clears isShowing; OnUpdate
                // re-enables it or fades it in when delayTimer reaches zero.
                if (startDelay > 0f)
                {
                    delayTimer = startDelay;
                    SetTextMeshEnabled(false);
                    isShowing = false;
                    return;
                }

                if (fadeOnStart || loopFade)
                    FadeIn();
            }
        }

        /// <summary>
        /// Each frame runs three stages in order: the delay countdown, the display timer countdown,
        /// then fade stepping. The timer and the fade advance only while isShowing is true, and the
        /// fade also waits for the delay.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;
                if (delayTimer <= 0f)
                {
                    // If a fade is already running, for example one started by FadeIn with a
                    // delay, the label is only re-enabled and that fade proceeds.
                    if ((fadeOnStart || loopFade) && !IsFading)
                        FadeIn();
                    else
                    {
                        SetTextMeshEnabled(true);
                        isShowing = true;
                    }
                }
            }

            if (isShowing)
            {
                if (showTimer > 0f)
                {
                    // When the display timer runs out, the label fades out if the last fading Show
                    // asked for it, and is otherwise deactivated at once. A fade-out leaves the
                    // GameObject active and isShowing true, only transparent.
                    showTimer -= deltaTime;
                    if (showTimer <= 0f)
                    {
                        if (doFadeOut)
                            FadeOut();
                        else
                            Hide();
                    }
                }

                if (delayTimer <= 0f)
                {
                    if (fadingIn || fadingOut)
                    {
                        // Progress is scaled by fadeSpeed: with fadeDuration 1 and fadeSpeed 0.5,
                        // sixty frames of 1/60 s reach only 0.5, so the fade takes two seconds.
                        fadeTimer += deltaTime * fadeSpeed;
                        if (fadeTimer >= fadeDuration)
                        {
                            // On completion the exact target is applied, so the final color does
                            // not depend on the last frame's lerp factor.
                            SetColor(targetColor);
                            if (background) background.color = bgTargetColor;

                            if (loopFade)
                            {
                                // Each follow-up fade in a loop uses the default duration of 1,
                                // whatever duration the first fade had.
                                if (fadingIn)
                                {
                                    fadingIn = false;
                                    FadeOut();
                                    return;
                                }
                                else if (fadingOut)
                                {
                                    fadingOut = false;
                                    FadeIn();
                                    return;
                                }
                            }
                            else
                            {
                                fadingIn = false;
                                fadingOut = false;
                                return;
                            }
                        }
                        else
                        {
                            // The fraction done: a fadeTimer of 0.25 with fadeDuration 1 gives a
                            // color a quarter of the way from lastColor to targetColor.
                            var lerpSpeed = fadeTimer / fadeDuration;
                            SetColor(Color.Lerp(lastColor, targetColor, lerpSpeed));
                            if (background) background.color = Color.Lerp(bgLastColor, bgTargetColor, lerpSpeed);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when no delay is pending and the label is either hidden or has neither
        /// a display timer nor a fade running.
        /// </summary>
        protected override bool ShouldSleep()
        {
            // If showing on start but delayed
            if (delayTimer > 0f)
                return false;

            if (isShowing)
            {
                // Still counting down
                if (showTimer > 0f)
                    return false;

                // Fading in or out
                if (IsFading)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Passing -1 skips the display timer, so the label stays until it is hidden.
        /// </summary>
        public void Show() => Show(-1f);

        /// <summary>
        /// Leaves fade state and colors unchanged; only the text, an optional display timer and the
        /// sound are applied.
        /// </summary>
        public void Show(string text, float duration)
        {
            TryInitialize();

            if (!isShowing)
            {
                // Reactivates the GameObject that Hide deactivated, along with the background's
                // own GameObject.
                gameObject.SetActive(true);
                if (background) background.gameObject.SetActive(true);
                isShowing = true;
            }

            SetString(text);

            if (duration > 0f)
                showTimer = duration;

            if (soundSource && soundAsset)
                soundSource.Play(soundAsset);
        }

        public void Show(float duration)
        {
            TryInitialize();

            if (!isShowing)
            {
                gameObject.SetActive(true);
                if (background) background.gameObject.SetActive(true);
                isShowing = true;
            }

            // A duration of zero or less leaves any earlier display timer running.
            if (duration > 0f)
            {
                showTimer = duration;
                Wake();
            }

            if (soundSource && soundAsset)
                soundSource.Play(soundAsset);
        }

        /// <summary>
        /// Resets any fade in progress, then sets the display timer even for a duration of zero or
        /// less. Such a duration turns off auto-hide, because OnUpdate counts down only positive
        /// values. doFadeOut is read later, when the timer expires.
        /// </summary>
        public void Show(float duration, bool fadeIn, bool fadeOut)
        {
            TryInitialize();

            // Activate if deactivated
            if (!isShowing)
            {
                gameObject.SetActive(true);
                if (background) background.gameObject.SetActive(true);
                isShowing = true;
            }

            // Reset fade if already fading
            if (IsFading)
            {
                fadingIn = false;
                fadingOut = false;
                fadeTimer = 0f;
            }

            // Wake up timers
            showTimer = duration;
            doFadeIn = fadeIn;
            doFadeOut = fadeOut;
            Wake();

            // Apply feedback
            if (doFadeIn)
                FadeIn();
            else
            {
                // Without a fade-in the base color is restored, so a label left transparent by an
                // earlier fade-out becomes visible again.
                SetColor(currentColor);
                if (background) background.color = bgStartColor;
            }

            if (soundSource && soundAsset)
                soundSource.Play(soundAsset);
        }

        /// <summary>
        /// Follows the same sequence as the fading Show(float, bool, bool), setting the text after
        /// the fade reset and before the timers.
        /// </summary>
        public void Show(string text, float duration, bool fadeIn, bool fadeOut)
        {
            TryInitialize();

            // Activate if deactivated
            if (!isShowing)
            {
                gameObject.SetActive(true);
                if (background) background.gameObject.SetActive(true);
                isShowing = true;
            }

            // Reset fade if already fading
            if (IsFading)
            {
                fadingIn = false;
                fadingOut = false;
                fadeTimer = 0f;
            }

            SetString(text);

            // Wake up timers
            showTimer = duration;
            doFadeIn = fadeIn;
            doFadeOut = fadeOut;
            Wake();

            // Apply feedback
            if (doFadeIn)
                FadeIn();
            else
            {
                SetColor(currentColor);
                if (background) background.color = bgStartColor;
            }

            if (soundSource && soundAsset)
                soundSource.Play(soundAsset);
        }

        /// <summary>
        /// Cancels any fade and deactivates the GameObject and the background. The color and
        /// display timer are kept, so a later Show(float) brings back the last faded color.
        /// </summary>
        public void Hide()
        {
            if (isShowing)
            {
                if (IsFading)
                {
                    fadingOut = false;
                    fadingIn = false;
                    fadeTimer = 0f;
                }

                gameObject.SetActive(false);
                if (background) background.gameObject.SetActive(false);
                isShowing = false;
            }
        }

        public string GetString()
        {
            if (Is3D)
                return textMesh3D.text;

            return textMesh.text;
        }

        /// <summary>
        /// Appends the raw value without the lowercasing, localization or resizer refresh that
        /// SetString applies.
        /// </summary>
        public void AppendStringTag(string value)
        {
            if (Is3D)
                textMesh3D.text += value;
            else
                textMesh.text += value;
        }

        public void SetString(string value) => SetString(value, true, true);

        /// <summary>
        /// With a localizer, the value is also passed to it as a content ID, and the text is still
        /// written directly afterwards. The resizers refresh last so they measure the new text.
        /// </summary>
        public void SetString(string value, bool localize, bool lowercase)
        {
            if (localize && localizer)
                localizer.SetContentID(value);

            if (lowercase && setLowercase)
                value = value.ToLower();

            if (Is3D)
                textMesh3D.text = value;
            else
                textMesh.SetText(value);

            if (resizer) resizer.Refresh();
            if (backgroundResizer) backgroundResizer.Refresh();
        }

        /// <summary>
        /// The text keeps its current RGB, not the base color. The background scales from
        /// transparent toward bgStartColor, so a value of 0.5 halves every channel of bgStartColor,
        /// alpha included.
        /// </summary>
        public void SetAlpha(float value)
        {
            var startColor = GetColor();
            SetColor(new Color(startColor.r, startColor.g, startColor.b, value));

            if (background)
                background.color = Color.Lerp(Color.clear, bgStartColor, value);
        }

        public Color GetColor()
        {
            if (Is3D)
                return textMesh3D.color;

            return textMesh.color;
        }

        public void SetBaseColor(Color color)
        {
            currentColor = color;

            SetColor(color);
        }

        /// <summary>
        /// DOES NOT CHANGE BASE COLOR
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(Color color)
        {
            if (Is3D)
                textMesh3D.color = color;
            else
                textMesh.color = color;
        }

        /// <summary>
        /// Restores the color from initialization, not the base color set by SetBaseColor.
        /// </summary>
        public void ResetColor()
        {
            SetColor(startColor);
        }

        public void SetColorGradientPreset(TMP_ColorGradient colorGradientPreset)
        {
            if (Is3D)
                textMesh3D.colorGradientPreset = colorGradientPreset;
            else
                textMesh.colorGradientPreset = colorGradientPreset;
        }

        /// <summary>
        /// Not cumulative: with a start font size of 36, a scale of 1.5 gives 54, and a later scale
        /// of 1 returns to 36.
        /// </summary>
        public void SetFontScaleModifier(float scale)
        {
            var size = startScale * scale;
            if (Is3D)
                textMesh3D.fontSize = size;
            else
                textMesh.fontSize = size;
        }

        public void SetLocalOffset(Vector2 offset) => SetLocalOffset(new Vector3(offset.x, offset.y, 0f));

        /// <summary>
        /// Offsets are measured from the positions captured at initialization, so repeated calls
        /// replace each other rather than add up; the background moves by the same offset from its
        /// own start.
        /// </summary>
        public void SetLocalOffset(Vector3 offset)
        {
            var newVector = startLocalPosition + offset;

            if (Is3D)
                textMesh3D.rectTransform.localPosition = newVector;
            else
                textMesh.rectTransform.localPosition = newVector;

            if (background)
                background.rectTransform.localPosition = bgStartLocalPosition + offset;
        }

        public void ResetLocalOffset() => SetLocalOffset(Vector3.zero);

        public void SetDisplayPage(int page)
        {
            if (Is3D)
                textMesh3D.pageToDisplay = page;
            else
                textMesh.pageToDisplay = page;
        }

        public void RefreshTextMesh()
        {
            if (Is3D)
                textMesh3D.ForceMeshUpdate();
            else
                textMesh.ForceMeshUpdate();
        }

        public void FadeIn() => FadeIn(1f);

        public void FadeIn(float duration) => FadeIn(0f, duration);

        /// <summary>
        /// The fade always starts from the base color at alpha 0, whatever the current alpha, and
        /// ends at the base color. It enables the text component and sets isShowing but does not
        /// activate the GameObject, so a label deactivated by Hide stays inactive.
        /// </summary>
        public void FadeIn(float delay, float duration)
        {
            TryInitialize();

            // Adjust color target alpha to 0
            var alphaColor = new Color(currentColor.r, currentColor.g, currentColor.b, 0f);
            SetColor(alphaColor);

            // Ensure we can see it
            SetTextMeshEnabled(true);

            // Start fade
            delayTimer = delay;
            fadeTimer = 0f;
            fadeDuration = duration;
            // Read back after SetColor, so lastColor is the transparent start color.
            lastColor = GetColor();
            targetColor = currentColor;
            fadingIn = true;
            fadingOut = false;
            isShowing = true;
            Wake();

            if (background)
            {
                var bgAlphaColor = new Color(bgStartColor.r, bgStartColor.g, bgStartColor.b, 0f);
                background.color = bgAlphaColor;
                bgLastColor = background.color;
                bgTargetColor = bgStartColor;
            }
        }

        public void FadeOut() => FadeOut(1f);

        public void FadeOut(float duration) => FadeOut(0f, duration);

        /// <summary>
        /// Starts from the current color, so a fade-out begun during a fade-in continues from the
        /// partial alpha instead of jumping to full. Unlike FadeIn, it changes neither isShowing
        /// nor the text component.
        /// </summary>
        public void FadeOut(float delay, float duration)
        {
            TryInitialize();

            // Start fade
            delayTimer = delay;
            fadeTimer = 0f;
            fadeDuration = duration;
            lastColor = GetColor();
            targetColor = new Color(currentColor.r, currentColor.g, currentColor.b, 0f);
            fadingOut = true;
            fadingIn = false;
            Wake();

            if (background)
            {
                bgLastColor = background.color;
                bgTargetColor = new Color(bgStartColor.r, bgStartColor.g, bgStartColor.b, 0f);
            }
        }

        /// <summary>
        /// Freezes the label at its current color; fadeTimer is left as it is and reset by the next
        /// FadeIn or FadeOut.
        /// </summary>
        public void StopFade()
        {
            delayTimer = 0f;
            fadingIn = false;
            fadingOut = false;
        }

        private void SetTextMeshEnabled(bool enabled)
        {
            if (Is3D)
                textMesh3D.enabled = enabled;
            else
                textMesh.enabled = enabled;
        }

        /// <summary>
        /// Update the language of this TextElement
        /// </summary>
        /// <param name="language"></param>
        public void SetLanguage(Languages.LanguageTypes language)
        {
            // Only the localizer is refreshed; without one, the shown text is not re-rendered.
            activeLanguage = language;

            RefreshLocalization();
        }

        public void SetLocalizedID(string id) => SetLocalizedID(id, true);

        /// <summary>
        /// refreshText reaches only the localizer. On the fallback path the looked-up text is
        /// always written, and a failed lookup leaves the text unchanged.
        /// </summary>
        public void SetLocalizedID(string id, bool refreshText)
        {
            // Update id
            if (localizer)
            {
                localizer.SetContentID(id, refreshText);
            }
            else
            {
                if (LanguageManager.TryGetLocalizedContent(localizationType, id, out string str))
                    SetString(str);
            }
        }

        public void AppendLocalizedTag(string suffix) => AppendLocalizedTag(suffix, true);

        /// <summary>
        /// Does nothing when no localizer is assigned.
        /// </summary>
        public void AppendLocalizedTag(string suffix, bool refreshContent)
        {
            if (localizer)
                localizer.AppendContentTag(suffix, refreshContent);
        }

        public void RefreshLocalization()
        {
            if (localizer)
                localizer.RefreshContent();
        }
    }
}
