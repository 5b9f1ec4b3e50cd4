using UnityEngine;

namespace Elnevel.Utility
{
    public static class SkinnedMeshRendererExtensions
    {
        /// <summary>
        /// A single shared mesh is reused for every bake. Two bakes at once would overwrite each
        /// other's data.
        /// </summary>
        private static Mesh helperMesh;

        /// <summary>
        /// The mesh is recreated when the subsystems register, so it also exists after a domain
        /// reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void InitializeHelperMesh()
        {
            helperMesh = new Mesh();
        }

        /// <summary>
        /// Bounds of the current skinned pose, in the space BakeMesh writes to.
        /// </summary>
        public static Bounds CalculateSkinnedMeshBounds(this SkinnedMeshRenderer renderer) {
            renderer.BakeMesh(helperMesh);
            helperMesh.RecalculateBounds();
            return helperMesh.bounds;
        }

        /// <summary>
        /// Recalculates <b>localBounds</b> of a SkinnedMeshRenderer, as it doesn't do that on its own.
        /// </summary>
        /// <param name="renderer"><see cref="SkinnedMeshRenderer"/>The skinned mesh renderer to apply the recalculation to.</param>
        public static void RecalculateBounds(this SkinnedMeshRenderer renderer)
        {
            // cache original state
            bool originalState = renderer.updateWhenOffscreen;

            // set cache updating offscreen to true
            renderer.updateWhenOffscreen = true;

            // get cached local bounds
            Bounds localBounds = renderer.localBounds;

            // revert back to original state
            renderer.updateWhenOffscreen = originalState;

            // assign cached bounds as the new local bounds
            renderer.localBounds = localBounds;
        }
    }
}
