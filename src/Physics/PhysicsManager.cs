/*
 * Runs Physics.SyncTransforms once on request: SetSyncTransform(true) enables the component, and
 * the next LateUpdate syncs, clears the flag and disables itself.
 */
using UnityEngine;

namespace Elnevel.Physics {
    public class PhysicsManager : GameBaseManager {
        private bool applySyncTransform;
        private Vector3 gravityDirection = new Vector3(0f, -1f, 0f);
        public Vector3 GravityDirection => gravityDirection;
        /// <summary>
        /// Reads Unity's global gravity, independent of the fixed GravityDirection above.
        /// </summary>
        public Vector3 GravityForce => UnityEngine.Physics.gravity;
        

        private void LateUpdate() {
            if (applySyncTransform) {
                UnityEngine.Physics.SyncTransforms();
                applySyncTransform = false;
                enabled = false;
            }
        }
        public void SetSyncTransform(bool value) {
            applySyncTransform = value;
            enabled = value;
        }
    }
}
