/*
 * Samples baked lightmap colour at a raycast hit. CacheLightmaps stores what ToReadable returns
 * for each scene lightmap's colour texture, indexed like LightmapSettings.lightmaps, and must run
 * before GetLightmapColor reads that array.
 */
using UnityEngine;
using Elnevel.Extensions;

namespace Elnevel.World.Lighting {
  public class LightmapManager {
    private Texture2D[] lightmapColors;
    private LightmapData[] lightmapArray;

    public void CacheLightmaps() {
      var lightmaps = LightmapSettings.lightmaps;

      lightmapColors = new Texture2D[lightmaps.Length];

      for(int i = 0; i < lightmaps.Length; i++) {
        var lightmap = lightmaps[i].lightmapColor;
        lightmapColors[i] = lightmap.ToReadable();
      }
    }
    public Color GetLightmapColor(RaycastHit hit) {
      var result = Color.black;

      var renderer = hit.collider.GetComponent<Renderer>();

      // Black is returned when the hit object has no Renderer, or its lightmapIndex is negative or
      // past the cached array.
      if(renderer == null || renderer.lightmapIndex < 0 || renderer.lightmapIndex > lightmapColors.Length - 1) {
        return result;
      }

      var lightmap = lightmapColors[renderer.lightmapIndex];

      var coord = hit.lightmapCoord;
      result = lightmap.GetPixelBilinear(coord.x, coord.y);

      return result;
    }
  }
}
