// Stand-in for the lightmap compositor's GIManager and CompositeLightmapResolutions (composited GI package used by RenderManager).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewBlood
{
    /// <summary>The size the composited lightmaps are built at, relative to the baked ones.</summary>
    public enum CompositeLightmapResolutions
    {
        Quarter,
        Half,
        Full,
        Double,
    }

    /// <summary>
    /// A scene's lightmap compositor. It holds the resolution set on it; nothing is composited or drawn here.
    /// </summary>
    public partial class GIManager : MonoBehaviour
    {
        [SerializeField] private CompositeLightmapResolutions resolution = CompositeLightmapResolutions.Full;

        /// <summary>Finds the compositor placed in the scene, if any; <paramref name="manager"/> is left as it was when none is.</summary>
        public static bool TryGetForScene(Scene scene, ref GIManager manager)
        {
            List<GIManager> found = new List<GIManager>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                root.GetComponentsInChildren(true, found);
                if (found.Count > 0)
                {
                    manager = found[0];
                    return true;
                }
            }
            return false;
        }

        public void SetResolution(CompositeLightmapResolutions resolution)
        {
            this.resolution = resolution;
        }
    }
}
