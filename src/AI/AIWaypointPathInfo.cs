/*
 * Carries the traversal state that AIWaypointPath reads. The length constructor sets max to
 * length, which AIWaypointPath caps at the last index. lastIndex is used by the random orders.
 */
using System.Collections.Generic;

namespace Elnevel.AI
{
    public struct AIWaypointPathInfo
    {
        public AIWaypointOrder order;
        public int index;
        public int lastIndex;
        public int min;
        public int max;
        public int direction;
        public List<int> remainingIndexes;

        public AIWaypointPathInfo(int length)
        {
            this.order = AIWaypointOrder.Straight;
            this.index = 0;
            this.lastIndex = 0;
            this.min = 0;
            this.max = length;
            this.direction = 1;
            this.remainingIndexes = new List<int>(length);
        }
    }
}
