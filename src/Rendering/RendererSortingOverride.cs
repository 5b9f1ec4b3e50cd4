/*
 * Applies one sorting layer ID and order to every renderer on this object and its children,
 * collected once in Awake. Calling Apply again writes the current field values, but renderers
 * added after Awake are not included.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class RendererSortingOverride : MonoBehaviour
    {
        public int sortingLayerID;
        public int sortingOrder;

        private Renderer[] renderers;

        private void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>();
            Apply();
        }

        public void Apply()
        {
            foreach (Renderer renderer in renderers)
            {
                renderer.sortingLayerID = sortingLayerID;
                renderer.sortingOrder = sortingOrder;
            }
        }
    }
}
