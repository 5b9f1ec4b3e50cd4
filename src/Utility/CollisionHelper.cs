/*
 * Box-collider geometry helpers: a test of a point against the collider's oriented box, and the
 * world positions of its eight corners. Both work in the collider's local space, using center and
 * half of size, and convert through its transform, so rotation and scale are honoured.
 */
using UnityEngine;

namespace Elnevel.Utility
{
    public static class CollisionHelper
    {
        /// <summary>
        /// Sign patterns for the eight corners: the first four lie at y = -1 and the last four at y
        /// = +1.
        /// </summary>
        static Vector3[] boxPointDimensions =
        {
        new Vector3( -1, -1, -1),
        new Vector3(  1, -1, -1),
        new Vector3(  1, -1,  1),
        new Vector3( -1, -1,  1),
        new Vector3( -1,  1, -1),
        new Vector3(  1,  1, -1),
        new Vector3(  1,  1,  1),
        new Vector3( -1,  1,  1)
        };
        public static bool IsPointWithinOABB (this BoxCollider box, Vector3 point)
        {
            //you only need to move the point relative to the collider
            point = box.transform.InverseTransformPoint(point) - box.center;

            // Comparisons are strict, so a point exactly on a face counts as outside. With size
            // (2,2,2) and center zero, local (0.99,0,0) is inside and (1,0,0) is not.
            float halfX = (box.size.x * 0.5f);
            float halfY = (box.size.y * 0.5f);
            float halfZ = (box.size.z * 0.5f);
            if (point.x < halfX && point.x > -halfX &&
               point.y < halfY && point.y > -halfY &&
               point.z < halfZ && point.z > -halfZ)
                return true;
            else
                return false;
        }

        static Vector3[] GetVertexPoints (this BoxCollider box)
        {
            Vector3[] vertexPoints = new Vector3[8];
            Vector3 point;
            Transform tr = box.transform;
            for (int i = 0; i < vertexPoints.Length; i++)
            {
                // Resolve directional point
                point = boxPointDimensions[i];
                // Scaling the unit sign by half the size places each corner. For size (2,1,2), the
                // sign (-1,-1,-1) becomes (-1,-0.5,-1) before the center is added.
                point.x *= box.size.x * 0.5f;
                point.y *= box.size.y * 0.5f;
                point.z *= box.size.z * 0.5f;

                // Calculate world point
                vertexPoints[i] = tr.TransformPoint((box.center + point));
            }
            return vertexPoints;
        }
    }
}
