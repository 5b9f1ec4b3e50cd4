/*
 * Asset that chooses how often a game loop component updates. With range sorting off, or with no
 * modes, it returns the fixed intervalTime. Otherwise it measures the squared distance from the
 * render camera to the given position and returns the time of the first mode whose range test
 * passes, falling back to intervalTime.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "GameLoopPriorityModeConfig", menuName = "Game/Game Loop Priority Mode")]
    public class GameLoopPriorityModeConfig : ScriptableObject
    {
        [SerializeField] private float intervalTime;

        [SerializeField] private bool sortPriorityByRange = false;

        [SerializeField] private PriorityMode[] modes;

        private float RangeSqMax { get; set; }

        public float GetIntervalTime(Vector3 sourcePosition)
        {
            float time = intervalTime;
            if (sortPriorityByRange == false)
            {
                return time;
            }
            var count = modes.Length;

            if (count == 0)
            {
                return time;
            }

            var renderCameraPosition = Rendering.RenderManager.RenderCameraPosition;
            // Squared distances are compared with squared ranges, avoiding a square root: a mode
            // with range 20 and LesserEqualThan matches any point within 20 units.
            var rangeSq = Vector3.SqrMagnitude(renderCameraPosition - sourcePosition);
            // Modes are tested in array order and the first match wins, so their order in the
            // asset sets precedence.
            for (int i = 0; i < count; i++)
            {
                var priority = modes[i];
                var rangeDiff = priority.RangeSq;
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
                // An operator value outside the two named cases never matches.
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
