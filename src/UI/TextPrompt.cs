/*
 * Holds the text lines and display settings for one prompt and hands itself to the
 * TextPromptWindow for its prompt type. Play respects the tutorial setting and a play limit, then
 * passes the prompt to the window, which can read the lines, duration, fade flags and offset
 * through the read-only properties. Stop and Clear look up the same window and ask it to remove
 * this prompt; they differ only in the flag they pass.
 */
using Elnevel.Input;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.UI
{
    /// <summary>
    /// Shows its text lines in the <see cref="TextPromptWindow"/> of its prompt type,
    /// obtained through <see cref="UIManager"/>.
    /// </summary>
    public class TextPrompt : MonoBehaviour
    {
        [SerializeField] private TextEntryAsset config;
        [SerializeField] private UITextTypes promptType;
        /// <summary>
        /// A value of -1 allows unlimited plays.
        /// </summary>
        [SerializeField] private int playCountMax = 1;
        [FormerlySerializedAs("showTime")]
        [SerializeField] private float duration = 10f;
        [SerializeField] private Vector2 promptOffset;
        [SerializeField] private bool fadeIn;
        [SerializeField] private bool fadeOut;

        private bool hasImage;
        private int playCount;

        private TextBehaviour textBehaviour;
        private InputActions inputListener;
        private TextPromptWindow window;


        private Languages.LanguageManager langManager => GameManager.LanguageManager;

        private UIManager uiManager => GameManager.UIManager;
        public int LineCount => config.LineCount;

        public int PlayCount => playCount;

        public float Duration => duration;

        public bool FadeIn => fadeIn;

        public bool FadeOut => fadeOut;

        public Vector2 PromptOffset => promptOffset;

        public UITextTypes PromptType => promptType;

        public TextLine GetLine(int index) => config.GetLine(index);

        public void Play()
        {
            // Tutorial prompts are skipped entirely while tutorials are off in settings, and these
            // skipped calls do not count toward playCountMax.
            if (promptType == UITextTypes.Tutorial && GameManager.SettingsManager.Tutorials == false)
                return;

            // With playCountMax 1, the first Play shows the prompt and sets playCount to 1, and
            // every later call returns here.
            if (playCountMax != -1 && playCount >= playCountMax)
                return;

            window = uiManager.GetWindow<TextPromptWindow>(promptType);
            window.SetActivePrompt(this);
            playCount++;
        }



        public void Stop()
        {
            window = uiManager.GetWindow<TextPromptWindow>(promptType);
            if (window)
                window.ClearPrompt(this, false);
        }

        public void Clear()
        {
            window = uiManager.GetWindow<TextPromptWindow>(promptType);
            if (window)
                window.ClearPrompt(this, true);
        }
    }
}
