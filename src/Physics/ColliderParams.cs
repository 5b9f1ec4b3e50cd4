/*
 * Serializable bundle of collider adjustments that ColliderController.SetParameters applies in one
 * call.
 */
using UnityEngine;

namespace Elnevel.Physics
{
    [System.Serializable]
    public struct ColliderParams
    {
        /// <summary>
        /// Seconds over which PositionOffset is eased; zero or less applies it at once. The scale
        /// fields are multipliers, so any left at their zero default shrink that dimension to zero.
        /// </summary>
        [SerializeField]
        private float duration;
        [SerializeField]
        private Vector3 positionOffset;
        [SerializeField]
        private Vector3 centerOffset;
        [SerializeField]
        private Vector3 sizeOffset;
        [SerializeField]
        private Vector3 sizeScale;
        [SerializeField]
        private float radiusScale;
        [SerializeField]
        private float heightOffset;
        [SerializeField]
        private float heightScale;

        public float Duration => duration;
        public Vector3 PositionOffset => positionOffset;
        public Vector3 CenterOffset => centerOffset;
        public Vector3 SizeOffset => sizeOffset;
        public Vector3 SizeScale => sizeScale;
        public float RadiusScale => radiusScale;
        public float HeightOffset => heightOffset;
        public float HeightScale => heightScale;
    }
}
