/*
 * Bounds helpers: an inclusive point test on all three axes, and a union of renderer bounds
 * filtered by layer.
 */
using UnityEngine;

namespace Elnevel.Extensions
{
  public static class BoundsExtensions
  {
    public static bool Contains(this Bounds bounds, Vector3 position)
    {
      return position.x >= bounds.min.x && position.x <= bounds.max.x && (position.y >= bounds.min.y && position.y <= bounds.max.y) && position.z >= bounds.min.z && position.z <= bounds.max.z;
    }

    public static Bounds FindBounds(this MeshRenderer[] renderers, LayerMask allowedRenderers)
    {
      Bounds bounds = new Bounds();
      // An empty array, or one with no renderer on an allowed layer, yields a default Bounds of
      // zero size at the origin.
      if (renderers.Length == 0)
        return bounds;
      int index = 0;
      for (; index < renderers.Length; ++index)
      {
        if (LayerHelper.Contains(allowedRenderers, renderers[index].gameObject))
        {
          // Starting from the first allowed renderer keeps the origin out of the union; the second
          // loop begins at that same renderer, and encapsulating it again changes nothing.
          bounds = renderers[index].bounds;
          break;
        }
      }
      for (; index < renderers.Length; ++index)
      {
        if (LayerHelper.Contains(allowedRenderers, renderers[index].gameObject))
          bounds.Encapsulate(renderers[index].bounds);
      }
      return bounds;
    }
  }
}
