using System;
using Elnevel.Input;
using TMPro;

namespace Elnevel.UI
{
    /// <summary>
    /// How a tag in a text line is filled: another localized text, the key bound to an input
    /// action, or one of the arguments passed in.
    /// </summary>
    public enum TextTagType
    {
        Default,
        Input,
        Argument
    }

    /// <summary>
    /// A placeholder inside a localized line; every occurrence of id is replaced with the tag's
    /// content.
    /// </summary>
    [Serializable]
    public class TextTag
    {
        public string id;
        public TextTagType tagType;
        /// <summary>
        /// Localization id read for Default tags.
        /// </summary>
        public string lookupId;
        /// <summary>
        /// Action whose key name fills Input tags.
        /// </summary>
        public InputActions inputAction;
        /// <summary>
        /// Index into the arguments for Argument tags.
        /// </summary>
        public int argumentIndex;
        /// <summary>
        /// Overrides the shared tag gradient when set.
        /// </summary>
        public TMP_ColorGradient gradient;
    }

    /// <summary>
    /// One localized line of a text entry with its tags.
    /// </summary>
    [Serializable]
    public class TextLine
    {
        public string id;
        public TextTag[] tags = new TextTag[0];
        public float fontScale = 1f;
    }
}
