/*
 * Serializable start settings for walking a waypoint path. Default gives Seesaw order from index 0
 * moving forward, with max -1, the value AIWaypointPath reads as the last waypoint.
 */
using System;

namespace Elnevel.AI
{
    [Serializable]
    public struct AIWaypointPathParams
    {
        public AIWaypointOrder order;
        public int index;
        public int min;
        public int max;
        public int direction;

        private static readonly AIWaypointPathParams defaultParams = new AIWaypointPathParams()
        {
            order = AIWaypointOrder.Seesaw,
            index = 0,
            min = 0,
            max = -1,
            direction = 1
        };

        public static AIWaypointPathParams Default => defaultParams;
    }
}
