/*
 * Flags a RendererGroup so that automatic shadow group collection keeps it or, when the flag is
 * off, skips it.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    [RequireComponent(typeof(RendererGroup))]
    public class SourceProjectorShadowModifier : MonoBehaviour
    {
        [SerializeField] private bool enableShadows;

        public bool EnableShadows => enableShadows;
    }
}
