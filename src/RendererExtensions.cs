/*
 * Combines the world-space bounds of several Renderers into one average center or one enclosing
 * Bounds, and reads a Renderer's material count through a non-public engine method. An empty array
 * or list gives a zero-size Bounds at the origin, and the center overloads then return just the
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Elnevel
{
    public static class RendererExtensions
    {
        /********************************************************************************/

        public static Vector3 GetBoundsCenter(this Renderer[] renderers)
        {
            // Same as the two-argument overload with no offset.
            return GetBoundsCenter(renderers, Vector3.zero);
        }

        /********************************************************************************/

        public static Vector3 GetBoundsCenter(this Renderer[] renderers, Vector3 offset)
        {
            // The result is the mean of the renderers' bounds centers, not the center of their
            // combined box: centers (0,0,0), (0,0,0) and (6,0,0) give (2,0,0), while the enclosing
            // box is centred at (3,0,0). Every entry must be non-null.
            Vector3 result = Vector3.zero;
            if (renderers.Length > 0)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    result += renderers[i].bounds.center;
                }

                result /= renderers.Length;
            }

            result += offset;
            return result;
        }

        /********************************************************************************/

        public static Bounds GetBounds(this Renderer[] renderers)
        {
            Bounds bounds = new Bounds();
            if (renderers.Length > 0)
            {
                if (renderers.Length > 0)
                {
                    // Seeding with the first renderer's bounds matters: a default Bounds is a
                    // zero-size box at the origin, and encapsulating into it would stretch the
                    // result to include the origin.
                    bounds = renderers[0].bounds;
                }

                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
            return bounds;
        }

        /********************************************************************************/

        public static Bounds GetBounds(this List<Renderer> renderers)
        {
            // List version of the array overload with the same first-renderer seeding; the count
            // is read once before the loop.
            Bounds bounds = new Bounds();

            int rendererCount = renderers.Count;
            if (rendererCount > 0)
            {
                bounds = renderers[0].bounds;
                for (int i = 1; i < rendererCount; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }

            return bounds;
        }

        /********************************************************************************/

        static readonly Func<Renderer, int> GetMaterialCountFunc = typeof(Renderer).GetMethod("GetMaterialCount", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Func<Renderer, int>)) as Func<Renderer, int>;

        /// <summary>
        /// The GetMaterialCountFunc delegate is bound once, when the class is initialized, to
        /// Renderer's non-public instance method of that name, so calls skip per-call reflection.
        /// Null is rejected here with ArgumentNullException before the delegate is invoked.
        /// </summary>
        public static int GetMaterialCount(this Renderer renderer)
        {
            if (renderer == null)
            {
                throw new ArgumentNullException(nameof(renderer));
            }

            return GetMaterialCountFunc(renderer);
        }

        /********************************************************************************/
    }
}
