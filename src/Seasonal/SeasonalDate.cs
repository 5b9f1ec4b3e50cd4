using System;
using UnityEngine;

namespace Elnevel.Seasonal
{
    /// <summary>
    /// Represents a date specific to a yearly event.
    /// Note: The date does not have a year, because the events repeat yearly. 
    /// Therefore, it can't represent past or future dates.
    /// </summary>
    [Serializable]
    public struct SeasonalDate
    {
        /// <summary>
        /// Only the inspector clamps month to 1–12 and day to 1–31. The constructor does not check
        /// either value.
        /// </summary>
        [SerializeField, Range(1, 12)]
        private int month;

        [SerializeField, Range(1, 31)]
        private int day;

        /// <summary>
        /// Day is the first argument and month the second.
        /// </summary>
        public SeasonalDate(int day, int month)
        {
            this.day = day;
            this.month = month;
        }

        public int Day { get { return day; } }
        public int Month { get { return month; } }
    }
}
