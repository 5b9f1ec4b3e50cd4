/*
 * Parses text into Unity vectors and colors and adds a case-aware Contains for strings. The vector
 * parsers share one scheme: strip leading '(' and trailing ')', split on commas while dropping
 * empty pieces, then read the leading pieces as numbers with the given format provider. Parse
 * methods throw on bad input, while TryParse methods return false and a zero vector. ToColor reads
 * the eight-digit RGBA hex text that ColorExtensions.ToRGBAString writes, and ToVector3 is a
 * separate parser that uses the current culture.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    public static class StringExtensions
    {
        /********************************************************************************/

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source makes the null-conditional call yield null, and null >= 0 is false, so
            // the result is false instead of an exception; a match at index 0 counts.
            return source?.IndexOf(toCheck, comp) >= 0;
        }

        /********************************************************************************/

        static readonly char[] VectorTrimStart = new char[] { '(' };
        /// <summary>
        /// TrimStart and TrimEnd remove every leading or trailing copy of these characters, so
        /// '((1,2))' loses both brackets on each side.
        /// </summary>
        static readonly char[] VectorTrimEnd = new char[] { ')' };
        static readonly char[] VectorSplit = new char[] { ',' };

        /********************************************************************************/

        public static Vector2 ParseVector2(this string value, IFormatProvider formatProvider)
        {
            // Example: '(1.5, -2)' becomes '1.5, -2', splits into '1.5' and ' -2', and parses to
            // (1.5, -2) because leading white space is allowed. Pieces past the second are
            // ignored; fewer than two throw IndexOutOfRangeException, and non-numbers throw
            // FormatException.
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);

            // no try/catch for easier debugging
            return new Vector2(float.Parse(values[0], formatProvider), float.Parse(values[1], formatProvider));
        }

        /********************************************************************************/

        public static bool TryParseVector2(this string value, IFormatProvider formatProvider, out Vector2 vector)
        {
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            // The length test runs first so the indexes below are always in range.
            if (values.Length >= 2 
                && float.TryParse(values[0], System.Globalization.NumberStyles.Float, formatProvider, out vector.x) 
                && float.TryParse(values[1], System.Globalization.NumberStyles.Float, formatProvider, out vector.y))
            {
                return true;
            }
            // The reset is needed because x may already hold a parsed value when only y fails, as
            // in '(1, z)'.
            vector = new Vector2();
            return false;
        }

        /********************************************************************************/

        public static Vector3 ParseVector3(this string value, IFormatProvider formatProvider)
        {
            // Same steps as ParseVector2 with three pieces; a two-piece string such as '(1,2)'
            // throws IndexOutOfRangeException.
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            return new Vector3(float.Parse(values[0], formatProvider), float.Parse(values[1], formatProvider), float.Parse(values[2], formatProvider));
        }

        /********************************************************************************/

        public static bool TryParseVector3(this string value, IFormatProvider formatProvider, out Vector3 vector)
        {
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            // Any piece beyond the third is ignored, so '(1,2,3,4)' succeeds as (1,2,3).
            if (values.Length >= 3
                && float.TryParse(values[0], System.Globalization.NumberStyles.Float, formatProvider, out vector.x)
                && float.TryParse(values[1], System.Globalization.NumberStyles.Float, formatProvider, out vector.y)
                && float.TryParse(values[2], System.Globalization.NumberStyles.Float, formatProvider, out vector.z))
            {
                return true;
            }
            vector = new Vector3();
            return false;
        }

        /********************************************************************************/

        public static Vector4 ParseVector4(this string value, IFormatProvider formatProvider)
        {
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            // Needs at least four pieces, or indexing throws.
            return new Vector4(float.Parse(values[0], formatProvider), float.Parse(values[1], formatProvider), float.Parse(values[2], formatProvider), float.Parse(values[3], formatProvider));
        }

        /********************************************************************************/

        public static bool TryParseVector4(string value, IFormatProvider formatProvider, out Vector4 vector)
        {
            // Not declared with this, so it is called as StringExtensions.TryParseVector4 rather
            // than on a string; otherwise it matches TryParseVector3 with four pieces.
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length >= 4
                && float.TryParse(values[0], System.Globalization.NumberStyles.Float, formatProvider, out vector.x)
                && float.TryParse(values[1], System.Globalization.NumberStyles.Float, formatProvider, out vector.y)
                && float.TryParse(values[2], System.Globalization.NumberStyles.Float, formatProvider, out vector.z)
                && float.TryParse(values[3], System.Globalization.NumberStyles.Float, formatProvider, out vector.w))
            {
                return true;
            }
            vector = new Vector4();
            return false;
        }

        /********************************************************************************/

        public static bool TryParseVector2Int(string value, IFormatProvider formatProvider, out Vector2Int vector)
        {
            // Also a plain static method, not an extension.
            value = value.TrimStart(VectorTrimStart).TrimEnd(VectorTrimEnd);
            string[] values = value.Split(VectorSplit, StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.Integer rejects decimal points, so '(1.5,2)' returns false.
            if (values.Length >= 2
                && int.TryParse(values[0], System.Globalization.NumberStyles.Integer, formatProvider, out int x)
                && int.TryParse(values[1], System.Globalization.NumberStyles.Integer, formatProvider, out int y))
            {
                // Values go through locals because Vector2Int exposes x and y as properties, which
                // cannot be passed as out arguments.
                vector = new Vector2Int(x, y);
                return true;
            }
            vector = new Vector2Int();
            return false;
        }

        /********************************************************************************/

        public static Color32 ToColor(this string source)
        {
            // Exactly eight hex digits in the order red, green, blue, alpha, with no leading '#':
            // 'FF8000FF' gives (255,128,0,255). A non-hex pair makes byte.Parse throw
            // FormatException.
            if (source.Length != 8)
            {
                throw new Exception("Color must be in 32-bit RGBA format (black = 000000FF).");
            }

            byte red = byte.Parse(source.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte green = byte.Parse(source.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte blue = byte.Parse(source.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            byte alpha = byte.Parse(source.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);

            return new Color32(red, green, blue, alpha);
        }

        /********************************************************************************/

        public static Vector3 ToVector3(this string source)
        {
            Vector3 result;

            // The first and last characters are dropped without checking what they are, then every
            // space is removed: '(1, 2, 3)' becomes '1,2,3'. A string shorter than two characters
            // makes Substring throw.
            string[] v3 = source.Substring(1, source.Length - 2).Replace(" ", "").Split(",".ToCharArray());

            // float.Parse without a provider follows the current culture, unlike the
            // provider-taking parsers above.
            result.x = float.Parse(v3[0]);
            result.y = float.Parse(v3[1]);
            result.z = float.Parse(v3[2]);

            return result;
        }

        /********************************************************************************/
    }
}
