using UnityEngine;

namespace Elnevel.Shaders
{
    /// <summary>
    /// The bloom pass on the main camera. PostProcessManager turns it on and off with the bloom
    /// setting.
    /// </summary>
    public class BloomRenderer : MonoBehaviour
    {
    }
}
