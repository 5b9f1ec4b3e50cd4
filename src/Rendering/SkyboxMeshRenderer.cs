using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A component which renders a 3D skybox using a mesh.
    /// This component will be rendered last to act as a skybox.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class SkyboxMeshRenderer : MonoBehaviour
    {
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private float fogMultiplier = 1f;

        private void Start()
        {
            // A multiplier of exactly 1 is skipped, leaving the materials untouched.
            if (rendererGroup && fogMultiplier != 1f)
            {
                rendererGroup.SetMaterialFogMultiplier(fogMultiplier);
            }
        }
    }
}
