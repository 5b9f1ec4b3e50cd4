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
            // Size goes through the absolute values of the matrix, so rotation or negative scale keeps
            // extents non-negative. The result is an axis-aligned enclosure of the rotated box.
            return new Bounds() {
                center = matrix.MultiplyPoint3x4(bounds.center),
                size = new Vector3(
                    Mathf.Abs(matrix.m00) * bounds.size.x + Mathf.Abs(matrix.m01) * bounds.size.y + Mathf.Abs(matrix.m02) * bounds.size.z,
                    Mathf.Abs(matrix.m10) * bounds.size.x + Mathf.Abs(matrix.m11) * bounds.size.y + Mathf.Abs(matrix.m12) * bounds.size.z,
                    Mathf.Abs(matrix.m20) * bounds.size.x + Mathf.Abs(matrix.m21) * bounds.size.y + Mathf.Abs(matrix.m22) * bounds.size.z)
            };
        }
    }
}
