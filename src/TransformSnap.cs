using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Snaps a target transform's position and rotation to the calling transform or to an aim target.
    /// </summary>
    public class TransformSnap : GameLoopComponent
    {
        [Header("Snap")]

        [SerializeField]
        private bool applyOnStart;

        [SerializeField]
        private Transform target;

        [SerializeField]
        private AimTarget aimTarget;

        [SerializeField]
        private bool applyOnUpdate;

        /// <summary>
        /// Called by Unity before the first frame update.
        /// </summary>
        private void Start()
        {
            if (applyOnStart)
            {
                Apply();
            }
        }

        /// <summary>
        /// Updates the component every frame.
        /// </summary>
        /// <param name="deltaTime"> The time elapsed since the last frame. </param>
        protected override void OnUpdate(float deltaTime)
        {
            if (applyOnUpdate)
            {
                Apply();
            }
        }

        /// <summary>
        /// Sets the target transform to snap to.
        /// </summary>
        /// <param name="target"> The transform to set as the target. </param>
        public void SetTarget(Transform target)
        {
            this.target = target;
        }

        /// <summary>
        /// Snaps the specified target transform to the position and rotation.
        /// </summary>
        /// <param name="target"> The transform to snap. </param>
        public void Apply(Transform target)
        {
            SetTarget(target);
            Apply();
        }

        /// <summary>
        /// Snaps the set target transform to the position and rotation.
        /// </summary>
        public void Apply()
        {
            // A null target makes Apply do nothing, including skipping initialization.
            if (target == null)
            {
                return;
            }

            // Apply may be called before the game loop has initialized this component, for example
            // from Start or an outside caller, so tr is made ready here.
            TryInitialize();

            Vector3 position;
            Quaternion rotation;

            // An aim target, when assigned, takes priority over this transform's own pose.
            if (aimTarget)
            {
                position = aimTarget.TargetPoint;
                rotation = aimTarget.TargetRotation;
            }
            else
            {
                position = tr.position;
                rotation = tr.rotation;
            }


            // World space is used, so the target matches even under a different parent.
            target.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Determines if the component should sleep.
        /// </summary>
        /// <returns> True if the component should sleep. False otherwise. </returns>
        protected override bool ShouldSleep()
        {
            // With no target or no per-update snapping there is nothing to do each frame, so the
            // component may sleep.
            if (target == null || !applyOnUpdate)
            {
                return true;
            }

            return false;
        }
    }
}
