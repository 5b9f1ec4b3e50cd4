// Stand-in for JaldeVel.Helpers.SceneHelper (JaldeVel helpers package).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldeVel.Helpers
{
    /// <summary>Finds components anywhere under a scene's root objects, inactive ones included.</summary>
    public static partial class SceneHelper
    {
        /// <summary>The first component of type T in the scene, or null.</summary>
        public static T GetComponentInScene<T>(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                T[] found = root.GetComponentsInChildren<T>(true);
                if (found.Length > 0)
                {
                    return found[0];
                }
            }
            return default;
        }

        /// <summary>Every component of type T in the scene, root by root in hierarchy order.</summary>
        public static List<T> GetAllComponentsInScene<T>(Scene scene)
        {
            List<T> all = new List<T>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                all.AddRange(root.GetComponentsInChildren<T>(true));
            }
            return all;
        }
    }
}
