/*
 * Serializable inspector description of a critter path as scene transforms, read into world
 * positions when a path is built. The hidden inverted flag flips the read order. When it is set,
 * GetPathPoints reverses the list, and GetEndPointDirection and GetEndPointPosition treat the
 * first transform as the end.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public struct AICritterFlightPathParameters
    {
        public Transform[] pathPoints;
        [HideInInspector]
        public bool inverted;
        public bool faceEndpointDirection;
        public AICritterPathEndBehaviour pathEndBehaviour;

        /// <summary>
        /// The getters below index pathPoints and need at least one transform, which this property
        /// checks.
        /// </summary>
        public bool HasValidPath => pathPoints != null && pathPoints.Length > 0;

        // Methods

        /// <summary>
        /// Calculate position in 3d space
        /// </summary>
        public Vector3[] GetPathPoints()
        {
            Vector3[] points;

            points = new Vector3[pathPoints.Length];
            if (inverted)
            {
                // i stays at the last index while j walks forward, so points are filled in
                // reverse; for example, transforms A, B, C give C, B, A.
                for (int i = points.Length - 1, j = 0; j <= i; j++)
                {
                    points[j] = pathPoints[i - j].position;
                }
            }
            else
            {
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = pathPoints[i].position;
                }
            }
            return points;
        }

        public Quaternion GetEndPointDirection()
        {
            if (inverted)
            {
                return pathPoints[0].rotation;
            }
            else
            {
                return pathPoints[pathPoints.Length - 1].rotation;
            }
        }

        public Vector3 GetEndPointPosition()
        {
            if (inverted)
            {
                return pathPoints[0].position;
            }
            else
            {
                return pathPoints[pathPoints.Length - 1].position;
            }
        }
    }
}
