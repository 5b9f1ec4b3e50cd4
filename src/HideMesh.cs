/*
 * Turns off the required MeshRenderer in Awake, so the mesh stays in the scene but is not drawn.
 */
using UnityEngine;

namespace Elnevel
{
    [RequireComponent(typeof(MeshRenderer))]
    public class HideMesh : MonoBehaviour
    {
        MeshRenderer meshRenderer;

        private void Awake()
        {
            meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer)
            {
                meshRenderer.enabled = false;
            }
        }
    }
}
