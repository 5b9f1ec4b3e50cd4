// Stand-in for UnityEngine.ColorUtility (Unity engine): HTML colour strings to and from colours.
using System.Globalization;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        /// <summary>"RRGGBBAA" in upper-case hex, without a leading '#'.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA"; alpha defaults to opaque.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#')
                return false;

            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new System.Text.StringBuilder(8);
                foreach (char ch in hex) expanded.Append(ch).Append(ch);
                hex = expanded.ToString();
            }
            if (hex.Length == 6)
                hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return false;

            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
