/*
 * Asset holding movement settings: block and push layers, an AI target size, and a nested
 * PhysicsVariables block with knockback, gravity, fall-damage, air-control and surface-effect
 * values. GetAirControlModifier maps a motion direction to its air-control factor.
 * TryGetSurfaceFXTable picks the footstep, footfall or footslide table for a contact type, and
 * TryGetSurfaceFX also looks up the effect for a given surface within that table.
 */
using Elnevel.AI;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Mobility", menuName = "Entity/Components/Mobility")]
    public class EntityMobilityConfig : ScriptableObject
    {
        public LayerMask blockLayer;
        public LayerMask pushLayer;

        public AITargetSize targetSize = AITargetSize.All;
        [SerializeField] PhysicsVariables physics;

        public PhysicsVariables Physics => physics;

        /// <summary>
        /// Left, Right and Sideway share the strafe factor, and any direction value not listed,
        /// None included, falls through to a neutral factor of 1.
        /// </summary>
        public float GetAirControlModifier(EntityMotionDirectionFlags directionFlags)
        {
            return directionFlags switch
            {
                EntityMotionDirectionFlags.Forward =>
                    Physics.AirForwardControl,
                EntityMotionDirectionFlags.Left =>
                    Physics.AirStrafeControl,
                EntityMotionDirectionFlags.Right =>
                    Physics.AirStrafeControl,
                EntityMotionDirectionFlags.Sideway =>
                    Physics.AirStrafeControl,
                EntityMotionDirectionFlags.Backward =>
                    Physics.AirBackwardControl,
                _ =>
                    1,
            };
        }

        /// <summary>
        /// Only the three foot contact types have tables, so any other type yields null. The !=
        /// null test uses UnityEngine.Object's comparison, so an unassigned table also makes the
        /// method return false.
        /// </summary>
        public bool TryGetSurfaceFXTable(SurfaceContactTypes contactType, out SurfaceContactFXTable surfaceTable)
        {
            surfaceTable = contactType switch
            {
                SurfaceContactTypes.Footstep =>
                    physics.FootstepFXTable,
                SurfaceContactTypes.Footfall =>
                    physics.FootfallFXTable,
                SurfaceContactTypes.Footslide =>
                    physics.FootslideFXTable,
                _ =>
                    null,
            };

            return surfaceTable != null;
        }

        /// <summary>
        /// Each case uses UnityEngine.Object's implicit bool to skip an unassigned table before
        /// asking it about the surface. A missing table, a failed lookup or an unlisted contact
        /// type all reach the shared tail, which sets contactFX to null and returns false,
        /// replacing whatever a failed TryGetContactFX wrote.
        /// </summary>
        public bool TryGetSurfaceFX(SurfaceContactTypes contactType, SurfaceTypes surfaceType, out SurfaceContactFXConfig contactFX)
        {
            switch (contactType)
            {
                case SurfaceContactTypes.Footstep:
                    if (physics.FootstepFXTable && physics.FootstepFXTable.TryGetContactFX(surfaceType, out contactFX))
                    {
                        return true;
                    }
                    break;
                case SurfaceContactTypes.Footfall:
                    if (physics.FootfallFXTable && physics.FootfallFXTable.TryGetContactFX(surfaceType, out contactFX))
                    {
                        return true;
                    }
                    break;
                case SurfaceContactTypes.Footslide:
                    if (physics.FootslideFXTable && physics.FootslideFXTable.TryGetContactFX(surfaceType, out contactFX))
                    {
                        return true;
                    }
                    break;
            }
            contactFX = null;
            return false;
        }

        [System.Serializable]
        public class PhysicsVariables
        {
            /// <summary>
            /// Knockback scale and force bounds are only stored here, so keeping the minimum below
            /// the maximum is left to the asset.
            /// </summary>
            [SerializeField] float knockbackStrength = 1.0f;
            [SerializeField] float knockbackForceMin = 0.03f;
            [SerializeField] float knockbackForceMax = 2.50f;

            [Header("Gravity")]
            [SerializeField] float groundCastDistance = 3.5f;
            [SerializeField] LayerMask groundCastLayers;
            [SerializeField] float gravityStrength = 2.5f;
            [SerializeField] float groundForceStrength = 5.5f;
            [SerializeField] float terminalVelocity = 9.82f;
            [SerializeField] float fallDamageHeightMin = 15.0f;
            [SerializeField] float fallDamageHeightMax = 1000f;

            [Header("Air Control")]
            [SerializeField] float airAcceleration = 10.0f;
            [SerializeField] float airInertiaMod = 0.3f;
            [SerializeField] float airForwardControl = 1.0f;
            [SerializeField] float airStrafeControl = 1.0f;
            [SerializeField] float airBackwardControl = 1.0f;

            [Header("Surface")]
            [SerializeField] SurfaceContactFXTable footstepFXTable;
            [SerializeField] SurfaceContactFXTable footfallFXTable;
            [SerializeField] SurfaceContactFXTable footslideFXTable;

            public float KnockbackStrength => knockbackStrength;
            public float KnockbackForceMin => knockbackForceMin;
            public float KnockbackForceMax => knockbackForceMax;

            public float GroundCastDistance => groundCastDistance;
            public LayerMask GroundCastLayers => groundCastLayers;
            public float GravityStrength => gravityStrength;
            public float GroundForceStrength => groundForceStrength;
            public float TerminalVelocity => terminalVelocity;
            public float FallDamageHeightMin => fallDamageHeightMin;
            public float FallDamageHeightMax => fallDamageHeightMax;

            public float AirAcceleration => airAcceleration;
            public float AirInertiaMod => airInertiaMod;
            public float AirForwardControl => airForwardControl;
            public float AirStrafeControl => airStrafeControl;
            public float AirBackwardControl => airBackwardControl;

            public SurfaceContactFXTable FootstepFXTable => footstepFXTable;
            public SurfaceContactFXTable FootfallFXTable => footfallFXTable;
            public SurfaceContactFXTable FootslideFXTable => footslideFXTable;
        }
    }
}
