using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Utility
{
    /// <summary>
    /// Triangle-plane tests for meshes. They treat the mesh as a convex hull in mesh-local space.
    /// </summary>
    public static class MeshHelper
    {
        /// <summary>
        /// Returns a list of planes from all triangles within the given mesh.
        /// </summary>
        public static HashSet<Plane> GetPlanes (this Mesh mesh)
        {
            HashSet<Plane> newPlanes = new HashSet<Plane>();
            // Get vertices to correctly make planes
            Vector3[] vertices = mesh.vertices;
            // Simplifies usage of triangles
            int[] tris = mesh.triangles;

            // Go trough every triangle 
            int triangles = tris.Length / 3;
            for (int i = 0; i < triangles; i++)
            {
                // Get points from the triangle
                Vector3 P1 = vertices[tris[i * 3 + 0]];
                Vector3 P2 = vertices[tris[i * 3 + 1]];
                Vector3 P3 = vertices[tris[i * 3 + 2]];

                // Create a plane
                Plane tempPlane = new Plane(P1, P2, P3);
                // IsPointWithin treats the positive side of any plane as outside.

                // Save it 
                newPlanes.Add(tempPlane);
            }
            return newPlanes;
        }

        /// <summary>
        /// Returns true if point is within the given set of planes.
        /// </summary>
        public static bool IsPointWithin (this HashSet<Plane> planes, Vector3 point)
        {
            Debug.Log("Locating point " + point);
            foreach (var plane in planes)
            {
                if (plane.GetSide(point))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Does the same test as GetPlanes with IsPointWithin, without allocating the set. tr is
        /// never read, so point must already be in mesh-local space.
        /// </summary>
        public static bool IsPointWithin(this Mesh mesh, Transform tr, Vector3 point)
        {
            // Get vertices to correctly make planes
            Vector3[] vertices = mesh.vertices;
            // Simplifies usage of triangles
            int[] tris = mesh.triangles;

            // Go trough every triangle 
            int triangles = tris.Length / 3;
            for (int i = 0; i < triangles; i++)
            {
                // Get points from the triangle
                Vector3 P1 = vertices[tris[i * 3 + 0]];
                Vector3 P2 = vertices[tris[i * 3 + 1]];
                Vector3 P3 = vertices[tris[i * 3 + 2]];

                // Create a plane
                Plane tempPlane = new Plane(P1, P2, P3);

                // Resolve whether point is within the mesh
                if (tempPlane.GetSide(point))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Retrieves correct submesh of triangle integer. 
        /// </summary>
        public static int GetSubmeshForTriangle(Mesh mesh, int triangle)
        {
            if (mesh.subMeshCount > 0)
            {
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    uint indexStart = mesh.GetIndexStart(i);
                    uint indexCount = mesh.GetIndexCount(i);
                    if (triangle >= indexStart && triangle < (indexStart + indexCount))
                    {
                        return i;
                    }
                }
            }

            return 0;
        }
    }
}
