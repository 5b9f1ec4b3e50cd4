using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// Data that stores a sequence of localized text lines.
    /// </summary>
    [CreateAssetMenu(fileName = "TextDataAsset", menuName = "UI/Text Data")]
    public class TextEntryAsset : ScriptableObject
    {
        /// <summary>
        /// Index order is the order the lines are shown and built.
        /// </summary>
        [SerializeField] private TextLine[] lines;

        /// <summary>
        /// The number of text lines stored in this asset.
        /// </summary>
        public int LineCount => lines.Length;

        /// <summary>
        /// Retrieves the <see cref="TextLine"/> at a specific index.
        /// </summary>
        /// <param name="index">The line index to fetch.</param>
        /// <returns>The corresponding <see cref="TextLine"/>.</returns>
        public TextLine GetLine(int index) => lines[index];
    }
}
