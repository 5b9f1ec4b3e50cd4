/*
 * A serializable, read-only record of a light change: which light index it targets, the flags to
 * apply, and whether to apply them instantly.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    [System.Serializable]
    public struct LightSourceEvent
    {
        [SerializeField] private int lightIndex;
        // Flags
        [SerializeField, EnumMask] private LightSourceFlags lightFlags;
        // Settings
        [SerializeField] private bool instantApply;


        public int LightIndex => lightIndex;
        public LightSourceFlags LightFlags => lightFlags;
        public bool InstantApply => instantApply;
    }
}
