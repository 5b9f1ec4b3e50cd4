using System.Collections.Generic;

namespace Elnevel.Saving
{
    /// <summary>
    /// Maps field types to and from the short string tags used in save data. The tags are written
    /// into save files, so renaming one breaks loading of existing saves.
    /// </summary>
    public static class SaveHelper
    {
        // --- CONSTANTS ------------------------------------------------------------------------

        /// <summary>
        /// Field string identifier for string types.
        /// </summary>
        private const string fieldIdString = "string";

        /// <summary>
        /// Field string identifier for bool types.
        /// </summary>
        private const string fieldIdBool = "bool";

        /// <summary>
        /// Field string identifier for int types.
        /// </summary>
        private const string fieldIdInt = "int";

        /// <summary>
        /// Field string identifier for float types.
        /// </summary>
        private const string fieldIdFloat = "float";

        /// <summary>
        /// Field string identifier for Vector2 types.
        /// </summary>
        private const string fieldIdVector2 = "vector2";

        /// <summary>
        /// Field string identifier for Vector3 types.
        /// </summary>
        private const string fieldIdVector3 = "vector3";

        /// <summary>
        /// Field string identifier for Vector4 types.
        /// </summary>
        private const string fieldIdVector4 = "vector4";

        /// <summary>
        /// Field string identifier for Vector2Int types.
        /// </summary>
        private const string fieldIdVector2Int = "vector2int";

        /// <summary>
        /// Field string identifier for object types.
        /// </summary>
        private const string fieldIdObject = "object";

        // --- MEMBER VARIABLES -----------------------------------------------------------------
        private static readonly Dictionary<string, SaveFieldTypes> fieldTypeDict;

        // --- CONSTRUCTORS ---------------------------------------------------------------------
        static SaveHelper()
        {
            fieldTypeDict = new Dictionary<string, SaveFieldTypes>()
            {
                { fieldIdString, SaveFieldTypes.String },
                { fieldIdBool, SaveFieldTypes.Bool },
                { fieldIdInt, SaveFieldTypes.Int },
                { fieldIdFloat, SaveFieldTypes.Float },
                { fieldIdVector2, SaveFieldTypes.Vector2 },
                { fieldIdVector3, SaveFieldTypes.Vector3 },
                { fieldIdVector4, SaveFieldTypes.Vector4 },
                { fieldIdVector2Int, SaveFieldTypes.Vector2Int },
                { fieldIdObject, SaveFieldTypes.Object }
            };
        }

        // --- METHODS --------------------------------------------------------------------------

        /// <summary>
        /// Tries to parse a field type from string data.
        /// </summary>
        public static bool TryParseSaveFieldType(this string data, out SaveFieldTypes fieldType)
        {
            // Null or empty input returns false and outputs String as a placeholder, so callers
            // must check the return value.
            if (string.IsNullOrEmpty(data))
            {
                fieldType = SaveFieldTypes.String;
                return false;
            }

            // Matching is exact and case sensitive. For example, "Vector3" is not recognised,
            // while "vector3" is.
            return fieldTypeDict.TryGetValue(data, out fieldType);
        }

        /// <summary>
        /// Serializes a field type to a string.
        /// </summary>
        public static string Serialize(this SaveFieldTypes fieldType)
        {
            switch (fieldType)
            {
                case SaveFieldTypes.String:
                    return fieldIdString;
                case SaveFieldTypes.Bool:
                    return fieldIdBool;
                case SaveFieldTypes.Int:
                    return fieldIdInt;
                case SaveFieldTypes.Float:
                    return fieldIdFloat;
                case SaveFieldTypes.Vector2:
                    return fieldIdVector2;
                case SaveFieldTypes.Vector3:
                    return fieldIdVector3;
                case SaveFieldTypes.Vector4:
                    return fieldIdVector4;
                case SaveFieldTypes.Vector2Int:
                    return fieldIdVector2Int;
                case SaveFieldTypes.Object:
                    return fieldIdObject;

                // An unknown enum value serializes to an empty string. TryParseSaveFieldType
                // rejects that string on the way back.
                default:
                    return string.Empty;
            }
        }
    }
}
