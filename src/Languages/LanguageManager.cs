/*
 * Loads localized text for the active language and answers lookups by data type and id.
 * Initialization happens on first use, either from Start or from any lookup through TryInitialize,
 * and selects English. For every data-type index it loads a text asset from Resources, writes it
 * into a Localization folder beside the application's data folder, reads that file back and parses
 * it into a dictionary. All lookups go through the resulting LanguageData. A missing id gives
 * false or an empty string, while a missing resource throws during loading.
 */
using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Elnevel.Languages
{
    public class LanguageManager : MonoBehaviour
    {
        /// <summary>
        /// LoadLanguage builds one dictionary for each index from 0 to 7, casting each index to
        /// LanguageDataTypes to name its file.
        /// </summary>
        public const int languageTypeCount = 8;

        private const bool alwaysGenerateFile = true;
        private const string rootLocalizationFolder = @"/Localization";

        /// <summary>
        /// The Resources folder for one language, for example Languages/English/.
        /// </summary>
        private const string languagesPath = @"Languages/{0}/";
        /// <summary>
        /// Joins the language and data type, so English and Menus give English_Menus.
        /// </summary>
        private const string languageFileForm = @"{0}_{1}";
        private const string languageMenuFile = @"_Menus";
        private const string languageItemFile = @"_Items";
        private const string languageJournalFile = @"_Journal";
        private const string languageDocumentFile = @"_Documents";
        private const string languageAreasFile = @"_Areas";

        // Constants
        private const string contentTitleSuffix = @"_NAME";
        /// <summary>
        /// Suffixes appended to an id for title and body entries: id SWORD with Title looks up
        /// SWORD_NAME, and with Body looks up SWORD_BODY.
        /// </summary>
        private const string contentBodySuffix = @"_BODY";

        private LanguageTypes activeLanguage;
        /// <summary>
        /// Null until LoadLanguage runs; every lookup calls TryInitialize first, so it is set
        /// before use.
        /// </summary>
        private LanguageData activeLanguageData;

        // Properties
        private bool HasInitialized
        {
            get; set;
        }


        // MonoBehaviour methods
        #region MonoBehaviour

        private void Start()
        {
            if(!HasInitialized)
            {
                InitializeDefaultLanguage();
            }
        }

        #endregion


        // Private methods
        #region Private

        /// <summary>
        /// If initialize is called when the language has already been loaded,
        /// then the active language data will be reset to the contents of english.
        /// </summary>
        private void InitializeDefaultLanguage()
        {
            activeLanguage = LanguageTypes.English;
            LoadLanguage(activeLanguage);
            HasInitialized = true;
        }

        /// <summary>
        /// Attempt to initialize the text language in the event Start, Awake, and OnEnable fail to do so.
        /// </summary>
        private void TryInitialize()
        {
            if(!HasInitialized)
            {
                InitializeDefaultLanguage();
            }
        }

        #endregion


        // Public methods
        #region Public

        // Public methods
        public string GetLocalizedContent(string id)
        {
            // This overload always looks in the Menus data type.
            if(TryGetLocalizedContent(LanguageDataTypes.Menus, id, out string content))
            {
                return content;
            }

            return string.Empty;
        }

        public bool TryGetLocalizedContent(LanguageDataTypes dataType, string contentId, out string content)
        {
            // A lookup made before this component's Start still loads the language here first.
            TryInitialize();

            if (activeLanguageData.TryGetContent(dataType, contentId, out content))
            {
                return true;
            }

            return false;
        }

        public bool TryGetLocalizedContent(LanguageDataTypes dataType, LanguageElementTypes elementType, string contentId, out string content)
        {
            TryInitialize();

            // Title and Body append their suffix; any other element type looks up the id
            // unchanged.
            string suffix = elementType switch
            {
                LanguageElementTypes.Title => contentTitleSuffix,
                LanguageElementTypes.Body => contentBodySuffix,
                _ => string.Empty,
            };

            if (activeLanguageData.TryGetContent(dataType, contentId + suffix, out content))
            {
                return true;
            }

            return false;
        }

        public string GetLocalizedContent(LanguageDataTypes dataType, string contentId)
        {
            if(!TryGetLocalizedContent(dataType, contentId, out string content))
            {
                content = string.Empty;
            }

            return content;
        }

        public string GetLocalizedContent(LanguageDataTypes dataType, LanguageElementTypes elementType, string contentId)
        {
            if (!TryGetLocalizedContent(dataType, elementType, contentId, out string content))
            {
                content = string.Empty;
            }

            return content;
        }

        private void LoadLanguage(LanguageTypes language)
        {
            // The Localization folder sits in the parent of the data folder, that is, beside it
            // rather than inside it.
            string languageFilePath = Directory.GetParent(Application.dataPath)?.ToString() + rootLocalizationFolder;
            languageFilePath = Path.GetFullPath(languageFilePath);

            if (!Directory.Exists(languageFilePath))
            {
                Directory.CreateDirectory(languageFilePath);
            }

            // Each language gets its own subfolder named after the enum value, for example
            // Localization/English.
            string languageNameFilePath = Path.Combine(languageFilePath, language.ToString());
            if(!Directory.Exists(languageNameFilePath))
            {
                Directory.CreateDirectory(languageNameFilePath);
            }
            
            // Replaces the active data entirely; nothing from a previously loaded language is
            // kept.
            activeLanguageData = BuildLanguageData(languageNameFilePath, language);
        }

        private LanguageData BuildLanguageData(string path, LanguageTypes language)
        {
            LanguageData data = new LanguageData(language);

            // Load assets and store
            for (int i = 0; i < languageTypeCount; i++)
            {
                // Index i is cast to LanguageDataTypes, so dictionary slot i holds the file for
                // data type i.
                data.SetData(i, BuildDataType(path, language, (LanguageDataTypes)i));
            }

            return data;
        }

        private Dictionary<string, string> BuildDataType(string langPath, LanguageTypes language, LanguageDataTypes dataType)
        {
            Dictionary<string, string> index = new Dictionary<string, string>();

            // Create or load language file
            string languageFileName = GetLanguageFileTypeName(language, dataType);
            string languageFilePath = Path.Combine(langPath, languageFileName);

            // When building in, resources always grab the latest
            string languageResourcePath = GetLanguageResourcePath(language) + languageFileName;
            // The path has no extension, for example Languages/English/ plus English_Menus.
            TextAsset textAsset = Resources.Load<TextAsset>(languageResourcePath);
            if (textAsset)
            {
                // The bundled asset overwrites the copy on disk, so edits to that file are
                // replaced on every load.
                File.WriteAllText(languageFilePath, textAsset.text);
            }
            else
            {
                // A missing resource for any single data type aborts loading of the whole
                // language.
                throw new Exception($"Localization file for language '{language.ToString()}' of type '{dataType}' does not exist at '{languageResourcePath}'.");
            }

            // Read file
            string file = File.ReadAllText(languageFilePath);
            // Parses the disk copy just written, whose text matches the asset. If an id appears
            // twice in one file, the later value wins.
            LanguageParser.Parse(file, index);

            return index;
        }

        private static string GetLanguageResourcePath(LanguageTypes language)
        {
            return string.Format(languagesPath, language.ToString());
        }

        // Static methods
        public static string GetLanguageFileName(LanguageTypes language)
        {
            // Returns the same folder path as GetLanguageResourcePath, for example
            // Languages/English/, not a file name.
            return string.Format(languagesPath, language.ToString());
        }

        private static string GetLanguageFileTypeName(LanguageTypes language, LanguageDataTypes dataType)
        {
            return string.Format(languageFileForm, language.ToString(), dataType.ToString());
        }

        #endregion
    }
}
