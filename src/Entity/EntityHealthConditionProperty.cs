/*
 * A named health condition that covers a fraction range of life, set with a 0 to 1 min-max slider.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityHealthConditionProperty
    {
        [SerializeField]
        private string conditionId;

        [SerializeField]
        [MinMaxSlider(0.0f, 1.0f)]
        private Vector2 percentageRange;

        public string ConditionId
        {
            get { return conditionId; }
        }

        /// <summary>
        /// Both ends are inclusive. Example: with ranges 0.25 to 0.5 and 0.5 to 0.75, a percentage
        /// of exactly 0.5 falls in both.
        /// </summary>
        public bool IsWithinPercentage(float percentage)
        {
            return percentage >= percentageRange.x && percentage <= percentageRange.y;
        }
    }
}
