using UnityEngine;

namespace Elnevel.Shaders
{
    ///<summary>Generic controller for post processing effects.</summary>
    public class PostProcessController : MonoBehaviour
    {
        /// <summary>
        /// Holds references only and applies no settings.
        /// </summary>
        public BrightnessContrastGamma brightnessContrastGamma;
        public BloomRenderer bloom;
    }
}
