/*
 * Serializable per-object form of range-based interval selection. It returns the fixed
 * intervalTime unless range sorting is on. In that case it picks the first mode whose
 * squared-range test passes against the squared distance between the two given positions. The
 * caller supplies the render position instead of it being read from the render manager.
 */
using UnityEngine;

namespace Elnevel
{
    [System.Serializable]
    public class GameLoopPriorityProperties
    {
        [SerializeField] private bool sortPriorityByRange = false;

        [SerializeField] private float intervalTime;

        [SerializeField] private PriorityMode[] modes;

        private float RangeSqMax { get; set; }

        private int ModeCount { get; set; }

        private bool HasCachedData { get; set; }

        public float GetIntervalTime(Vector3 sourcePosition, Vector3 renderPosition)
        {
            float time = intervalTime;
            if (sortPriorityByRange == false)
            {
                return time;
            }

            // The mode count is read once and cached; every later call loops over that cached
            // count.
            if (HasCachedData == false)
            {
                ModeCount = modes.Length;
                HasCachedData = true;
            }

            if(ModeCount == 0)
            {
                return time;
            }

            var rangeSq = Vector3.SqrMagnitude(renderPosition - sourcePosition);
            for (int i = 0; i < ModeCount; i++)
            {
                var priority = modes[i];
                var rangeDiff = priority.RangeSq;
                // First match in array order wins: modes (range 10, LesserEqualThan, 0.1) then
                // (range 10, GreaterThan, 1) give 0.1 at 5 units and 1 at 15 units.
                if (IsWithinRange(rangeSq, rangeDiff, priority.RangeOperator))
                {
                    time = priority.Time;
                    return time;
                }
            }

            return time;
        }


        private bool IsWithinRange(float value, float range, RangeSortOperator rangeOperator)
        {
            switch (rangeOperator)
            {
                case RangeSortOperator.LesserEqualThan:
                    return value <= range;
                case RangeSortOperator.GreaterThan:
                    return value > range;
                default:
                    return false;
            }
        }

        public enum RangeSortOperator { LesserEqualThan, GreaterThan }

        [System.Serializable]
        private struct PriorityMode
        {
            [SerializeField] private float time;

            [SerializeField] private RangeSortOperator rangeOperator;

            [SerializeField] private float range;

            public float Time { get { return time; } }

            public float Range { get { return range; } }

            public float RangeSq { get { return range * range; } }

            public RangeSortOperator RangeOperator { get { return rangeOperator; } }
        }
    }
}
