/*
 * Inspector settings for sanity: an enable switch, a maximum of 100 by default, and a list of
 * health condition entries. Entries are looked up either by position or by which entry's range
 * holds a percentage.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntitySanityProperty
    {
        [SerializeField] private bool enabled;
        [SerializeField] private int amountMax = 100;
        [SerializeField] private EntityHealthConditionProperty[] conditions;

        public bool Enabled => enabled;
        public int AmountMax => amountMax;

        /// <summary>
        /// An int argument selects this overload, so pass a float to search by percentage instead.
        /// Returns true with conditions[index] when index is below the count; for example, index 2
        /// of 3 entries gives the third.
        /// </summary>
        public bool TryGetConditionProperty(int index, out EntityHealthConditionProperty property)
        {
            bool result = false;
            if (conditions.Length > index)
            {
                property = conditions[index];
                result = true;
            }
            else property = null;
            return result;
        }
        
        /// <summary>
        /// Returns the first entry in array order whose range holds the percentage, so overlapping
        /// ranges resolve to the earlier entry. No match, or an empty list, gives false with null.
        /// </summary>
        public bool TryGetConditionProperty(float percentageOfMaxSanity, out EntityHealthConditionProperty property)
        {
            int count = conditions.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    property = conditions[i];
                    if (property.IsWithinPercentage(percentageOfMaxSanity))
                    {
                        return true;
                    }
                }
            }
            property = null;
            return false;
        }
    }
}
