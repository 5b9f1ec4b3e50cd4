/*
 * Serializable mirror of a SaveStateField that keeps the field's name, type and data as three
 * strings. The type goes through SaveHelper in both directions. When the stored type text cannot
 * be parsed, ReadData leaves the field's type at its default. GetData joins the three strings for
 * display or output.
 */
using System;

namespace Elnevel.Saving
{
    [Serializable]
    public struct SaveStateSerializedField
    {
        public string name;
        public string type;
        public string value;

        private const string format = "{0}, {1}, {2}";

        public SaveStateSerializedField(SaveStateField field)
        {
            name = field.fieldName;
            type = SaveHelper.Serialize(field.fieldType);
            value = field.fieldData;
        }

        public SaveStateField ReadData()
        {
            SaveStateField field = new SaveStateField();
            field.fieldName = name;
            if(SaveHelper.TryParseSaveFieldType(type, out SaveFieldTypes fieldType))
            {
                field.fieldType = fieldType;
            }
            field.fieldData = value;

            return field;
        }

        public void WriteData(SaveStateField field)
        {
            name = field.fieldName;
            type = SaveHelper.Serialize(field.fieldType);
            value = field.fieldData;
        }

        public string GetData()
        {
            // Joins name, type and value in that order, separated by a comma and a space.
            return String.Format(format, name, type, value);
        }
    }
}
