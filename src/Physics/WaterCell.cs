/*
 * Trigger cell that tracks the colliders currently inside it and forwards each first entry and
 * matching exit to its owning Water as a contact change. State is created lazily on the first
 * trigger event, so colliders arriving before SetOwner are still recorded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Physics {
    public class WaterCell : MonoBehaviour {
        private Water owner;
        private Collider col;
        /// <summary>
        /// The hash set gives fast duplicate checks, and the list keeps an indexable order for
        /// replaying contacts in SetOwner.
        /// </summary>
        private HashSet<Collider> colliderHash;
        private List<Collider> colliderList;
        public Water Owner => owner;

        public bool HasCollider => col != null;
        public Collider CellCollider => col;
        private bool HasInitialized { get; set; }
        private void Initialize() {
            colliderHash = new HashSet<Collider>();
            colliderList = new List<Collider>();
            col = GetComponent<Collider>();
            HasInitialized = true;
        }
        private bool TryInitialize() {
            if (!HasInitialized) {
                Initialize();
            }
            return HasInitialized;
        }
        public void SetOwner(Water water) {
            owner = water;
            // Replays only when state already exists; calling SetOwner again replays every current
            // collider as a new contact.
            if (HasInitialized && owner) {
                // We're already initialized -- fire off any on contact events.
                int count = colliderList.Count;
                if (count > 0) {
                    for (int i = 0; i < count; i++) {
                        owner.SetWaterContact(colliderList[i].gameObject, true);
                    }
                }
            }
        }
        private void OnTriggerEnter(Collider other) {
            TryInitialize();
            // A collider already recorded is ignored, so repeated enters report one contact, and
            // an exit is reported only for a recorded collider.
            if (!colliderHash.Contains(other)) {
                colliderHash.Add(other);
                colliderList.Add(other);
                if (owner) {
                    owner.SetWaterContact(other.gameObject, true);
                }
            }
        }
        private void OnTriggerExit(Collider other) {
            TryInitialize();
            if (colliderHash.Contains(other)) {
                colliderHash.Remove(other);
                colliderList.Remove(other);
                if (owner) {
                    owner.SetWaterContact(other.gameObject, false);
                }
            }
        }
    }
}
