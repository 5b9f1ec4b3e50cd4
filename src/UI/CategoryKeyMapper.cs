/*
 * Answers which category a key belongs to through a dictionary from key id to category id. The
 * dictionary is built from the serialized categories on the first lookup and reused afterward.
 * OnValidate discards the dictionary and clears the flag, so inspector edits take effect on the
 * next TryGetCategoryId call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.UI
{
    [CreateAssetMenu(fileName = "CategoryKeyMapper", menuName = "UI/Category Key Mapper")]
    public class CategoryKeyMapper : ScriptableObject
    {
        [System.Serializable]
        public struct Category
        {
            public string categoryId;
            public string[] keyIds;
        }

        [SerializeField] private Category[] categories;

        /// <summary>
        /// False until CreateCache has filled categoryKeyDict; TryGetCategoryId checks it before
        /// every lookup and builds the cache on demand.
        /// </summary>
        private bool HasCachedIds { get; set; }

        private Dictionary<string, string> categoryKeyDict;

        public void OnValidate()
        {
            if (HasCachedIds)
                categoryKeyDict = null;

            HasCachedIds = false;
        }

        private void CreateCache()
        {
            categoryKeyDict = new Dictionary<string, string>();

            int categoryCount = categories.Length;

            if (categoryCount > 0)
            {
                for (int c = 0; c < categoryCount; c++)
                {
                    Category category = categories[c];

                    string categoryId = category.categoryId;
                    int keyCount = category.keyIds.Length;

                    if (keyCount > 0)
                    {
                        for (int k = 0; k < keyCount; k++)
                        {
                            string keyId = category.keyIds[k];

                            // A key listed under several categories ends up mapped to the last of
                            // them in array order, e.g. a key in categories 0 and 2 resolves to
                            // category 2's id.
                            if (categoryKeyDict.ContainsKey(keyId))
                                categoryKeyDict[keyId] = categoryId;
                            else
                                categoryKeyDict.Add(keyId, categoryId);
                        }
                    }
                }
            }

            HasCachedIds = true;
        }

        public bool TryGetCategoryId(string keyId, out string categoryId)
        {
            // After OnValidate has run, this rebuilds the dictionary from the current categories
            // array before answering.
            if (!HasCachedIds)
                CreateCache();

            return categoryKeyDict.TryGetValue(keyId, out categoryId);
        }
    }
}
