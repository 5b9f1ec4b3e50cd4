using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.RuntimeConsole
{
    /// <summary>
    /// The console's view: an input field, the scrolling output text and its scrollbar. The
    /// controller owns the logic and only tells the window what to show.
    /// </summary>
    public class ConsoleWindow : MonoBehaviour
    {
        public TMP_InputField inputField;
        public Scrollbar scrollbar;
        public TMP_Text output;

        /// <summary>
        /// Oldest lines are dropped once the output holds this many.
        /// </summary>
        [SerializeField]
        private int maxOutputLines = 200;

        private readonly List<string> outputLines = new List<string>();

        /// <summary>
        /// Appends a line to the output; an empty result still takes a line so the transcript
        /// keeps its shape.
        /// </summary>
        public void AddNewOutputLine(string line)
        {
            outputLines.Add(line ?? string.Empty);

            if (outputLines.Count > maxOutputLines)
            {
                outputLines.RemoveRange(0, outputLines.Count - maxOutputLines);
            }

            RefreshOutput();
        }

        public void ClearInput()
        {
            SetInputText(string.Empty);
        }

        public void SetInputText(string text)
        {
            if (inputField)
            {
                inputField.text = text;
            }
        }

        public void ClearOutput()
        {
            outputLines.Clear();
            RefreshOutput();
        }

        private void RefreshOutput()
        {
            if (output)
            {
                output.text = string.Join("\n", outputLines);
            }
        }
    }
}
