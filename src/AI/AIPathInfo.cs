/*
 * Carries the result of a navmesh path query: the corner points, their total length, the area mask
 * used, the Unity path status and the NavMeshPath itself. The point properties index the points
 * array directly and need it to be non-empty.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.AI
{
    [Serializable]
    public struct AIPathInfo
    {
        public Vector3[] points;
        public float length;
        public int areaMask;
        public NavMeshPathStatus status;
        public NavMeshPath sourcePath;

        public bool IsValid
        {
            // Needs at least one corner and any status except PathInvalid, so partial paths count
            // as valid.
            get { return points != null && points.Length > 0 && status != NavMeshPathStatus.PathInvalid; }
        }

        public bool IsPartial
        {
            get { return status == NavMeshPathStatus.PathPartial; }
        }

        public bool IsComplete
        {
            get { return status == NavMeshPathStatus.PathComplete; }
        }


        public Vector3 StartPoint
        {
            // Throws on a null or empty points array, so check IsValid first.
            get { return points[0]; }
        }

        public Vector3 EndPoint
        {
            get { return points[points.Length - 1]; }
        }

        public Vector3 EndDirection
        {
            get
            {
                // A direction needs two corners; a single-point path gives the zero vector.
                if (points.Length > 1)
                {
                    Vector3 endPosition = points[points.Length - 1];
                    Vector3 secondPosition = points[points.Length - 2];
                    return (endPosition - secondPosition).normalized;
                }
                else
                {
                    return Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Leaves points and areaMask untouched, so IsValid turns false only through the status.
        /// </summary>
        public void Clear()
        {
            length = -1.0f;
            status = NavMeshPathStatus.PathInvalid;
            sourcePath = null;
        }
    }
}
