/*
 * Parents this object under a target transform, either at Start when applyOnStart is set or
 * whenever Attach is called. With keepPosition the world position is kept. Otherwise the object is
 * placed at positionOffset in the target's local space.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel {
    public class TransformAttach : MonoBehaviour {
        [SerializeField] private Transform target;
        [SerializeField] private bool applyOnStart;
        [SerializeField] private Vector3 positionOffset;
        [SerializeField] private bool keepPosition = true;

        private Transform tr;

        private void Awake() {
            tr = GetComponent<Transform>();
        }

        private void Start() {
            if (applyOnStart) {
                Attach(target);
            }
        }

        public void Attach(Transform target) {
            this.target = target;

            // A null target unparents the object to the scene root, and with keepPosition off the
            // offset is then applied in world space.
            tr.SetParent(target, keepPosition);

            if (!keepPosition) {
                tr.localPosition = positionOffset;
            }
        }
    }
}
