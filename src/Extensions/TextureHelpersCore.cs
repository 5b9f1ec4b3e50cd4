/*
 * Makes a CPU-readable copy of a texture by blitting it into a temporary render texture and
 * reading the pixels back, with a helper that picks the render texture format matching the source
 * format.
 */
using UnityEngine;

namespace Elnevel.Extensions
{
  public static class Texture2DExtensions
  {
    public static Texture2D ToReadable(this Texture2D self)
    {
      RenderTexture active = RenderTexture.active;
      // The temporary target matches the source size, has no depth buffer and is linear, so no
      // sRGB conversion is applied on the way through.
      RenderTexture temporary = RenderTexture.GetTemporary(self.width, self.height, 0, self.format.ToRenderTextureFormat(), RenderTextureReadWrite.Linear);
      Graphics.Blit(self, temporary);
      // ReadPixels reads from the active render texture, so the temporary one must be made active
      // first; the previous one is restored afterwards.
      RenderTexture.active = temporary;
      Texture2D texture2D = new Texture2D(self.width, self.height);
      texture2D.ReadPixels(new Rect(0.0f, 0.0f, self.width, self.height), 0, 0);
      // Apply uploads the pixels just read so the new texture can be used for rendering as well.
      texture2D.Apply();
      RenderTexture.active = active;
      RenderTexture.ReleaseTemporary(temporary);
      return texture2D;
    }
  }

  public static class TextureFormatExtensions
  {
    public static RenderTextureFormat ToRenderTextureFormat(this TextureFormat self)
    {
      switch (self)
      {
        case TextureFormat.ARGB32:
          return RenderTextureFormat.ARGB32;
        case TextureFormat.RGB565:
          return RenderTextureFormat.RGB565;
        case TextureFormat.ARGB4444:
          return RenderTextureFormat.ARGB4444;
        case TextureFormat.RGFloat:
          return RenderTextureFormat.RGFloat;
        case TextureFormat.RGHalf:
          return RenderTextureFormat.RGHalf;
        case TextureFormat.RFloat:
          return RenderTextureFormat.RFloat;
        case TextureFormat.RHalf:
          return RenderTextureFormat.RHalf;
        case TextureFormat.R8:
          return RenderTextureFormat.R8;
        case TextureFormat.BGRA32:
          return RenderTextureFormat.BGRA32;
        case TextureFormat.RG16:
          return RenderTextureFormat.RG16;
        // Formats without a direct counterpart fall back to the platform's default render texture
        // format.
        default:
          return RenderTextureFormat.Default;
      }
    }
  }
}
