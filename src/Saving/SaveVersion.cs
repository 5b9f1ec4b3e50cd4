/*
 * Holds a three-part version number and orders versions lexicographically: major first, then
 * minor, then patch, so a higher major outweighs any minor or patch. The struct is marked
 * serializable so serializers can write its public fields, and ToString renders it as dotted text
 * such as 1.4.2.
 */
using System;

namespace Elnevel.Saving
{
    [Serializable]
    public struct SaveVersion
    {
        public int major;
        public int minor;
        public int patch;

        private const string formatText = "{0}.{1}.{2}";

        public SaveVersion(int major, int minor, int patch)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares all three fields exactly; == and != resolve to this overload because their
        /// operands are typed SaveVersion.
        /// </summary>
        public bool Equals(SaveVersion version)
        {
            return major == version.major && minor == version.minor && patch == version.patch;
        }

        public static bool operator ==(SaveVersion v1, SaveVersion v2)
        {
            return v1.Equals(v2);
        }

        public static bool operator !=(SaveVersion v1, SaveVersion v2)
        {
            return !v1.Equals(v2);
        }

        /// <summary>
        /// Patch is consulted only when major and minor both tie, so 1.2.9 &lt; 1.3.0 is true even
        /// though 9 &gt; 0.
        /// </summary>
        public static bool operator <(SaveVersion v1, SaveVersion v2)
        {
            if (v1.major < v2.major)
                return true;
            if (v1.major == v2.major)
            {
                if (v1.minor < v2.minor)
                    return true;

                if (v1.minor == v2.minor)
                    return v1.patch < v2.patch;
            }
            return false;
        }

        /// <summary>
        /// Same lexicographic walk as &lt;, differing only in the final patch test, so 1.2.3 &lt;=
        /// 1.2.3 is true.
        /// </summary>
        public static bool operator <=(SaveVersion v1, SaveVersion v2)
        {
            if (v1.major < v2.major)
                return true;
            if (v1.major == v2.major)
            {
                if (v1.minor < v2.minor)
                    return true;

                if (v1.minor == v2.minor)
                    return v1.patch <= v2.patch;
            }
            return false;
        }

        /// <summary>
        /// Mirror of &lt;: 2.0.0 &gt; 1.9.9 returns true at the first major check without looking
        /// at minor or patch.
        /// </summary>
        public static bool operator >(SaveVersion v1, SaveVersion v2)
        {
            if (v1.major > v2.major)
                return true;
            if (v1.major == v2.major)
            {
                if (v1.minor > v2.minor)
                    return true;

                if (v1.minor == v2.minor)
                    return v1.patch > v2.patch;
            }
            return false;
        }

        public static bool operator >=(SaveVersion v1, SaveVersion v2)
        {
            if (v1.major > v2.major)
                return true;
            if (v1.major == v2.major)
            {
                if (v1.minor > v2.minor)
                    return true;

                if (v1.minor == v2.minor)
                    return v1.patch >= v2.patch;
            }
            return false;
        }

        public override string ToString()
        {
            return string.Format(formatText, major, minor, patch);
        }
    }
}
