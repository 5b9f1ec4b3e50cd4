/*
 * Builds display strings from TextLine entries by looking up their localized text and replacing
 * each tag's placeholder ID with the tag's content. That content comes from a localized lookup,
 * the current keybind name of an input action, or an entry in a caller-supplied argument array. It
 * can be wrapped in a TextMeshPro gradient rich-text tag. BuildContents joins every line of a
 * TextEntryAsset this way, one per line.
 */
namespace Elnevel.UI
{
    using Elnevel.Input;
    using Elnevel.Languages;
    using System.Text;
    using TMPro;
    using UnityEngine;

    public class TextTagParser
    {
        /// <summary>
        /// TextMeshPro rich-text gradient tag, where {0} is a gradient preset name and {1} the
        /// wrapped text.
        /// </summary>
        private const string gradientTagFormat = "<gradient=\"{0}\">{1}</gradient>";
        private const string inputTagFormat = "[{0}]";

        /// <summary>
        /// Lines are always built as tutorial text with no gradients or arguments, and AppendLine
        /// ends every line, the last included, with a newline.
        /// </summary>
        public string BuildContents(TextEntryAsset textData)
        {
            var contentBuilder = new StringBuilder();
            contentBuilder.Clear();
            for (int i = 0; i < textData.LineCount; i++)
            {
                var line = textData.GetLine(i);
                var str = BuildTextLine(UITextTypes.Tutorial, line, null, null);
                contentBuilder.AppendLine(str);
            }

            return contentBuilder.ToString();
        }

        public string BuildTextLine(UITextTypes textType, TextLine line, TMP_ColorGradient textGradient, TMP_ColorGradient tagGradient) => BuildTextLine(textType, line, null, textGradient, tagGradient);

        public string BuildTextLine(UITextTypes textType, TextLine line, string[] tagArgs, TMP_ColorGradient textGradient, TMP_ColorGradient tagGradient)
        {
            var langManager = GameManager.LanguageManager;
            if (langManager == null)
                return string.Empty;

            string str = string.Empty;
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Clear();

            // If the lookup fails, str is returned without gradient or tag replacement. The
            // whole-line gradient is added before tags are replaced, so the placeholders inside it
            // are still found.
            if (langManager.TryGetLocalizedContent(GetPromptDataType(textType), line.id, out str))
            {
                // Build gradient over entire string
                if (textGradient != null)
                    str = string.Format(gradientTagFormat, textGradient.name, str);

                strBuilder.Append(str);

                if (line.tags.Length > 0)
                {
                    for (int i = 0; i < line.tags.Length; i++)
                    {
                        var tag = line.tags[i];
                        // StringBuilder.Replace swaps every occurrence of the tag ID. A tag whose
                        // content is not found leaves its placeholder in the text.
                        if (TryGetTagContent(textType, tag, tagArgs, tagGradient, out string tagStr))
                            strBuilder.Replace(tag.id, tagStr);
                    }
                }

                str = strBuilder.ToString();
            }

            return str;
        }

        private bool TryGetTagContent(UITextTypes textType, TextTag tag, string[] tagArgs, TMP_ColorGradient tagGradient, out string content)
        {
            var langManager = GameManager.LanguageManager;
            if (langManager == null)
            {
                content = string.Empty;
                return false;
            }

            content = string.Empty;
            bool result = false;

            switch (tag.tagType)
            {
                case TextTagType.Default:
                    result = langManager.TryGetLocalizedContent(GetPromptDataType(textType), tag.lookupId, out content);
                    break;

                case TextTagType.Input:
                    var keybind = InputManager.GetKeybind(tag.inputAction);
                    var keyName = InputStrings.GetKeybindName(keybind);
                    content = keyName;
                    result = true;
                    break;

                // Without an argument array the tag fails and is left unreplaced; argumentIndex
                // must be within tagArgs.
                case TextTagType.Argument:
                    if (tagArgs == null)
                        break;
                    content = tagArgs[tag.argumentIndex];
                    result = true;
                    break;

                default:
                    break;
            }

            // A tag's own gradient takes priority over the caller's. The brackets from
            // GetTagFormat are added only here, so an input tag with no gradient shows the bare
            // key name.
            if (tag.gradient != null || tagGradient != null)
            {
                var gradient = tag.gradient ? tag.gradient.name : tagGradient.name;
                content = string.Format(gradientTagFormat, gradient, GetTagFormat(tag.tagType, content));
            }

            return result;
        }

        private string GetTagFormat(TextTagType tagType, string content)
        {
            switch (tagType)
            {
                case TextTagType.Default:
                    return content;

                case TextTagType.Input:
                    return string.Format(inputTagFormat, content);

                case TextTagType.Argument:
                    return content;

                default:
                    return content;
            }
        }

        /// <summary>
        /// Only credit text reads from the credits data; every other type, unknown ones included,
        /// reads prompts.
        /// </summary>
        private LanguageDataTypes GetPromptDataType(UITextTypes textType)
        {
            switch (textType)
            {
                case UITextTypes.Tutorial:
                    return LanguageDataTypes.Prompts;

                case UITextTypes.Credit:
                    return LanguageDataTypes.Credits;

                case UITextTypes.ActionLog:
                    return LanguageDataTypes.Prompts;

                default:
                    return LanguageDataTypes.Prompts;
            }
        }
    }
}
