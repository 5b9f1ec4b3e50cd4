/*
 * Unity component that keeps serialized cell, resolution, neighbor and layer settings together
 * with a private LightVisibilityTree reference and exposes a Bake method.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class LightVisibilityTreeManager : MonoBehaviour
    {
        [SerializeField] private Vector3Int resolution;
        [SerializeField] private Vector3 cellSize;
        [SerializeField] private int neighborCount;
        [SerializeField] private LayerMask allowedRenderers;
        [SerializeField] private LayerMask blockLayer;

        private LightVisibilityTree tree;

        public void Bake()
        {
            
        }
    }
}
