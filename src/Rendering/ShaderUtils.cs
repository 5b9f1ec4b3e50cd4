using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Switches a material built on the standard shader between its blend modes at runtime, the
    /// way the material inspector does.
    /// </summary>
    public static class ShaderUtils
    {
        public enum BlendMode
        {
            Fade
        }

        private static readonly int srcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int dstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int zWriteId = Shader.PropertyToID("_ZWrite");

        /// <summary>
        /// Fade blends by alpha over what is behind, writes no depth and draws in the transparent
        /// queue.
        /// </summary>
        public static void ChangeRenderMode(Material material, BlendMode blendMode)
        {
            switch (blendMode)
            {
                case BlendMode.Fade:
                    material.SetInt(srcBlendId, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetInt(dstBlendId, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt(zWriteId, 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
            }
        }
    }
}
