/*
 * Reads and writes the main texture's tiling and offset on a MaterialPropertyBlock through the
 * packed _MainTex_ST vector, whose xy holds scale and zw holds offset.
 */
using UnityEngine;

namespace Elnevel
{
    public static class MaterialPropertyBlockExtensions
    {
        public static Vector2 GetMainTextureOffset(this MaterialPropertyBlock block)
        {
            Vector4 v = block.GetVector(MainTex_ST);
            return new Vector2(v.z, v.w);
        }

        public static void SetMainTextureOffset(this MaterialPropertyBlock block, Vector2 offset)
        {
            // Setters read the current vector first and change only their half, so setting the
            // offset keeps the scale already stored, and vice versa.
            Vector4 v = block.GetVector(MainTex_ST);
            v.z = offset.x;
            v.w = offset.y;
            block.SetVector(MainTex_ST, v);
        }

        public static Vector2 GetMainTextureScale(this MaterialPropertyBlock block)
        {
            // The implicit Vector4 to Vector2 conversion keeps x and y, which hold the scale.
            return block.GetVector(MainTex_ST);
        }

        public static void SetMainTextureScale(this MaterialPropertyBlock block, Vector2 scale)
        {
            Vector4 v = block.GetVector(MainTex_ST);
            v.x = scale.x;
            v.y = scale.y;
            block.SetVector(MainTex_ST, v);
        }

        /// <summary>
        /// The property ID is cached so each call avoids a lookup by name.
        /// </summary>
        static readonly int MainTex_ST = Shader.PropertyToID("_MainTex_ST");
    }
}
