/*
 * Groups serialized settings for what to spawn when something is hit. These include an entity
 * config or GameObject to spawn, and layer masks for spawning and for sticking. They also cover
 * stick offset, rotation and distance, plus a bounce force, a surface spawn condition and contact
 * effects. Every field is private and serialized and is exposed through a read-only getter, so
 * nothing in the class changes the values after deserialization.
 */
using System;
using Elnevel.Entity;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel
{
    /// <summary>
    /// Serializable lets Unity store an instance inline inside the component or asset that holds
    /// it.
    /// </summary>
    [Serializable]
    public class ProjectileHitSpawnProperty
    {
        /// <summary>
        /// spawnEntity and hitSpawnObject are separate fields, and nothing here makes them
        /// exclusive.
        /// </summary>
        [SerializeField]
        private EntityConfig spawnEntity;
        [SerializeField]
        private GameObject hitSpawnObject;
        [SerializeField]
        private bool shouldSave;
        /// <summary>
        /// Spawning and sticking use separate masks, so they can cover different layers.
        /// </summary>
        [SerializeField]
        private LayerMask hitSpawnLayers;
        [SerializeField]
        private LayerMask hitSpawnStickLayers;
        /// <summary>
        /// The default of 2 applies only to new instances; serialized data keeps its stored value.
        /// </summary>
        [SerializeField]
        private float hitStickDistanceCheck = 2f;
        [SerializeField]
        private ProjectileHitSpawnRotationMode hitStickRotationMode;
        [SerializeField]
        private Vector3 hitStickOffset;
        /// <summary>
        /// Exposed as HitStickRotationOffset, a different name from the field.
        /// </summary>
        [SerializeField]
        private Vector3 hitStickRotation;
        [SerializeField]
        private PhysicsForceConfig hitBounceForce;
        [Tooltip("Determines whether the hit spawn object should spawn at the base transform position or the model position.")]
        [SerializeField]
        private bool hitSpawnUseModelPosition;
        [SerializeField]
        private ProjectileSpawnCondition hitSurfaceSpawnCondition;
        /// <summary>
        /// Starts as the shared empty array rather than null, so a new instance can be looped over
        /// through ContactFX without a null check.
        /// </summary>
        [SerializeField]
        private SurfaceContactFXProperty[] contactFX = Array.Empty<SurfaceContactFXProperty>();

        public bool ShouldSave
        {
            get { return shouldSave; }
        }

        public EntityConfig SpawnEntity
        {
            get { return spawnEntity; }
        }

        public GameObject HitSpawnObject
        {
            get { return hitSpawnObject; }
        }

        public LayerMask HitSpawnLayers
        {
            get { return hitSpawnLayers; }
        }

        public LayerMask HitSpawnStickLayers
        {
            get { return hitSpawnStickLayers; }
        }

        public float HitStickDistanceCheck
        {
            get { return hitStickDistanceCheck; }
        }

        public ProjectileHitSpawnRotationMode RotationMode
        {
            get { return hitStickRotationMode; }
        }

        public Vector3 HitStickOffset
        {
            get { return hitStickOffset; }
        }

        public Vector3 HitStickRotationOffset
        {
            get { return hitStickRotation; }
        }

        public PhysicsForceConfig HitBounceForce
        {
            get { return hitBounceForce; }
        }

        public bool HitSpawnUseModelPosition
        {
            get { return hitSpawnUseModelPosition; }
        }

        public ProjectileSpawnCondition HitSurfaceSpawnCondition
        {
            get { return hitSurfaceSpawnCondition; }
        }

        public SurfaceContactFXProperty[] ContactFX
        {
            get { return contactFX; }
        }
    }
}
