/*
 * Static, stateless text utilities: turning escaped newline sequences into real ones, inserting a
 * separator before capitals and digits, lenient bool parsing, time formatting and a percentage
 * label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Elnevel.Utility
{
    public static class StringHelper
    {
        public static string NewLineReplace(string text)
        {
            bool keepReplacing = true;
            while (keepReplacing)
            {
                // Each pass searches from the start and replaces the two characters backslash and
                // n with a single newline character, until none are left.
                int replaceChar = text.IndexOf("\\n");
                if (replaceChar > -1)
                {
                    text = text.Remove(replaceChar, 2);
                    text = text.Insert(replaceChar, "\n");
                }
                else
                {
                    keepReplacing = false;
                }
            }
            return text;
        }

        /// <summary>
        /// Returns an empty string for null or blank input. With a space as value, "PlayerHealth"
        /// becomes "Player Health", "Level2" becomes "Level 2", and "HTMLParser" with
        /// preserveAcronyms becomes "HTML Parser".
        /// </summary>
        public static string AppendBeforeUppercaseOrNumber(string text, char value, bool preserveAcronyms)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            // Twice the length covers the worst case, a separator before every character after the
            // first.
            StringBuilder newText = new StringBuilder(text.Length * 2);
            newText.Append(text[0]);
            for (int i = 1; i < text.Length; i++)
            {
                // The first two conditions together are true unless the previous character is
                // value or, with preserveAcronyms, both it and this one are capitals. With
                // preserveAcronyms, the last capital of a run is split off when a lower case
                // character follows it.
                if (char.IsUpper(text[i]) || char.IsNumber(text[i]))
                    if ((text[i - 1] != value && !char.IsUpper(text[i - 1])) ||
                        (text[i - 1] != value && !(preserveAcronyms && char.IsUpper(text[i - 1]) && char.IsUpper(text[i]))) ||
                        (preserveAcronyms && char.IsUpper(text[i - 1])
                         && i < text.Length - 1 && !char.IsUpper(text[i + 1])))
                        newText.Append(value);
                newText.Append(text[i]);
            }
            return newText.ToString();
        }

        /// <summary>
        /// Tries bool.TryParse, then int, then float, and stops at the first that succeeds; numbers
        /// above zero mean true. "True" gives true, "0" and "-3" give false, "0.5" passes only as a
        /// float and gives true, and "abc" returns false with result false.
        /// </summary>
        public static bool TryParseBool(string arg, out bool result)
        {
            bool res = false;
            result = false;

            // Try parsing the bool like a bool
            res = bool.TryParse(arg, out result);

            if (res == false)
            {
                // If not, try parsing it like an int
                int parseInt = 0;

                if (int.TryParse(arg, out parseInt))
                {
                    if (parseInt > 0)
                        result = true;
                    else
                        result = false;
                    res = true;
                }
            }

            if (res == false)
            {
                // If not, try parsing it like a float
                float parseFloat = 0;

                if (float.TryParse(arg, out parseFloat))
                {
                    if (parseFloat > 0)
                        result = true;
                    else
                        result = false;
                    res = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Takes milliseconds: 125432.7 truncates to 125432, which gives 2 minutes, 5 seconds and
        /// 432 ms, shown as 02:05:432.
        /// </summary>
        public static string FormatTimeMilliseconds(float time)
        {
            int intRoundedTime = (int)time;
            int minutes = intRoundedTime / 60 / 1000;
            int seconds = (intRoundedTime / 1000) - (60 * minutes);
            int milliseconds = (int)time - minutes * 60000 - 1000 * seconds;

            return string.Format("{0:00}:{1:00}:{2:000}", minutes, seconds, milliseconds);
        }

        /// <summary>
        /// Takes seconds: 75.25 gives 1 minute, 15 seconds and about 250 ms. The millisecond field
        /// is not zero-padded, so 5 ms shows as 5.
        /// </summary>
        public static string FormatTimeSeconds(float time)
        {
            int intRoundedTime = (int)time;
            int minutes = intRoundedTime / 60;
            int seconds = intRoundedTime - (60 * minutes);
            int milliseconds = (int)(1000 * (time - minutes * 60 - seconds));

            return string.Format("{0:00}:{1:00}:{2:0}", minutes, seconds, milliseconds);
        }

        /// <summary>
        /// The value is shown as passed, not multiplied by 100, so 12.5 becomes (12.5%).
        /// </summary>
        public static string FormatPercentage(float value)
        {
            return string.Format("({0}%)", value);
        }
    }
}
