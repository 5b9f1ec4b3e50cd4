using UnityEngine;

namespace Elnevel.Utility
{
    public static class Vector3Extensions
    {
        /// <summary>
        /// Magnitudes must match within Mathf.Approximately, and the directions must be within
        /// precision degrees. A zero vector normalizes to zero, so two zero vectors give a dot of 0
        /// and compare unequal.
        /// </summary>
        public static bool IsEqual(this Vector3 a, Vector3 b, float precision = 0.001f)
        {
            // if the magnitudes of two vectors are not equal
            // then they are not the same direction
            if (!Mathf.Approximately(a.magnitude, b.magnitude))
            {
                return false;
            }

            // store the precision as an angle
            float angle = Mathf.Cos(precision * Mathf.Deg2Rad);

            return Vector3.Dot(a.normalized, b.normalized) >= angle;
        }

        /// <summary>
        /// Picks each component independently between a and b. When they are equal, a comes back
        /// without touching Random.
        /// </summary>
        public static Vector3 RandomRange(this Vector3 a, Vector3 b)
        {
            Vector3 vec = a;
            if (a != b) {
                vec = new Vector3(Random.Range(a.x, b.x), Random.Range(a.y, b.y), Random.Range(a.z, b.z));
            }
            return vec;
        }
    }
}
