/*
 * Wraps Unity NavMesh and physics queries for AI movement. It builds a path between two points,
 * snaps a point to the nearest navmesh edge or sample, finds the floor under a point with a
 * downward raycast, and finds where a straight line leaves the navmesh. Every CreatePath overload
 * ends in the six-argument version, which fills in the AI's position and area mask, the 150-unit
 * tolerances, or -1 for the area mask, which in Unity's NavMesh API selects every area. When a
 * query fails, the position it hands back falls back to the source point, with one exception in
 * the height-checked FindClosestPoint.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.AI
{
    public static class AIPathHelper
    {
        /// <summary>
        /// Default horizontal and vertical tolerances passed to InDistance: how far the navmesh
        /// path's end points may lie from the requested start and end points.
        /// </summary>
        const float pointDistanceMax = 150.0f;
        const float pointHeightMax = 150.0f;

        /// <summary>
        /// Uses the AI's current position and its mobility area mask, so the path only crosses
        /// navmesh areas allowed for that AI.
        /// </summary>
        public static bool CreatePath(AIEntity AI, Vector3 endPoint, out AIPathInfo pathInfo)
        {
            return CreatePath(AI.Position, endPoint, out pathInfo, AI.Mobility.AreaMask);
        }

        public static bool CreatePath(Vector3 startPoint, Vector3 endPoint, out AIPathInfo pathInfo)
        {
            return CreatePath(startPoint, endPoint, out pathInfo, -1);
        }

        public static bool CreatePath(Vector3 startPoint, Vector3 endPoint, out AIPathInfo pathInfo, int areaMask)
        {
            return CreatePath(startPoint, endPoint, out pathInfo, pointDistanceMax, pointHeightMax, areaMask);
        }

        public static bool CreatePath(Vector3 startPoint, Vector3 endPoint, out AIPathInfo pathInfo, float pointDistance, float pointHeight)
        {
            return CreatePath(startPoint, endPoint, out pathInfo, pointDistance, pointHeight, -1);
        }

        public static bool CreatePath(Vector3 startPoint, Vector3 endPoint, out AIPathInfo pathInfo, float pointDistance, float pointHeight, int areaMask)
        {
            bool pathFound = false;
            NavMeshPath navPath = new NavMeshPath();
            // pathInfo starts as PathInvalid with no points, so every failing branch below leaves
            // it with IsValid false.
            pathInfo = new AIPathInfo();
            pathInfo.status = NavMeshPathStatus.PathInvalid;

            // CalculatePath snaps both points onto the navmesh before searching and can succeed
            // with a partial path. The corners then hold the path's turning points from first to
            // last.
            if (NavMesh.CalculatePath(startPoint, endPoint, areaMask, navPath))
            {
                Vector3[] currentPath = navPath.corners;
                Vector3 pathStart = currentPath[0];
                Vector3 pathEnd = currentPath[currentPath.Length - 1];

                // The path is rejected if either snapped end lies outside the given distance and
                // height of the requested point, as judged by InDistance.
                if (startPoint.InDistance(pathStart, pointDistance, pointHeight) &&
                    endPoint.InDistance(pathEnd, pointDistance, pointHeight))
                {
                    pathInfo.points = currentPath;
                    pathInfo.length = currentPath.Distance();
                    pathInfo.areaMask = areaMask;
                    // The status is copied from navPath, so a partial path still counts as found;
                    // callers can tell the difference with IsPartial.
                    pathInfo.status = navPath.status;
                    pathInfo.sourcePath = navPath;
                    pathFound = true;
                }
            }
            return pathFound;
        }

        /// <summary>
        /// Accepts the nearest navmesh boundary only if it lies within the given distance and
        /// height of sourcePoint; otherwise point stays at sourcePoint.
        /// </summary>
        public static bool FindClosestEdge(Vector3 sourcePoint, out Vector3 point, float distance, float height, int areaMask)
        {
            bool edgeFound = false;
            point = sourcePoint;

            // This call searches only the areas in areaMask.
            if (NavMesh.FindClosestEdge(sourcePoint, out NavMeshHit hit, areaMask))
            {
                if (sourcePoint.InDistance(hit.position, distance, height))
                {
                    point = hit.position;
                    edgeFound = true;
                }
            }
            return edgeFound;
        }

        public static bool FindClosestPoint(Vector3 sourcePoint, out Vector3 targetPoint, float distance, float height, LayerMask hitLayer)
        {
            // Passes -1 as the area mask, so every navmesh area is sampled.
            return FindClosestPoint(sourcePoint, out targetPoint, distance, height, -1, hitLayer);
        }

        /// <summary>
        /// Samples the navmesh within a radius of distance around sourcePoint; this overload has no
        /// separate height check.
        /// </summary>
        public static bool FindClosestPoint(Vector3 sourcePoint, out Vector3 point, float distance, int areaMask, LayerMask worldLayer)
        {
            bool pointFound = false;

            if (NavMesh.SamplePosition(sourcePoint, out NavMeshHit hit, distance, areaMask))
            {
                point = hit.position;
                pointFound = true;
            }
            else
            {
                point = sourcePoint;
            }
            return pointFound;
        }

        public static bool FindClosestPoint(Vector3 sourcePoint, out Vector3 point, float distance, float height, int areaMask, LayerMask worldLayer)
        {
            bool pointFound = false;

            if (NavMesh.SamplePosition(sourcePoint, out NavMeshHit hit, distance, areaMask))
            {
                point = hit.position;

                // Adds a height limit through DistanceY. When that limit fails, point keeps the
                // sampled navmesh position and the method still returns false, unlike the
                // sample-miss branch, which hands back sourcePoint.
                if (sourcePoint.DistanceY(point) <= height)
                {
                    pointFound = true;
                }
            }
            else
            {
                point = sourcePoint;
            }
            return pointFound;
        }

        public static bool FindFloorPosition(Vector3 sourcePoint, out Vector3 floorPoint, float floorHeightMax, LayerMask floorLayer)
        {
            bool floorFound = false;

            // Casts straight down for at most floorHeightMax, against floorLayer only, and ignores
            // trigger colliders, so triggers never count as floor.
            if (UnityEngine.Physics.Raycast(sourcePoint, Vector3.down, out RaycastHit sourceHit, floorHeightMax, floorLayer, QueryTriggerInteraction.Ignore))
            {
                floorPoint = sourceHit.point;
                floorFound = true;
            }
            else
            {
                floorPoint = sourcePoint;
            }
            return floorFound;
        }

        public static Vector3 GetIntersectBoundary(Vector3 startPoint, Vector3 endPoint)
        {
            return GetIntersectBoundary(startPoint, endPoint, -1);
        }

        /// <summary>
        /// NavMesh.Raycast traces along the navmesh from startPoint toward endPoint and returns
        /// true when a navmesh edge or an area outside areaMask blocks it. The result is the
        /// blocking point, or startPoint (not endPoint) when nothing blocks the trace.
        /// </summary>
        public static Vector3 GetIntersectBoundary(Vector3 startPoint, Vector3 endPoint, int areaMask)
        {
            Vector3 intersectionPoint = startPoint;

            if (NavMesh.Raycast(startPoint, endPoint, out NavMeshHit hit, areaMask))
            {
                intersectionPoint = hit.position;
            }
            return intersectionPoint;
        }
    }
}
