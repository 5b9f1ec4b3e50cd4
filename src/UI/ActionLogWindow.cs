/*
 * Shows short, timed log lines stacked in this window and reuses a fixed pool of text objects.
 * Each line is built by the tag parser, or looked up as localized content, and written into a slot
 * that TryGetNextLine picks. The line is shown for the given time and counted as active. Update
 * counts each slot's timer down and lowers the active count when a timer runs out, which frees the
 * slot for reuse. Slots are created on demand up to lineCountMax, so Awake must run before any
 * message is added.
 */
using Elnevel.Languages;
using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// Pairs a message text with a time value.
    /// </summary>
    public class ActionLogPrompt
    {
        public string text;
        public float time;
    }

    public class ActionLogWindow : UIWindow
    {
        /// <summary>
        /// One pool slot: the time the slot has left and the text object that draws it. A timer at
        /// or below zero marks the slot as free.
        /// </summary>
        public struct LineData
        {
            public float timer;
            public TextBehaviour text;
        }

        [SerializeField]
        private float lineSpacing = 18f;
        [SerializeField]
        private int lineCountMax = 5;
        [SerializeField]
        private TextBehaviour textLinePrefab;
        [SerializeField]
        private TextBehaviour textField;
        [SerializeField]
        private float messageDuration = 5.5f;

        [SerializeField]
        private TMPro.TMP_ColorGradient textGradient;
        [SerializeField]
        private TMPro.TMP_ColorGradient tagGradient;

        private TextTagParser parser;
        /// <summary>
        /// Slot pool sized to lineCountMax. Entries at createdLineCount and above still hold
        /// defaults with a null text.
        /// </summary>
        private LineData[] lineData;
        /// <summary>
        /// Count of slots whose timer is still running.
        /// </summary>
        private int activeLineCount;
        /// <summary>
        /// Count of slots that have a text object. Slots are filled in order, so indices 0 to
        /// createdLineCount - 1 are the valid ones.
        /// </summary>
        private int createdLineCount;

        private LanguageManager LanguageManager { get { return GameManager.LanguageManager; } }
        private SettingsManager SettingsManager { get { return GameManager.SettingsManager; } }

        protected override void Awake()
        {
            base.Awake();

            parser = new TextTagParser();
            // The array is sized once here, so changing lineCountMax later does not resize this
            // instance's pool.
            lineData = new LineData[lineCountMax];
            activeLineCount = 0;
            createdLineCount = 0;
        }

        void Update()
        {
            // Skips the whole loop while nothing is showing.
            if(activeLineCount > 0)
            {
                float deltaTime = Time.deltaTime;

                for (int i = 0; i < createdLineCount; i++)
                {
                    // Only running timers are lowered, so a slot reduces activeLineCount just
                    // once, on the frame its timer crosses zero.
                    if(lineData[i].timer > 0f)
                    {
                        lineData[i].timer -= deltaTime;

                        if(lineData[i].timer <= 0f)
                        {
                            activeLineCount -= 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Game messages always pass. Every other option needs the ActionLog setting to be above
        /// zero.
        /// </summary>
        public bool AllowMessage(ActionLogOptions option)
        {
            switch (option)
            {
                case ActionLogOptions.Game:
                    return true;
                default:
                    return SettingsManager.ActionLog > 0;
            }
        }

        public void AddLogMessage(TextEntryAsset textAsset, params string[] tags)
        {
            AddLogMessage(textAsset, this.messageDuration, tags);
        }

        /// <summary>
        /// Adds one log line for each line of the text asset, and each takes its own slot, so a
        /// three-line entry uses three slots.
        /// </summary>
        public void AddLogMessage(TextEntryAsset textAsset, float messageTime, params string[] tags)
        {
            if (textAsset.LineCount > 0)
            {
                for (int i = 0; i < textAsset.LineCount; i++)
                {
                    TextLine textLine = textAsset.GetLine(i);
                    string newLine = parser.BuildTextLine(UITextTypes.ActionLog, textLine, tags, textGradient, tagGradient);
                    
                    int index = TryGetNextLine(out TextBehaviour textBehaviour);
                    // The slot stays busy for the display time plus the fade. For example, 5.5
                    // with a fade time of 0.5 gives 6 seconds, so the slot is not picked again
                    // while it is still fading out.
                    lineData[index].timer = messageTime + textBehaviour.FadeTime;
                    textBehaviour.gameObject.SetActive(true);
                    textBehaviour.SetString(newLine);
                    textBehaviour.Show(messageTime, false, true);
                    activeLineCount += 1;
                }
            }
        }

        /// <summary>
        /// Shows a single localized line. It looks up the id of the asset's chosen line in the
        /// given language data and skips tag parsing.
        /// </summary>
        public void AddMessage(TextEntryAsset message, LanguageDataTypes languageData, int line, float messageTime)
        {
            GameManager.LanguageManager.TryGetLocalizedContent(languageData, message.GetLine(line).id, out string content);
            int index = TryGetNextLine(out TextBehaviour textBehaviour);

            lineData[index].timer = messageTime + textBehaviour.FadeTime;
            textBehaviour.gameObject.SetActive(true);
            textBehaviour.SetString(content);
            textBehaviour.Show(messageTime, false, true);
            activeLineCount += 1;
        }

        /// <summary>
        /// Picks a slot. While every created slot is busy and the pool is not full, it makes a new
        /// one. Otherwise it takes the first slot whose timer has run out. When the pool is full
        /// and all slots are busy, slot 0 is overwritten; with a maximum of 5, a sixth message
        /// during five busy lines lands in slot 0.
        /// </summary>
        private int TryGetNextLine(out TextBehaviour textBehaviour)
        {
            int index = 0;
            bool found = false;

            if (activeLineCount >= createdLineCount && createdLineCount < lineCountMax)
            {
                CreateLine(createdLineCount);
                index = activeLineCount;
                found = true;
            }
            else
            {
                for (int i = 0; i < createdLineCount && !found; i++)
                {
                    if (lineData[i].timer <= 0f)
                    {
                        index = i;
                        found = true;
                    }
                }

                // The pool is full and no slot is free, so the first slot ever created is taken
                // over.
                if (!found)
                {
                    index = 0;
                    found = true;
                }
            }

            textBehaviour = found ? lineData[index].text : null;
            return index;
        }

        /// <summary>
        /// Instantiates a text line under this window, sets its position from the current created
        /// count and stores it in the given slot.
        /// </summary>
        private LineData CreateLine(int index)
        {
            TextBehaviour newText = Instantiate(textLinePrefab, rectTransform);
            LineData newData = new LineData()
            {
                text = newText,
            };

            // The position uses createdLineCount before it is incremented, so the first line sits
            // at y 0 and the second at lineSpacing.
            newText.GetComponent<CanvasRenderer>().GetComponent<RectTransform>().localPosition = new Vector3(0f, lineSpacing * this.createdLineCount);
            lineData[index] = newData;
            createdLineCount += 1;

            return newData;
        }

    }
}
