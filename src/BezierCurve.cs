/*
 * Evaluates a cubic Bezier curve and samples it at evenly spaced parameters. The default
 * constructor makes four zero points. The array constructor keeps a reference to the array it is
 * given, so later edits to that array change the curve.
 */
using UnityEngine;

namespace Elnevel
{
    public class BezierCurve
    {
        [SerializeField] Vector3[] points;

        public BezierCurve()
        {
            points = new Vector3[4];
        }

        public BezierCurve(Vector3[] points)
        {
            this.points = points;
        }

        public Vector3 StartPosition
        {
            get => points[0];
            set => points[0] = value;
        }

        public Vector3 EndPosition
        {
            get => points[^1];
            set => points[^1] = value;
        }

        public Vector3 GetSegment(float time)
        {
            time = Mathf.Clamp01(time);
            float oneMinusTime = 1f - time;
            // Bernstein form that weights points[0] to points[3]. A time of 0 returns points[0]
            // exactly and 1 returns points[3]; out-of-range times are clamped to those ends.
            return oneMinusTime * oneMinusTime * oneMinusTime * points[0] +
                3f * oneMinusTime * oneMinusTime * time * points[1] +
                3f * oneMinusTime * time * time * points[2] +
                time * time * time * points[3];
        }
        
        public Vector3[] GetSegments(int subdivisions)
        {
            Vector3[] segments = new Vector3[subdivisions];

            for (int i = 0; i < subdivisions; i ++)
            {
                // i / n never reaches 1, so the end point is never sampled. With 4 subdivisions
                // the times are 0, 0.25, 0.5 and 0.75.
                float time = (float)i / (float)subdivisions;
                segments[i] = GetSegment(time);
            }
            return segments;
        }

        /// <summary>
        /// Fills an array the caller supplies, which must hold at least subdivisions entries.
        /// </summary>
        public void GetSegments(int subdivisions, Vector3[] segments)
        {
            for (int i = 0; i < subdivisions; i ++)
            {
                float time = (float)i / (float)subdivisions;
                segments[i] = GetSegment(time);
            }
        }
    }
}
