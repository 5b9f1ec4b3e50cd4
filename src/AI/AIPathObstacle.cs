/*
 * Serializable record of an obstacle met while pathing: the object, its obstacle type, a position
 * and a direction. Clear resets all four to empty values.
 */
using System;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public class AIPathObstacle
    {
        public GameObject gameObject;
        public AIPathObstacleTypes obstacleType;
        public Vector3 position;
        public Vector3 direction;

        public void Clear()
        {
            gameObject = null;
            obstacleType = AIPathObstacleTypes.None;
            position = Vector3.zero;
            direction = Vector3.zero;
        }
    }
}
