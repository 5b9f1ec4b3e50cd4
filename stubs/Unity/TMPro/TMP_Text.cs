// Stand-in for TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_TextInfo and TMP_ColorGradient (TextMesh Pro package): text kept and measured, nothing drawn.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    /// <summary>
    /// Text with its font size and colour. Layout is estimated, not shaped: rich-text tags are
    /// stripped, a character is half the font size wide, a line 1.2 font sizes high; lines break at
    /// '\n' and, when the rect has a width, where the next word would pass
    /// it. Pages break at &lt;page&gt; tags and, in Page overflow mode, when the rect's height is full.
    /// </summary>
    public abstract partial class TMP_Text : MaskableGraphic
    {
        const float CharWidth = 0.5f, LineHeight = 1.2f;
        static readonly Regex Tag = new Regex("<[^<>]*>");
        static readonly Regex PageTag = new Regex("<page>", RegexOptions.IgnoreCase);

        protected string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TextOverflowModes overflowMode { get; set; }
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public int pageToDisplay { get; set; } = 1;

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>Layout is measured when textInfo is read, so there is no mesh to rebuild.</summary>
        public void ForceMeshUpdate() { }

        public TMP_TextInfo textInfo
        {
            get
            {
                Layout(Width, out int characters, out List<int> pageStarts);
                return new TMP_TextInfo { pageCount = characters == 0 ? 0 : pageStarts.Count };
            }
        }

        /// <summary>The size the text needs when it may wrap at width (height is not a limit).</summary>
        public Vector2 GetPreferredValues(float width, float height)
        {
            List<string> lines = Layout(width, out _, out _);
            float widest = 0f;
            foreach (string line in lines) widest = Mathf.Max(widest, line.Length * CharWidth * fontSize);
            return new Vector2(widest, lines.Count * LineHeight * fontSize);
        }

        float Width => rectTransform != null ? rectTransform.rect.width : 0f;

        List<string> Layout(float width, out int characters, out List<int> pageStarts)
        {
            var lines = new List<string>();
            pageStarts = new List<int> { 0 };
            characters = 0;
            int maxChars = width > 0f ? Mathf.Max(1, Mathf.FloorToInt(width / (CharWidth * fontSize))) : int.MaxValue;
            int linesPerPage = overflowMode == TextOverflowModes.Page && rectTransform != null && rectTransform.rect.height > 0f
                ? Mathf.Max(1, Mathf.FloorToInt(rectTransform.rect.height / (LineHeight * fontSize))) : int.MaxValue;
            string[] pages = PageTag.Split(m_text);
            for (int p = 0; p < pages.Length; p++)
            {
                if (p > 0) pageStarts.Add(lines.Count);
                int pageFirstLine = lines.Count;
                foreach (string raw in Tag.Replace(pages[p], "").Split('\n'))
                {
                    characters += raw.Length;
                    foreach (string line in Wrap(raw, maxChars))
                    {
                        if (lines.Count - pageFirstLine >= linesPerPage) { pageStarts.Add(lines.Count); pageFirstLine = lines.Count; }
                        lines.Add(line);
                    }
                }
            }
            characters += CountNewlines(Tag.Replace(PageTag.Replace(m_text, ""), ""));
            return lines;
        }

        static int CountNewlines(string s) { int n = 0; foreach (char c in s) if (c == '\n') n++; return n; }

        static IEnumerable<string> Wrap(string line, int maxChars)
        {
            if (line.Length <= maxChars) { yield return line; yield break; }
            var current = new StringBuilder();
            foreach (string word in line.Split(' '))
            {
                string w = word;
                if (current.Length > 0 && current.Length + 1 + w.Length > maxChars) { yield return current.ToString(); current.Clear(); }
                while (w.Length > maxChars) { yield return w.Substring(0, maxChars); w = w.Substring(maxChars); }
                if (current.Length > 0) current.Append(' ');
                current.Append(w);
            }
            yield return current.ToString();
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TextMeshPro : TMP_Text
    {
    }

    /// <summary>Counts from the layout of a text.</summary>
    public partial class TMP_TextInfo
    {
        public int pageCount;
    }

    /// <summary>A named four-corner colour gradient that rich text refers to by name.</summary>
    public partial class TMP_ColorGradient : ScriptableObject
    {
    }
}
