/*
 * Each frame, briefly detaches the object from its parent, resets the chosen position, rotation or
 * scale, and reattaches it while keeping the world transform. While detached, local values equal
 * world values. The reset therefore pins the object to the world origin, world identity rotation
 * or unit scale, whatever its parent does.
 */
using UnityEngine;

namespace Elnevel {
    public class TransformModifier : MonoBehaviour {
        public bool revertPosition;
        public bool revertRotation;
        public bool revertScale;

        private Transform tr;
        private Transform parentTr;

        private void Awake() {
            tr = GetComponent<Transform>();
        }

        private void Update() {
            parentTr = tr.parent;
            
            // Detaching first makes the local resets below act in world space.
            transform.SetParent(null);

            if (revertPosition) {
                tr.localPosition = Vector3.zero;
            }

            if (revertRotation) {
                tr.localRotation = Quaternion.identity;
            }

            if (revertScale) {
                tr.localScale = Vector3.one;
            }

            transform.SetParent(parentTr, true);
        }
    }
}
