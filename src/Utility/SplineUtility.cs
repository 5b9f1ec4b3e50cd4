/*
 * Evaluates a uniform Catmull-Rom curve and its t-derivative in polynomial form. At t = 0 the
 * curve is at p1 with tangent (p2 - p0)/2, and at t = 1 it is at p2 with tangent (p3 - p1)/2.
 */
using UnityEngine;

namespace Elnevel.Utility
{
    public static class SplineUtility
    {
        public static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;

            Vector3 result = 0.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
            return result;
        }

        public static Vector3 CatmullRomDerivative(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;

            Vector3 result = 0.5f * (-p0 + p2 + 2 * (2 * p0 - 5 * p1 + 4 * p2 - p3) * t + 3 * (-p0 + 3 * p1 - 3 * p2 + p3) * t2);
            return result;
        }
    }
}
