/*
 * Runtime path state for a flying critter. It builds a point list from a start position and
 * waypoints, optionally builds four-control-point spline segments through them, and tracks
 * progress along the path. Progress is held as a fraction of the whole path, which
 * UpdatePathProgress maps back to a segment index and a local fraction using each segment's share
 * of the total length. IncrementPathProgress instead steps the index by one for point-to-point
 * movement. The copy constructor rebuilds points from the source's raw waypoints, optionally
 * reversed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Utility;

namespace Elnevel.AI
{
    [Serializable]
    public class AICritterFlightPathInfo
    {
        /// <summary>
        /// rawPoints are the waypoints as given. points has the start position inserted or snapped
        /// in, and may be reversed.
        /// </summary>
        Vector3[] rawPoints;
        Vector3[] points;

        /// <summary>
        /// Built only by GenerateSplineSegments; UpdatePathProgress and TryGetCurrentSegment need
        /// it to exist.
        /// </summary>
        List<SplineSegment> segments;
        float totalLength = 0f;

        bool useSplines;

        // Runtime state
        int currentSegmentIndex = 0;
        float segmentProgress = 0f; // 0..1 within current segment
        float totalPathProgress = 0f; // 0..1 total along whole path

        bool faceEndPointDirection;
        Quaternion endPointRotation;
        AICritterPathEndBehaviour pathEndBehaviour;

        public bool UseSplines => useSplines;
        public float TotalLength => totalLength;
        public Vector3[] RawPoints => rawPoints;
        public Vector3[] Points => points;
        /// <summary>
        /// Spline mode has one segment per consecutive pair of points, while linear mode counts the
        /// points themselves; for example, 4 points give 3 spline segments or 4 linear steps.
        /// </summary>
        public int SegmentCount => useSplines ? segments.Count : points.Length;
        public int PathPointCount => points.Length;

        public int CurrentSegmentIndex => currentSegmentIndex;
        public float SegmentProgress => segmentProgress;
        public float TotalPathProgress => totalPathProgress;
        public bool FaceEndPointDirection => faceEndPointDirection;
        public Quaternion EndPointRotation => endPointRotation;
        public AICritterPathEndBehaviour PathEndBehaviour => pathEndBehaviour;

        public AICritterFlightPathInfo(Vector3 startPosition, Vector3[] pathPoints, bool faceEndPointDirection, AICritterPathEndBehaviour pathEndBehaviour, bool useSplines)
        {
            rawPoints = pathPoints;
            points = ProcessPathPoints(startPosition, rawPoints, false);
            // Splines need more than two points, so a start plus one waypoint is flagged as
            // linear.
            this.useSplines = useSplines && points.Length > 2;
            currentSegmentIndex = 0;
            segmentProgress = 0f;
            totalPathProgress = 0f;
            this.faceEndPointDirection = faceEndPointDirection;
            this.pathEndBehaviour = pathEndBehaviour;

            if (useSplines)
            {
                GenerateSplineSegments();
            }
        }

        public AICritterFlightPathInfo(Vector3 startPosition, AICritterFlightPathInfo pathInfo, bool invert)
        {
            // Built from the source's raw waypoints, not its processed points, so the new start
            // position replaces the old one before any reversal.
            rawPoints = pathInfo.rawPoints;
            points = ProcessPathPoints(startPosition, rawPoints, invert);
            useSplines = pathInfo.useSplines && points.Length > 2;
            currentSegmentIndex = 0;
            segmentProgress = 0f;
            totalPathProgress = 0f;
            faceEndPointDirection = pathInfo.faceEndPointDirection;
            pathEndBehaviour = pathInfo.pathEndBehaviour;

            if (useSplines)
            {
                GenerateSplineSegments();
            }
        }

        public AICritterFlightPathInfo(Vector3 startPosition, AICritterFlightPathParameters pathParameters, bool useSplines)
        {
            rawPoints = pathParameters.GetPathPoints();
            points = ProcessPathPoints(startPosition, rawPoints, false);
            this.useSplines = useSplines && points.Length > 2;
            currentSegmentIndex = 0;
            segmentProgress = 0f;
            totalPathProgress = 0f;
            faceEndPointDirection = pathParameters.faceEndpointDirection;
            pathEndBehaviour = pathParameters.pathEndBehaviour;
            endPointRotation = pathParameters.GetEndPointDirection();

            if (useSplines)
            {
                GenerateSplineSegments();
            }
        }

        /// <summary>
        /// Restores a saved state. The points are taken as already processed, and the progress
        /// values are used as given, with no clamping.
        /// </summary>
        public AICritterFlightPathInfo(Vector3[] rawPoints, Vector3[] points, int currentSegmentIndex, float segmentProgress, float totalPathProgress, bool faceEndPointDirection, AICritterPathEndBehaviour pathEndBehaviour, Quaternion endPointRotation, bool useSplines)
        {
            this.rawPoints = rawPoints;
            this.points = points;
            this.useSplines = useSplines;
            this.currentSegmentIndex = currentSegmentIndex;
            this.segmentProgress = segmentProgress;
            this.totalPathProgress = totalPathProgress;
            this.faceEndPointDirection = faceEndPointDirection;
            this.pathEndBehaviour = pathEndBehaviour;
            this.endPointRotation = endPointRotation;

            if (useSplines)
            {
                GenerateSplineSegments();
            }
        }

        /// <summary>
        /// pathPoints must hold at least one point. If the start lies within about 0.32 of point 0
        /// (squared distance under 0.1), point 0 is snapped to the start in a copy of the given array
        /// and that copy is used. Otherwise the start is put in front, so 3 waypoints become 4
        /// points.
        /// </summary>
        Vector3[] ProcessPathPoints(Vector3 startPosition, Vector3[] pathPoints, bool invert)
        {
            Vector3[] processedPoints;
            // Check to see if start position and point 0 are the same and don't add if so
            if ((startPosition - pathPoints[0]).sqrMagnitude < 0.1f)
            {
                // The array is cloned so snapping point 0 does not write into the caller's array,
                // which may be another path's rawPoints.
                processedPoints = (Vector3[])pathPoints.Clone();
                processedPoints[0] = startPosition;
            }
            else
            {
                processedPoints = new Vector3[pathPoints.Length + 1];
                processedPoints[0] = startPosition; // Add the first point to the list

                for (int i = 0; i < pathPoints.Length; i++)
                {
                    processedPoints[i + 1] = pathPoints[i];
                }
            }

            // Reverse the points array
            if (processedPoints.Length > 1 && invert)
            {
                // Reversal happens after the start is inserted, so with invert the start ends up
                // last; for example, start S with waypoints A and B gives B, A, S.
                Array.Reverse(processedPoints);
            }

            return processedPoints;
        }

        void GenerateSplineSegments()
        {
            segments = new List<SplineSegment>();
            totalLength = 0f;

            // One segment per neighbouring pair. The outer control points come from
            // GetControlPoint, so the first and last segments still have a point on each side.
            for (int i = 0; i < points.Length - 1; i++)
            {
                Vector3 p0 = GetControlPoint(i - 1);
                Vector3 p1 = points[i];
                Vector3 p2 = points[i + 1];
                Vector3 p3 = GetControlPoint(i + 2);

                // Each segment's length is summed into totalLength, which UpdatePathProgress
                // divides by to get each segment's share.
                var segment = new SplineSegment(p0, p1, p2, p3, 20);
                segments.Add(segment);
                totalLength += segment.length;
            }
        }
        /// <summary>
        /// Provide "virtual" control points for ends so spline is smooth at endpoints.
        /// </summary>
        Vector3 GetControlPoint(int index)
        {
            if (index < 0)
            {
                // Mirror first two points
                Vector3 offset = points[1] - points[0];
                // For example, points[0] = (0,0,0) and points[1] = (1,0,0) give the virtual point
                // (-1,0,0).
                return points[0] - offset;
            }
            else if (index >= points.Length)
            {
                // Mirror last two points
                Vector3 offset = points[points.Length - 1] - points[points.Length - 2];
                return points[points.Length - 1] + offset;
            }
            else
            {
                return points[index];
            }
        }

        public bool IsOnLastSegment()
        {
            // Uses SegmentCount, so the spline and linear modes each use their own count.
            return currentSegmentIndex == (SegmentCount - 1);
        }

        public bool HasNextSegment()
        {
            return currentSegmentIndex < (SegmentCount - 1);
        }

        public bool TryGetCurrentSegment(out SplineSegment segment)
        {
            // segments must have been generated before this is called.
            if (currentSegmentIndex < segments.Count)
            {
                segment = segments[currentSegmentIndex];
                return true;
            }
            segment = null;
            return false;
        }

        public bool TryGetNextPoint(out Vector3 nextPoint)
        {
            // In linear mode the segment index doubles as the index of the target point, and index
            // 0 is the start position.
            if (currentSegmentIndex < points.Length)
            {
                nextPoint = points[currentSegmentIndex];
                return true;
            }

            nextPoint = default;
            return false;
        }

        public bool TryGetEndPoint(out Vector3 endPoint)
        {
            if (points.Length > 0)
            {
                endPoint = points[points.Length - 1];
                return true;
            }
            else
            {
                endPoint = default;
                return false;
            }
        }

        public void UpdatePathProgress(float normalizedSpeed)
        {
            // normalizedSpeed is a fraction of the whole path, not of a segment; for example, 0.1
            // per call finishes in ten calls whatever the segment lengths.
            totalPathProgress = Mathf.Clamp01(totalPathProgress + normalizedSpeed);

            // If we've done our sums right then we should exit here having finished the path
            if (totalPathProgress == 1f)
            {
                // At the end of the path the index is pinned to the last segment at full progress,
                // and the search is skipped.
                currentSegmentIndex = segments.Count - 1;
                segmentProgress = 1.0f;
                return;
            }

            // Otherwise, we're going to need to find out where on the path we are at this point in time
            float accumulatedLength = 0f;
            currentSegmentIndex = 0;
            // Walks the segments, summing each one's share of totalLength until the running share
            // reaches the progress. For example, lengths 2 and 6 give shares 0.25 and 0.75. A
            // progress of 0.5 passes the first segment, lands in the second, and gives local t =
            // (0.5 - 0.25) / 0.75 = 1/3.
            for (int i = 0; i < segments.Count; i++)
            {
                float segLength = segments[i].length;
                float segFraction = segLength / totalLength;
                if (totalPathProgress <= accumulatedLength + segFraction)
                {
                    currentSegmentIndex = i;

                    // local fraction within this segment
                    float segStart = accumulatedLength;
                    float segLocalT = (totalPathProgress - segStart) / segFraction;
                    // Clamped so rounding in the running sum cannot push the local fraction
                    // outside 0..1.
                    segmentProgress = Mathf.Clamp01(segLocalT);
                    break;
                }
                accumulatedLength += segFraction;
            }
        }

        public void IncrementPathProgress()
        {
            // Point-to-point stepping that leaves segmentProgress and totalPathProgress unchanged.
            currentSegmentIndex++; // Move to the next point.
        }

        public void ResetProgress()
        {
            currentSegmentIndex = 0;
            segmentProgress = 0f;
            totalPathProgress = 0f;
        }
    }
}
