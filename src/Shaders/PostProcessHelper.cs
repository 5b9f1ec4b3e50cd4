using System.IO;
using UnityEngine;

namespace Elnevel.Shaders
{
    /// <summary>
    /// <para>Post processing utility methods.</para>
    /// </summary>
    public static class PostProcessHelper
    {
        public const string shadersPath = "Shaders/";

        /// <summary>
        /// These flags are written by IsSupported but read nowhere.
        /// </summary>
        private static bool supportHDRTextures = false;
        private static bool supportDX11 = false;

        public static bool ImageEffectsSupport => true;

        public static bool HDRSupport => SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);

        /// <summary>
        /// Shader level 50 corresponds to shader model 5.0.
        /// </summary>
        public static bool DX11Support => SystemInfo.graphicsShaderLevel >= 50 && SystemInfo.supportsComputeShaders;

        /// <summary>
        /// Checks if the needs are satisfied.
        /// </summary>
        public static bool IsSupported(Camera camera, bool needHDR, bool needDepth)
        {
            // Both flags are refreshed on every call, whatever is requested.
            supportHDRTextures = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
            supportDX11 = SystemInfo.graphicsShaderLevel >= 50 && SystemInfo.supportsComputeShaders;

            if(needHDR)
            {
                supportHDRTextures = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);

                if(!supportHDRTextures)
                    return false;
            }

            if(needDepth)
            {
                if(!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
                    return false;

                // Checking for depth has a side effect: it makes the camera render a depth
                // texture.
                camera.depthTextureMode |= DepthTextureMode.Depth;
            }

            return true;
        }

        /// <summary>
        /// Loads a shader in the shaders folder with the resource path Shaders/[shaderType]/[shaderTag].
        /// </summary>
        /// <returns>The shader. or null if it is not found.</returns>
        public static Shader LoadShader(string shaderType, string shaderTag)
        {
            // The path is joined with forward slashes, as Resources.Load expects on every
            // platform.
            var shader = Resources.Load<Shader>(shadersPath + shaderType + "/" + shaderTag);
            return shader;
        }

        /// <summary>
        /// Creates a<see cref= "Material"/> using given <see cref="Shader"/>.
        /// </summary>
        /// <param name="shader">Shader to use for creating the material</param>
        /// <param name="targetMaterial">Optionally passed existing material to refresh if shader changed</param>
        public static Material CreateMaterial(Shader shader, Material targetMaterial)
        {
            if(!shader)
                return null;

            // An existing material is reused only if it already uses this shader, which avoids a
            // new allocation each call.
            if(shader.isSupported && targetMaterial && targetMaterial.shader == shader)
                return targetMaterial;

            if(shader.isSupported)
            {
                targetMaterial = new Material(shader);
                // DontSave keeps the runtime material out of scenes, so the caller must destroy
                // it.
                targetMaterial.hideFlags = HideFlags.DontSave;
                return targetMaterial;
            }

            return null;
        }
    }
}
