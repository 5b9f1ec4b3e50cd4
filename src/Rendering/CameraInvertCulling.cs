using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Flips face culling while its camera renders. A mirror camera needs it because its
    /// reflected projection turns every triangle's winding around.
    /// </summary>
    public class CameraInvertCulling : MonoBehaviour
    {
        private void OnPreRender()
        {
            GL.invertCulling = true;
        }

        private void OnPostRender()
        {
            GL.invertCulling = false;
        }
    }
}
