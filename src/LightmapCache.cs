/*
 * Copies the colour texture of each lightmap in LightmapSettings, passed through ToReadable, into
 * a static array that Lightmaps returns; the array stays null until StoreMaps runs.
 */
using UnityEngine;

namespace Elnevel
{
    public static class LightmapCache
    {
        private static Texture2D[] lightmapTex;

        public static Texture2D[] Lightmaps
        {
            get { return lightmapTex; }
        }

        public static void StoreMaps()
        {
            LightmapData[] lightmaps = LightmapSettings.lightmaps;
            // The array is replaced on every call, so with no lightmaps it becomes empty rather
            // than null.
            lightmapTex = new Texture2D[lightmaps.Length];
            if (lightmaps.Length != 0)
            {
                for (int i = 0; i < lightmaps.Length; i++)
                {
                    lightmapTex[i] = Elnevel.Extensions.Texture2DExtensions.ToReadable(lightmaps[i].lightmapColor);
                }
            }
        }
    }
}
