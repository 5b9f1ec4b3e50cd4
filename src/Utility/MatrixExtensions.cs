using UnityEngine;

namespace Elnevel.Utility
{
    public static class MatrixExtensions
    {
        /// <summary>
        /// Applies the matrix to all components of the bounding box
        /// </summary>
        /// <returns>The multiplied bounds.</returns>
        /// <param name="matrix">Matrix4x4.</param>
        /// <param name="bounds">Bounds.</param>
        public static Bounds MultiplyBounds(this Matrix4x4 matrix, Bounds bounds) {
            // Size goes through MultiplyVector, so rotation or negative scale can produce negative
            // or skewed extents. The result is not an axis-aligned enclosure of the rotated box.
            return new Bounds() {
                center = matrix.MultiplyPoint3x4(bounds.center),
                size = matrix.MultiplyVector(bounds.size)
            };
        }
    }
}
