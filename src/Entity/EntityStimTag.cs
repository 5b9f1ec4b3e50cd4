/*
 * An asset that names one stim tag. On the first TagId read its id string becomes a cached
 * PropertyName, and OnValidate clears the cache so an edited id is converted again. Receivers key
 * on the asset itself; the library and save data use TagId.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = nameof(EntityStimTag), menuName = "Entity/Stim/Tag")]
    public class EntityStimTag : ScriptableObject
    {
        [SerializeField] private string id;
        private PropertyName tagId;

        public PropertyName TagId { get { return GetTagId(); } }
        private bool HasCreatedTagId { get; set; }

        private void OnValidate()
        {
            if (HasCreatedTagId)
            {
                tagId = default;
                HasCreatedTagId = false;
            }
        }

        private PropertyName GetTagId()
        {
            if (!HasCreatedTagId)
            {
                tagId = id;
                HasCreatedTagId = true;
            }

            return tagId;
        }
    }
}
