/*
 * Holds the Collider on its own object and a back-reference to the ClimbableEntity that owns it,
 * which that entity sets during its initialization.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class ClimbableCollider : MonoBehaviour
    {
        private ClimbableEntity owner;

        private Collider collider;

        public bool HasOwner { get; set; }

        public ClimbableEntity Owner => owner;

        public Collider Collider => collider;

        private void Awake()
        {
            collider = GetComponent<Collider>();
        }

        public void SetOwner(ClimbableEntity owner)
        {
            this.owner = owner;

            HasOwner = owner != null;
        }
    }
}
