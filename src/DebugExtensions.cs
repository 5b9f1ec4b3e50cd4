/*
 * Draws the twelve edges of an axis-aligned Bounds box as debug lines in the Scene view, tinted
 * color and kept for duration seconds.
 */
using UnityEngine;

namespace Elnevel
{
    public static class DebugExtensions
    {
        /********************************************************************************/

        public static void DrawBounds(Bounds bounds, Color color, float duration)
        {
            // The four bottom corners at min.y are listed in order around the perimeter, so each
            // consecutive pair, plus p4 back to p1, forms one edge.
            Vector3 p1 = new Vector3(bounds.min.x, bounds.min.y, bounds.min.z);
            Vector3 p2 = new Vector3(bounds.max.x, bounds.min.y, bounds.min.z);
            Vector3 p3 = new Vector3(bounds.max.x, bounds.min.y, bounds.max.z);
            Vector3 p4 = new Vector3(bounds.min.x, bounds.min.y, bounds.max.z);

            Debug.DrawLine(p1, p2, color, duration);
            Debug.DrawLine(p2, p3, color, duration);
            Debug.DrawLine(p3, p4, color, duration);
            Debug.DrawLine(p4, p1, color, duration);

            // The top face repeats the same corner order at max.y, so each of p5 to p8 sits
            // directly above the bottom corner four places earlier.
            Vector3 p5 = new Vector3(bounds.min.x, bounds.max.y, bounds.min.z);
            Vector3 p6 = new Vector3(bounds.max.x, bounds.max.y, bounds.min.z);
            Vector3 p7 = new Vector3(bounds.max.x, bounds.max.y, bounds.max.z);
            Vector3 p8 = new Vector3(bounds.min.x, bounds.max.y, bounds.max.z);

            Debug.DrawLine(p5, p6, color, duration);
            Debug.DrawLine(p6, p7, color, duration);
            Debug.DrawLine(p7, p8, color, duration);
            Debug.DrawLine(p8, p5, color, duration);

            // The vertical edges join each bottom corner to the one above it, completing the box.
            Debug.DrawLine(p1, p5, color, duration);
            Debug.DrawLine(p2, p6, color, duration);
            Debug.DrawLine(p3, p7, color, duration);
            Debug.DrawLine(p4, p8, color, duration);
        }

        /********************************************************************************/
    }
}
