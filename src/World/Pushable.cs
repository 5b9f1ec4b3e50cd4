/*
 * Pushes a physics object when a player enters its trigger, along the player's motion direction
 * plus an upward component, and can add random spin, a sound and blood effects. Update counts a
 * cooldown timer down, and while it is above zero further trigger pushes are blocked. Push itself
 * ignores the cooldown and can be called directly.
 */
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.World
{
    public class Pushable : MonoBehaviour
    {
        [SerializeField] private float strength = 1f;
        [SerializeField] private bool ignoreCrouchAndSneak;
        [SerializeField] private float height;
        [SerializeField] private float cooldown;
        [SerializeField] private Vector3 torqueMin;
        [SerializeField] private Vector3 torqueMax;

        [SerializeField] private PhysicsBehaviour physics;
        [SerializeField] private SoundSource soundSource;
        [SerializeField] private SoundAsset pushSound;
        [SerializeField] private ParticleSystem bloodFX;
        [SerializeField] private BloodSplatGenerator bloodSplatGenerator;

        // State
        private float pushCooldownTimer;

        private void Update()
        {
            if (pushCooldownTimer > 0f)
            {
                pushCooldownTimer -= Time.deltaTime;
            }
        }

        public void Push(Vector3 force, GameObject instigator)
        {
            if (physics)
            {
                physics.AddForce(force, ForceMode.VelocityChange);

                // Torque is added only when torqueMin is nonzero. Each axis of a random vector
                // between torqueMin and torqueMax gets a random sign, so the direction of spin
                // varies.
                if (torqueMin != Vector3.zero)
                {
                    Vector3 torque = MathHelper.RandomVector3(torqueMin, torqueMax);
                    for (var i = 0; i < 3; ++i)
                    {
                        torque[i] *= MathHelper.RandomSign();
                    }

                    physics.AddTorque(torque, ForceMode.VelocityChange);
                }
            }

            if (pushSound && soundSource)
            {
                soundSource.Play(pushSound);
            }

            if (bloodFX)
            {
                bloodFX.Play();
            }

            if (bloodSplatGenerator)
            {
                bloodSplatGenerator.Play();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (pushCooldownTimer > 0f)
            {
                return;
            }

            // Kinematic bodies do not respond to forces, so the whole push is skipped, including
            // its sound and effects.
            if (physics && physics.IsKinematic)
            {
                return;
            }

            // Only players trigger a push; any other collider entering is ignored.
            if (other.gameObject.TryFindPlayer(out PlayerEntity player))
            {
                if (ignoreCrouchAndSneak)
                {
                    if (player.movement.IsCrouching || player.movement.IsSneaking)
                    {
                        return;
                    }
                }

                // Ignore if we're carrying this object
                if (player.Interact.IsCarrying && physics && player.Interact.HasCarryObject(physics.gameObject))
                {
                    return;
                }

                Vector3 direction = player.movement.MotionDirection;
                Vector3 heightVector = Vector3.up * height;
                // For example, motion direction (1,0,0), strength 2 and height 0.5 give a velocity
                // change of (2,0.5,0).
                Push(direction * strength + heightVector, other.gameObject);

                // The cooldown starts only after a successful push, so rejected entries leave the
                // timer untouched.
                pushCooldownTimer = cooldown;
            }
        }
    }
}
