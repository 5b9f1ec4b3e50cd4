/*
 * An inspector-made asset that holds a list of stim tags and finds them by TagId. The lookup
 * dictionary is built lazily on the first TryGetStimTag call. OnValidate drops it, so edits to the
 * array are picked up on the next lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = nameof(EntityStimLibrary), menuName = "Entity/Stim/Stim Tag Library")]
    public class EntityStimLibrary : ScriptableObject
    {
        [SerializeField] private EntityStimTag[] tags;
        private Dictionary<PropertyName, EntityStimTag> tagDict;
        private bool HasCachedTags { get; set; }

        private void OnValidate()
        {
            if (HasCachedTags)
            {
                tagDict = null;
            }

            HasCachedTags = false;
        }

        private void CreateTagCache()
        {
            tagDict = new Dictionary<PropertyName, EntityStimTag>();

            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    EntityStimTag tag = tags[i];
                    // Dictionary.Add throws on a key that is already present, so two tags with the
                    // same id string stop the cache from being built.
                    tagDict.Add(tag.TagId, tag);
                }
            }

            HasCachedTags = true;
        }

        public bool TryGetStimTag(PropertyName tagId, out EntityStimTag tag)
        {
            if (!HasCachedTags)
            {
                CreateTagCache();
            }

            // For an id that is not in the array this returns false and tag is null.
            return tagDict.TryGetValue(tagId, out tag);
        }
    }
}
