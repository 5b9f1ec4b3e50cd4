/*
 * Writes a render queue value onto the renderer's shared material at Start and whenever the value
 * is edited in the inspector.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    [RequireComponent(typeof(Renderer))]
    public class SetRenderQueue : MonoBehaviour
    {
        public int renderQueue = 3000;
        private Renderer r;

#region Management
        void Start()
        {
            UpdateQueue();
        }

        void OnValidate()
        {
            UpdateQueue();
        }

        void UpdateQueue()
        {
            r = GetComponent<Renderer>();
            if (r && r.sharedMaterial)
            {
                // The shared material is changed, so every renderer that uses it gets the same
                // queue.
                r.sharedMaterial.renderQueue = renderQueue;
            }
        }
#endregion
    }
}
