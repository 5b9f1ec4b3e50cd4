using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Helpers for colour brightness and hex text.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Returns the lightness of a Color.
        /// </summary>
        public static float ToBrightness(this Color color)
        {
            // Takes the unweighted mean of the channels, ignoring alpha. For example (1, 0.5, 0)
            // gives 0.5.
            return (color.r + color.g + color.b) / 3f;
        }

        /// <summary>
        /// Converts a Color32 to an 32-bit RGBA string. The first two characters represent the level of red. The next two characters represent the level of green. The next two characters represent the level of blue. The last two characters represent the level of alpha (opacity).
        /// </summary>
        public static string ToRGBAString(this Color32 color)
        {
            // Each channel becomes two uppercase hex digits, so opaque red gives "FF0000FF".
            // ToColor reads this format back.
            return string.Format("{0:X02}{1:X02}{2:X02}{3:X02}", color.r, color.g, color.b, color.a);
        }
    }
}
