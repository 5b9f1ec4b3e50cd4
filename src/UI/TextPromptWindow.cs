/*
 * Shows a TextPrompt on a fixed set of text line widgets. SetActivePrompt opens the window if
 * needed, hides every line, builds each prompt line's markup with the tag parser and the two
 * gradients, then shows it with the prompt's duration and fade settings. The window tracks one
 * active prompt: ClearPrompt acts only on that prompt, hiding or fading its lines, and
 * ClearPrompts clears it instantly. Action prompts can also play a notification sound.
 */
using Elnevel.Sound;
using TMPro;
using UnityEngine;

namespace Elnevel.UI
{
    public class TextPromptWindow : UIWindow
    {
        [SerializeField] private TextBehaviour[] textLines;
        [SerializeField] private TMP_ColorGradient textGradient;
        [SerializeField] private TMP_ColorGradient tagGradient;
        [SerializeField] private SoundAsset notificationSound;
        [SerializeField] private SoundSource soundSource;

        /// <summary>
        /// The prompt shown most recently. ClearPrompt compares against it, so clearing any other
        /// prompt does nothing.
        /// </summary>
        private TextPrompt activePrompt;

        private TextTagParser parser;

        private const string gradientTagFormat = "<gradient=\"{0}\">{1}</gradient>";
        private const string inputTagFormat = "[{0}]";

        private Vector3 rectTrStartPosition;
        private Vector3 rectTrOffset;

        public int TextLineCount => textLines.Length;

        private Languages.LanguageManager langManager => GameManager.LanguageManager;

        protected override void Awake()
        {
            base.Awake();

            parser = new TextTagParser();
            rectTrStartPosition = rectTransform.localPosition;
            rectTrOffset = rectTrStartPosition;
        }

        /// <summary>
        /// The index must be below TextLineCount.
        /// </summary>
        public TextBehaviour GetLine(int index)
        {
            return textLines[index];
        }

        public void SetActivePrompt(TextPrompt textPrompt)
        {
            if (!isOpen)
            {
                OpenWindow();
            }

            ShowLines(false);

            // Prompt line i goes to widget i, so a prompt may have at most TextLineCount lines.
            if (textPrompt.LineCount > 0)
            {
                for (int i = 0; i < textPrompt.LineCount; i++)
                {
                    TextBehaviour textLine = GetLine(i);

                    TextLine data = textPrompt.GetLine(i);

                    string content = parser.BuildTextLine(textPrompt.PromptType, data, textGradient, tagGradient);

                    textLine.SetFontScaleModifier(data.fontScale);
                    textLine.SetLocalOffset(textPrompt.PromptOffset);
                    textLine.Show(content, textPrompt.Duration, textPrompt.FadeIn, textPrompt.FadeOut);
                }
            }

            // The notification sound plays only when the prompt's PlayCount is zero or less.
            if (textPrompt.PlayCount <= 0)
            {
                PlayNotificationSound(textPrompt.PromptType);
            }

            activePrompt = textPrompt;
        }

        public void ClearPrompts()
        {
            if (activePrompt)
            {
                ClearPrompt(activePrompt, true);
            }
        }

        public void ClearPrompt(TextPrompt textPrompt, bool instant)
        {
            if (activePrompt == textPrompt)
            {
                for (int i = 0; i < textPrompt.LineCount; i++)
                {
                    TextBehaviour textLine = GetLine(i);

                    if (textLine.IsShowing)
                    {
                        // A line fades out only when the clear is not instant and the prompt uses
                        // fade-out; otherwise it disappears at once.
                        if (instant || !textPrompt.FadeOut)
                        {
                            textLine.Hide();
                        }
                        else
                        {
                            textLine.FadeOut();
                        }
                    }
                }

                activePrompt = null;
            }
        }

        public void ShowLines(bool shown)
        {
            if (TextLineCount > 0)
            {
                for (int i = 0; i < TextLineCount; i++)
                {
                    if (shown)
                    {
                        textLines[i].Show();
                    }
                    else
                    {
                        textLines[i].Hide();
                    }
                }
            }
        }

        public void FadeOutLines()
        {
            if (TextLineCount > 0)
            {
                for (int i = 0; i < TextLineCount; i++)
                {
                    if (textLines[i].IsShowing)
                    {
                        textLines[i].FadeOut();
                    }
                }
            }
        }

        /// <summary>
        /// Handles playing sounds to alert the player about prompts
        /// </summary>
        public void PlayNotificationSound(UITextTypes textType)
        {
            // Only Action prompts have a sound, and only when a sound source is assigned; every
            // other type is silent.
            switch (textType)
            {
                case UITextTypes.Action:
                    if (soundSource)
                    {
                        soundSource.Play(notificationSound);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
