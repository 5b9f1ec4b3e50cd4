/*
 * A serializable record that an effect carries. It names the target component and property and
 * holds an int, a float and a string value for the receiver to read. The component and property
 * strings are turned into PropertyName on the first read of either Id getter and cached as a pair.
 * OnValidate discards that pair so edited strings are converted again. Unity does not call
 * OnValidate on this plain class, so its owner has to call it.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityStimProperty
    {
        [SerializeField] private string componentId;
        [SerializeField] private string propertyId;

        [SerializeField] private int intValue = 0;
        [SerializeField] private float floatValue = 0f;
        [SerializeField] private string stringValue;

        private PropertyName componentHashId;
        private PropertyName propertyHashId;

        #region Getters
        public string ComponentName { get { return componentId; } }
        public string PropertyName { get { return propertyId; } }

        public PropertyName ComponentId { get { return GetComponentId(); } }
        public PropertyName PropertyId { get { return GetPropertyId(); } }

        public int IntValue { get { return intValue; } }
        public float FloatValue { get { return floatValue; } }
        public string StringValue { get { return stringValue; } }
        #endregion

        private bool HasCreatedHashIds { get; set; }

        public void OnValidate()
        {
            if (HasCreatedHashIds)
            {
                componentHashId = default;
                propertyHashId = default;
                HasCreatedHashIds = false;
            }
        }

        private void CacheHashIds()
        {
            // Both ids are cached together, so reading either getter also prepares the other.
            componentHashId = componentId;
            propertyHashId = propertyId;
            HasCreatedHashIds = true;
        }

        /// <summary>
        /// The string fields are read only on the first call after creation or OnValidate. Later
        /// changes reach this value only after another OnValidate.
        /// </summary>
        private PropertyName GetComponentId()
        {
            if (!HasCreatedHashIds)
            {
                CacheHashIds();
            }

            return componentHashId;
        }

        private PropertyName GetPropertyId()
        {
            if (!HasCreatedHashIds)
            {
                CacheHashIds();
            }

            return propertyHashId;
        }
    }
}
