/*
 * Launches the entity referenced by an EntityLink. ApplyForce turns off kinematic mode, turns on
 * gravity, adds the configured force and torque as impulses and marks the entity as thrown.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class PhysicsEntityLink : MonoBehaviour
    {
        [SerializeField]
        private EntityLink entityLink;

        [SerializeField]
        private Vector3 force;

        [SerializeField]
        private Vector3 torque;

        public void ApplyForce()
        {
            // Does nothing if the link is unset, holds no entity, or the entity has no physics
            // component.
            if (entityLink != null && entityLink.HasEntity && entityLink.EntityBehaviour.TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physicsBehaviour))
            {
                physicsBehaviour.SetKinematic(false);
                physicsBehaviour.SetGravity(true);
                physicsBehaviour.AddForce(force, ForceMode.Impulse);
                physicsBehaviour.AddTorque(torque, ForceMode.Impulse);
                physicsBehaviour.SetThrown(true);
            }
        }
    }
}
