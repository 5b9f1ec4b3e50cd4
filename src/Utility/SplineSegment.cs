/*
 * Represents one Catmull-Rom segment running from p1 to p2, with p0 and p3 shaping its ends. The
 * constructor stores the points and the sample count and computes an approximate arc length.
 * Changing the public points later does not recompute that length.
 */
using UnityEngine;

namespace Elnevel.Utility
{
    public class SplineSegment
    {
        public Vector3 p0, p1, p2, p3;
        public float length;
        public int samples;

        public SplineSegment(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, int samples = 20)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
            this.samples = samples;

            CalculateLength();
        }

        private void CalculateLength()
        {
            // Sums straight chords between samples evenly spaced in t, starting from p1 at t = 0;
            // with 20 samples the step is 0.05. Chords never exceed the arc, and a sample count of
            // zero or less yields a length of 0.
            length = 0f;
            Vector3 prev = p1;
            for (int i = 1; i <= samples; i++)
            {
                float t = i / (float)samples;
                Vector3 point = SplineUtility.CatmullRom(p0, p1, p2, p3, t);
                length += Vector3.Distance(prev, point);
                prev = point;
            }
        }

        public Vector3 GetPosition(float t)
        {
            return SplineUtility.CatmullRom(p0, p1, p2, p3, t);
        }

        /// <summary>
        /// This is the derivative with respect to t, not with respect to distance along the curve.
        /// </summary>
        public Vector3 GetVelocity(float t)
        {
            return SplineUtility.CatmullRomDerivative(p0, p1, p2, p3, t);
        }
    }
}
