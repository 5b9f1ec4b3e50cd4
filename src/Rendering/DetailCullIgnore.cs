using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Tag object for renderers that shouldn't be culled
    /// </summary>
    [RequireComponent(typeof(Renderer))]
    public class DetailCullIgnore : MonoBehaviour { }
}
