/*
 * Named, serializable list of EntityStimProperty values with index-checked access.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [System.Serializable]
    public class EntityStimEffect
    {
        [SerializeField] private string name = "NewEffect";

        public string EffectName
        {
            get { return name; }
        }

        public int PropertyCount
        {
            get { return properties.Length; }
        }

        [SerializeField] private EntityStimProperty[] properties = Array.Empty<EntityStimProperty>();

        /// <summary>
        /// Forwards validation to each property in turn.
        /// </summary>
        public void OnValidate()
        {
            int length = properties.Length;
            for (int i = 0; i < length; i++)
            {
                properties[i].OnValidate();
            }
        }

        /// <summary>
        /// Returns null instead of throwing when out of range; with three properties, both -1 and 3
        /// give null.
        /// </summary>
        public EntityStimProperty GetProperty(int index)
        {
            if (index < 0 || index >= PropertyCount)
            {
                return null;
            }

            return properties[index];
        }
    }
}
