/*
 * Describes the next waypoint an AI should reach: its position and facing, wait time, index and
 * travel direction, whether the path is finished, and, for random-order paths, the indexes not yet
 * visited.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI
{
    public struct AIWaypointGoal
    {
        public bool completed;
        public bool setFacing;
        public float waitTime;
        public Vector3 position;
        public Vector3 forward;
        public int pointIndex;
        public int direction;
        public List<int> remainingIndexes;

        public AIWaypointGoal(int length)
        {
            this.completed = false;
            this.setFacing = false;
            this.waitTime = 0f;
            this.position = Vector3.zero;
            this.forward = Vector3.zero;
            this.pointIndex = 0;
            this.direction = 1;
            this.remainingIndexes = new List<int>(length);
        }

        /// <summary>
        /// Clears remainingIndexes in place, so it needs the list created by the length
        /// constructor; a default value has a null list.
        /// </summary>
        public void Clear()
        {
            completed = false;
            setFacing = false;
            waitTime = 0.0f;
            position = Vector3.zero;
            forward = Vector3.zero;
            pointIndex = 0;
            direction = 1;
            remainingIndexes.Clear();
        }
    }
}
