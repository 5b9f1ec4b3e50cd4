/*
 * Fills a TextMeshPro text from localized entries. Initialize runs on Awake or on the first setter
 * call; it records the text already on the component and sets up two slots of ids with optional
 * tags. RefreshContent looks up each used slot in the chosen data type, applies the case option
 * and feeds the results into a format string. It then appends the result to the starting text or
 * replaces it, and wraps it in the entry named by formatId when that entry is found. The final
 * text goes to the TextMeshPro component and to a TextBehaviour on the same object, if present.
 */
using TMPro;

using UnityEngine;

using Elnevel.UI;

namespace Elnevel.Languages
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class LocalizedText : MonoBehaviour
    {
        [SerializeField]
        private bool loadOnStart = true;

        // Localization
        [SerializeField]
        private bool setLowercase;

        [SerializeField]
        private TextCaseOptions caseType;

        [SerializeField]
        private bool appendContent;

        [SerializeField]
        private LanguageDataTypes contentType;

        [SerializeField]
        private string contentId;
        [SerializeField]
        private string formatId;

        private const string defaultIdFormat = "{0}";
        private const string tagFormat = "{0}_{1}";
        /// <summary>
        /// The ids, tags and content arrays have this length, and setters ignore any index outside
        /// 0 to 1.
        /// </summary>
        private const int maxIdCount = 2;

        private bool initialized;
        private string startId;
        private string startContent;

        private string idFormat;
        private string[] ids;
        private string[] tags;
        private string[] content;

        /// <summary>
        /// The number of slots in use. SetContentID raises it to the highest index set plus one,
        /// and it is never lowered.
        /// </summary>
        private int idCount;
        private LanguageTypes activeLanguage;

        // Cached
        private TextMeshProUGUI textMesh;
        private TextBehaviour textBehaviour;

        // Properties
        public TextMeshProUGUI TextMesh
        {
            get
            {
                return textMesh;
            }
        }

        private LanguageManager LanguageManager
        {
            get
            {
                // Resolved through GameManager on every access rather than cached.
                return GameManager.LanguageManager;
            }
        }


        // MonoBehaviour methods
        #region MonoBehaviour

        private void Awake()
        {
            // A setter may already have run Initialize before Awake; skipping it here keeps the
            // ids that setter stored.
            if (!initialized)
            {
                Initialize();
            }
        }

        private void Start()
        {
            if (loadOnStart)
            {
                RefreshContent();
            }
        }

        #endregion


        // Private methods
        #region Private

        /// <summary>
        /// Performs all initialization of the component
        /// </summary>
        private void Initialize()
        {
            // Get cached references
            textMesh = GetComponent<TextMeshProUGUI>();
            textBehaviour = GetComponent<TextBehaviour>();

            // Build id arrays
            startId = contentId;
            // Slot 0 starts in use and holds the inspector id, so by default a refresh shows that
            // entry.
            idCount = 1;
            idFormat = defaultIdFormat;
            ids = new string[maxIdCount];
            ids[0] = startId; // Add initial id
            tags = new string[maxIdCount];
            for (int i = 0; i < maxIdCount; i++)
            {
                tags[i] = string.Empty; // Clear tags
            }
            content = new string[maxIdCount];

            // Get start content
            if(textMesh)
            {
                // Captured once, before any refresh, so appended content always builds on the
                // original text.
                startContent = textMesh.text;
            }
            else if (textBehaviour)
            {
                startContent = textBehaviour.GetString();
            }

            initialized = true;
        }


        #endregion


        // Public methods
        #region Public

        public void SetContentID(string id)
        {
            SetContentID(id, true);
        }

        public void SetContentID(string id, bool refreshContent)
        {
            SetContentID(id, 0, refreshContent);
        }

        public void SetContentID(string id, int index)
        {
            SetContentID(id, index, true);
        }

        public void SetContentID(string id, int index, bool refreshContent)
        {
            if (!initialized)
            {
                Initialize();
            }

            // An out-of-range index is ignored, including the refresh.
            if (index >= 0 && index < maxIdCount)
            {
                ids[index] = id;

                // Update and refresh
                if (index + 1 > idCount)
                {
                    // For example, setting index 1 first makes idCount 2, so both slot 0 and slot
                    // 1 are looked up.
                    idCount = index + 1;
                }

                if (refreshContent)
                {
                    RefreshContent();
                }
            }
        }

        public void SetContentFormat(string format)
        {
            SetContentFormat(format, true);
        }

        public void SetContentFormat(string format, bool refreshContent)
        {
            // The format receives the content array as its arguments, so {0} and {1} refer to
            // slots 0 and 1.
            idFormat = format;

            // Update and refresh
            if (refreshContent)
            {
                RefreshContent();
            }
        }

        public void AppendContentTag(string tag)
        {
            AppendContentTag(tag, true);
        }

        public void AppendContentTag(string tag, bool refreshContent)
        {
            AppendContentTag(tag, 0, refreshContent);
        }

        public void AppendContentTag(string tag, int index)
        {
            AppendContentTag(tag, index, true);
        }

        public void AppendContentTag(string tag, int index, bool refreshContent)
        {
            // Like SetContentID this initializes first, so it can be called before Awake.
            if (!initialized)
            {
                Initialize();
            }

            if (index >= 0 && index < maxIdCount)
            {
                // A tag changes the looked-up key to id_tag: id SWORD with tag RUSTY looks up
                // SWORD_RUSTY.
                tags[index] = tag;

                // Refresh
                if (refreshContent)
                {
                    RefreshContent();
                }
            }
        }

        public void RefreshContent()
        {
            // Build text
            string finalContent = startContent;

            // Get content from ids
            if (idCount > 0)
            {
                string contentResult;

                //Iterate and format all contents
                for (int i = 0; i < idCount; i++)
                {
                    // A failed lookup leaves content[i] at its previous value. That value is null
                    // before any success, and string.Format renders null as empty.
                    if (TryGetLocalizedContent(i, out contentResult))
                    {
                        contentResult = GetCaseOutput(contentResult);
                        content[i] = contentResult;
                    }
                }

                // For example, the format {0} {1} with Open and Door gives Open Door.
                contentResult = string.Format(idFormat, content);
                // Appending starts from startContent each time, so repeated refreshes do not stack
                // their results.
                if (appendContent)
                {
                    finalContent += contentResult;
                }
                else
                {
                    finalContent = contentResult;
                }                
            }

            // The formatId entry receives the finished text as {0}: an entry Hint: {0} with text
            // Door gives Hint: Door.
            if (formatId != string.Empty && LanguageManager.TryGetLocalizedContent(contentType, formatId, out var format))
            {
                finalContent = string.Format(format, finalContent);
            }

            //Apply text to component
            if (textMesh)
            {
                textMesh.text = finalContent;
            }

            if (textBehaviour)
            {
                textBehaviour.SetString(finalContent, false, true);
            }
        }
        
        public bool TryGetLocalizedContent(string id, out string content)
        {
            return LanguageManager.TryGetLocalizedContent(contentType, id, out content);
        }

        private bool TryGetLocalizedContent(int index, out string content)
        {
            string tag;
            if (tags[index] != string.Empty)
            {
                tag = string.Format(tagFormat, ids[index], tags[index]);
            }
            else
            {
                tag = ids[index];
            }

            return LanguageManager.TryGetLocalizedContent(contentType, tag, out content);
        }

        public void SetLanguage(LanguageTypes languageType)
        {
            activeLanguage = languageType;
            RefreshContent();
        }

        private string GetCaseOutput(string input)
        {
            return caseType switch
            {
                TextCaseOptions.Input => input,
                TextCaseOptions.Lower => input.ToLower(),
                TextCaseOptions.Upper => input.ToUpper(),
                _ => input,
            };
        }

        #endregion
    }
}
