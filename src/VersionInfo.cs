using System;
namespace Elnevel
{
    [Serializable]
    public class VersionInfo
    {
        public VersionInfo.VersionType type;
        /// <summary>
        /// The two spaces before "v" are part of the short label, e.g. version "0.0.0" gives "Early
        /// Access  v0.0.0".
        /// </summary>
        const string versionFormat = "Early Access  v{0}";
        const string longVersionFormat = "{0} {1} v{2}";

        /// <summary>
        /// The version of the game in the format Early Access v{0}, where {0} is the version
        /// If you want the full version text with type and name, use <see cref="GetLongVersionText()"/>
        /// </summary>
        public string GetVersionText()
        {
            return string.Format(versionFormat, version);
        }

        /// <summary>
        /// The version of the game in the format {name} {type} v{version}
        /// If you just want the version number, use <see cref="GetVersionText()"/>
        /// </summary>
        public string GetLongVersionText()
        {
            // With the field defaults this gives "Game Development v0.0.0", since Development is
            // the first enum member.
            return string.Format(longVersionFormat, name, type.ToString(), version);
        }

        public string name = "Game";
        public string version = "0.0.0";

        /// <summary>
        /// The member names are printed as-is in the long label, so renaming one changes that text.
        /// </summary>
        public enum VersionType
        {
            Development,
            Expo,
            Release
        }
    }
}
