/*
 * Serializable reference to a seasonal event by its ID string, with a flag that can switch the
 * modifier off. SeasonalObject passes arrays of these to the DateTimeManager to decide whether its
 * seasonal state applies.
 */
using System;
using UnityEngine;

namespace Elnevel.Seasonal
{
    [Serializable]
    public class SeasonalModifier
    {
        [SerializeField]
        private string seasonalEventId;
        public string SeasonalEventId
        {
            get
            {
                return seasonalEventId;
            }
        }

        /// <summary>
        /// Built from seasonalEventId on the first read and reused afterwards. A change to the ID
        /// after that read is not reflected in this value.
        /// </summary>
        private PropertyName seasonalEventName;
        public PropertyName SeasonalEventName
        {
            get
            {
                if (!HasCachedEventName)
                {
                    seasonalEventName = new PropertyName(seasonalEventId);
                    HasCachedEventName = true;
                }

                return seasonalEventName;
            }
        }

        private bool HasCachedEventName { get; set; }

        /// <summary>
        /// New modifiers start out active.
        /// </summary>
        [SerializeField]
        private bool isActive = true;
        public bool IsActive
        {
            get
            {
                return isActive;
            }
        }
    }
}
