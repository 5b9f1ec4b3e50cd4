using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Dictactes the bounds of the light visibility tree.
    /// </summary>
    public class LightVisibilityAreaVolume : MonoBehaviour
    {
        private BoxCollider boxCollider;

        //+====================================================================+
        // Properties
        //+====================================================================+

        /// <summary>
        /// The collider associated with this volume.
        /// </summary>
        public BoxCollider BoxCollider => boxCollider;

        //+====================================================================+
        // Functions
        //+====================================================================+

        /// <summary>
        /// Returns the bounds of this volume.
        /// </summary>
        /// <returns>The bounds of this volume.</returns>
        public Bounds GetAreaBounds()
        {
            // TryGetComponent also caches the collider in the field, so BoxCollider stays null
            // until this method has been called once.
            if (TryGetComponent(out boxCollider))
            {
                return boxCollider.bounds;
            }
            // Without a box collider the transform's position and scale serve as centre and size,
            // so a scale of (100, 20, 100) gives a 100 by 20 by 100 area.
            return new Bounds(transform.position, transform.localScale);
        }
    }
}
