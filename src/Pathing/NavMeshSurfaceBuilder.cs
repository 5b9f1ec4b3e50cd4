/*
 * Rebuilds navigation meshes on demand: Build gathers NavMeshSurface components either from the
 * whole loaded scene or only from this object and its children, then bakes each one.
 */
using UnityEngine;
using Unity.AI.Navigation;

namespace Elnevel.Pathing
{
    public class NavMeshSurfaceBuilder : MonoBehaviour
    {
        private NavMeshSurface[] navMeshSurfaces;

        [SerializeField]
        private bool includeAllNavmeshesInLevel;

        public void Build()
        {
            // Both lookups skip inactive objects, so disabled surfaces are not rebuilt.
            navMeshSurfaces = includeAllNavmeshesInLevel ? FindObjectsOfType<NavMeshSurface>() : GetComponentsInChildren<NavMeshSurface>();
            if (navMeshSurfaces == null)
                return;
            int length = navMeshSurfaces.Length;
            if (length <= 0)
                return;
            for (int index = 0; index < length; ++index)
                navMeshSurfaces[index].BuildNavMesh();
        }
    }
}
