/*
 * Holds the folder path constants, the camera, the depth shader, the blur material and the texel
 * density setting used when generating scene depth maps. It declares no methods.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class WorldDepthMapGenerator : MonoBehaviour
    {
        private static readonly int shaderBlurScaleID = Shader.PropertyToID("_BlurScale");
        private static readonly int shaderWorldDepthMapVerticalBoundsID = Shader.PropertyToID("_WorldDepthMapVerticalBounds");

        public const string FolderName = "SceneDepthMaps";
        public const string ParentFolderPath = "Assets/Game/Resources";
        /// <summary>
        /// Resolves to Assets/Game/Resources/SceneDepthMaps.
        /// </summary>
        public const string FolderPath = ParentFolderPath + "/" + FolderName;

        [SerializeField] private Camera cam;
        [SerializeField] private Shader worldDepthShader;
        [SerializeField] private Material worldDepthBlurMat;
        [SerializeField] private int texelsPerUnit = 1;
    }
}
