/*
 * Helpers for reparenting without changing local scale, mapping points and Bounds between local
 * and world space, walking up the parent chain for a component, and converting a transform's pose
 * from Blender axes. TransformBounds and InverseTransformBounds both delegate to the
 * Bounds.Transform extension. That extension maps a box through a matrix and returns an
 * axis-aligned box enclosing the result.
 */
using UnityEngine;

namespace Elnevel
{
    public static class TransformExtensions
    {
        /********************************************************************************/

        public static void SetParentUnscaled(this Transform transform, Transform parent)
        {
            // SetParent keeps the world pose by default and so rewrites localScale; restoring it
            // keeps the local scale instead. Example: a child with localScale 1 moved under a
            // parent scaled 2 would get 0.5, and here keeps 1, appearing twice as large.
            Vector3 scale = transform.localScale;
            transform.SetParent(parent);
            transform.localScale = scale;
        }

        /********************************************************************************/

        public static void SetParentUnscaled(this Transform transform, Transform parent, bool worldPositionStays)
        {
            // When worldPositionStays is false the engine already keeps local values, so the
            // restore only changes anything when it is true.
            Vector3 scale = transform.localScale;
            transform.SetParent(parent, worldPositionStays);
            transform.localScale = scale;
        }

        /********************************************************************************/

        /// <summary>
        /// Transforms position from local space to world space, ignoring scale.
        /// </summary>
        public static Vector3 TransformPointUnscaled(this Transform transform, Vector3 position)
        {
            // The matrix uses the world position and rotation with unit scale, so any scale on the
            // transform or its parents is ignored: at position (10,0,0) with no rotation and scale
            // 3, local (1,0,0) maps to (11,0,0) rather than (13,0,0).
            Matrix4x4 matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            return matrix.MultiplyPoint3x4(position);
        }

        /// <summary>
        /// Transforms position from world space to local space, ignoring scale.
        /// </summary>
        public static Vector3 InverseTransformPointUnscaled(this Transform transform, Vector3 position)
        {
            Matrix4x4 matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            // The inverse is computed on every call and maps the world point back through the same
            // unscaled frame.
            matrix = matrix.inverse;
            return matrix.MultiplyPoint3x4(position);
        }

        /********************************************************************************/

        /// <summary>
        /// Transforms the bounds with world position/rotation/scale.
        /// </summary>
        public static Bounds TransformBounds(this Transform transform, Bounds bounds)
        {
            // The box is mapped through the local-to-world matrix, so the result encloses the
            // rotated box.
            Bounds result = bounds.Transform(transform.localToWorldMatrix);
            return result;
        }

        /********************************************************************************/

        public static bool TryGetComponentInDeepParent<T>(this Transform transform, out T component, int maxRecursions) where T : Component
        {
            // maxRecursions counts extra levels above the direct parent: 0 checks only the parent,
            // 2 checks up to three ancestors. The transform's own GameObject is never checked.
            if (transform.parent)
            {
                if (transform.parent.TryGetComponent<T>(out component))
                {
                    return true;
                }
                else 
                {
                    if (maxRecursions > 0)
                    {
                        return transform.parent.TryGetComponentInDeepParent<T>(out component, maxRecursions - 1);
                    }
                }
            }
            component = null;
            return false;
        }

        /********************************************************************************/

        public static Bounds Transform(this Bounds bounds, Matrix4x4 transformMatrix)
        {
            // The first three columns are the box's local axes after rotation and scale;
            // translation sits in the fourth column and affects only the center.
            Vector3 v0 = transformMatrix.GetColumn(0);
            Vector3 v1 = transformMatrix.GetColumn(1);
            Vector3 v2 = transformMatrix.GetColumn(2);

            Vector3 xv = v0 * (bounds.extents.x);
            Vector3 yv = v1 * (bounds.extents.y);
            Vector3 zv = v2 * (bounds.extents.z);

            // Each world-axis half-size is the sum of the absolute projections of the three scaled
            // axes, doubled to a full size. Example: a 90 degree turn about Y with extents (2,1,1)
            // gives xv (0,0,-2), yv (0,1,0) and zv (1,0,0), so the size is (2,2,4); at 45 degrees
            // the box grows to enclose the rotated corners.
            float xr = (Mathf.Abs(xv.x) + Mathf.Abs(yv.x) + Mathf.Abs(zv.x)) * 2f;
            float yr = (Mathf.Abs(xv.y) + Mathf.Abs(yv.y) + Mathf.Abs(zv.y)) * 2f;
            float zr = (Mathf.Abs(xv.z) + Mathf.Abs(yv.z) + Mathf.Abs(zv.z)) * 2f;

            return new Bounds()
            {
                center = transformMatrix.MultiplyPoint(bounds.center),
                size = new Vector3(xr, yr, zr),
            };
        }

        /********************************************************************************/

        /// <summary>
        /// Inversely transforms the bounds with world position/rotation/scale.
        /// </summary>
        public static Bounds InverseTransformBounds(this Transform transform, Bounds bounds)
        {
            // As in TransformBounds, the box is mapped through the matrix, so the result is an
            // enclosing box.
            Bounds result = bounds.Transform(transform.worldToLocalMatrix);
            return result;
        }

        /********************************************************************************/

        public static Vector3 ConvertPositionFromBlenderCoordinate(this Transform transform)
        {
            // Reads the world position without changing the transform and returns (x, z, -y):
            // (1,2,3) becomes (1,3,-2).
            Vector3 local = transform.position;
            float y = local.y;
            float z = local.z;
            local.y = z;
            local.z = -y;
            return local;
        }

        /********************************************************************************/

        public static Quaternion ConvertRotationFromBlenderCoordinate(this Transform transform)
        {
            // The 90 degree turn about X is multiplied on the right, so it is applied in the
            // object's local frame before its current rotation.
            return transform.rotation * Quaternion.Euler(90, 0, 0);
        }

        /********************************************************************************/

        public static Vector3 ConvertScaleFromBlenderCoordinate(this Transform transform)
        {
            // Uses localScale, unlike the position conversion above, which reads the world
            // position; the transform itself is not modified.
            Vector3 localScale = transform.localScale;
            float y = localScale.y;
            float z = localScale.z;
            localScale.y = z;
            // Only y and z are swapped; no component is negated, so the object is not mirrored.
            localScale.z = y;
            return localScale;
        }
    }
}
