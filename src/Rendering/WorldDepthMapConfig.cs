/*
 * A baked world depth map is saved in an asset as raw texel bytes together with its horizontal and
 * vertical bounds. Create reads a render texture back from the GPU, waits for the result, and
 * takes ownership of that texture. ApplyShaderProperties rebuilds a Texture2D from the stored
 * bytes and publishes it, along with the bounds, as global shader properties.
 */
using System;
using UnityEngine;

namespace Elnevel.Rendering
{
    [Serializable]
    public class WorldDepthMapConfig : ScriptableObject
    {
        private static readonly int shaderWorldDepthMapTexID = Shader.PropertyToID("_WorldDepthMapTex");
        private static readonly int shaderWorldDepthMapBoundsID = Shader.PropertyToID("_WorldDepthMapBounds");
        private static readonly int shaderWorldDepthMapVerticalBoundsID = Shader.PropertyToID("_WorldDepthMapVerticalBounds");

        /// <summary>
        /// Raw RGFloat data: two 32-bit floats per texel, so the length is width times height times
        /// 8.
        /// </summary>
        [HideInInspector] [SerializeField] private byte[] textureBytes;
        [SerializeField] private Vector2Int textureSize;
        [SerializeField] private Vector4 xzBounds;
        [SerializeField] private Vector2 yBounds;

        [NonSerialized] private Texture2D texture;

        public static WorldDepthMapConfig Create(RenderTexture rt, Vector4 xzBounds, Vector2 yBounds)
        {
            var config = ScriptableObject.CreateInstance<WorldDepthMapConfig>();

            if (rt != null)
            {
                var newTexture = new Texture2D(rt.width, rt.height, TextureFormat.RGFloat, false);

                var request = UnityEngine.Rendering.AsyncGPUReadback.Request(rt, 0, null);
                // Blocks until the GPU readback finishes, so Create stalls the caller.
                request.WaitForCompletion();

                newTexture.LoadRawTextureData(request.GetData<byte>());
                newTexture.Apply();

                config.textureBytes = newTexture.GetRawTextureData();
                config.textureSize = new Vector2Int(newTexture.width, newTexture.height);

                GameObject.DestroyImmediate(newTexture);
                // The render texture passed in is released and destroyed here, so callers must not
                // use it afterwards.
                rt.Release();
                GameObject.DestroyImmediate(rt);
            }

            config.xzBounds = xzBounds;
            config.yBounds = yBounds;

            return config;
        }

        public void FreeResources()
        {
            if (texture != null)
            {
                GameObject.DestroyImmediate(texture);
            }
        }

        public void ApplyShaderProperties()
        {
            // Every call builds a fresh texture and destroys the previous one, so repeated calls
            // do not leak.
            CreateTexture();

            Shader.SetGlobalTexture(shaderWorldDepthMapTexID, texture);
            Shader.SetGlobalVector(shaderWorldDepthMapBoundsID, xzBounds);
            Shader.SetGlobalVector(shaderWorldDepthMapVerticalBoundsID, yBounds);
        }

        private void CreateTexture()
        {
            if (texture != null)
            {
                GameObject.DestroyImmediate(texture);
            }

            texture = new Texture2D(textureSize.x, textureSize.y, TextureFormat.RGFloat, false);
            texture.LoadRawTextureData(textureBytes);
            texture.Apply();
        }
    }
}
