/*
 * Holds one language's text as an array of id-to-text dictionaries, one dictionary per data type,
 * indexed by the LanguageDataTypes value cast to int.
 */
using System.Collections.Generic;


namespace Elnevel.Languages
{
    public class LanguageData
    {
        private LanguageTypes languageType;
        private Dictionary<string, string>[] textData;

        public LanguageData(LanguageTypes languageType)
        {
            this.languageType = languageType;
            // The slots start as null; LanguageManager fills each one through SetData before any
            // lookup.
            textData = new Dictionary<string, string>[LanguageManager.languageTypeCount];
        }

        public bool TryGetContent(LanguageDataTypes dataType, string contentId, out string content)
        {
            // The enum's numeric value picks the slot, and the id is matched exactly within that
            // slot's dictionary.
            if(textData[(int)dataType].TryGetValue(contentId, out content))
            {
                return true;
            }

            return false;
        }

        public void SetData(Dictionary<string, string>[] data)
        {
            // Replaces the array reference as a whole rather than copying its entries.
            textData = data;
        }

        public void SetData(int index, Dictionary<string, string> data)
        {
            textData[index] = data;
        }
    }
}
