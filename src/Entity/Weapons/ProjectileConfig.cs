/*
 * Holds the authored settings for a projectile, created as an editor asset and read at runtime
 * through read-only properties, plus a small serializable pairing of collision-event flags with a
 * layer mask. Most members only expose a serialized field. The logic lives in a few query methods
 * that test a collision channel or a hit object's layer against the configured masks via
 * LayerHelper.Contains. Collision handling can first ask whether a channel is enabled at all, then
 * whether the specific collider's layer passes for that channel.
 */
using System;
using Elnevel.AI;
using Elnevel.Entity.Effects;
using Elnevel.Physics;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    /// <summary>
    /// Bundles a collision-event flag mask with the layer mask those events may hit. Both are set
    /// in the inspector and exposed read-only.
    /// </summary>
    [Serializable]
    public class ProjectileCollisionEventProperty
    {
        [SerializeField]
        [EnumMask]
        private CollisionEventFlags collisionFlags;

        [SerializeField]
        private LayerMask collideLayer;

        public CollisionEventFlags CollisionFlags => collisionFlags;
        public LayerMask           CollideLayer   => collideLayer;
    }

    /// <summary>
    /// All serialized fields are edited on the asset. Code only reads them, so every projectile
    /// sharing this asset sees the same values.
    /// </summary>
    [CreateAssetMenu( fileName = "Projectile", menuName = "Entity/Weapon/Projectile" )]
    public class ProjectileConfig : EntityConfig
    {
        [Header( "Projectile" )]
        [SerializeField]
        private float moveSpeed = 10f;

        [SerializeField]
        private float gravityMod;

        /// <summary>
        /// Clamped by the inspector to 0–1. The runtime use of the value is outside this class.
        /// </summary>
        [SerializeField]
        [Range( 0f, 1f )]
        private float tracking;

        [SerializeField]
        private bool destroyOnImpact = true;

        [SerializeField]
        private AISenseHitFlags senseFlags = AISenseHitFlags.Direct;

        [SerializeField]
        private bool ignoreCreator;

        [SerializeField]
        private LayerMask targetDestroyLayers;

        [SerializeField]
        [EnumMask]
        private FrobMotionFlags frobActivateFlags;

        [SerializeField]
        [EnumMask]
        private SurfaceTypesBitmask surfaceMask = SurfaceTypesBitmask.All;

        [SerializeField]
        private VFXSystem destroyFX;

        [Header( "Collision" )]
        [SerializeField]
        private bool checkCollision = true;

        [SerializeField]
        private float collisionWidth;

        [SerializeField]
        private float collisionCastWidth;

        /// <summary>
        /// All three collision channels are enabled by default. AllowCollisionEventFlags tests
        /// against this mask before any per-channel layer check.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private CollisionEventFlags collisionEventFlags = CollisionEventFlags.Cast | CollisionEventFlags.Collider | CollisionEventFlags.Trigger;

        [SerializeField]
        private LayerMask collisionCastLayers;

        [SerializeField]
        private LayerMask collisionColliderLayers;

        [SerializeField]
        private LayerMask collisionTriggerLayers;

        [SerializeField]
        private bool ignoreOwnerProjectiles = true;

        [Header( "Trigger" )]
        [SerializeField]
        [EnumMask]
        private ProjectileTriggerFlags triggerFlags;

        [SerializeField]
        private bool canHoldTriggerDelay;

        [SerializeField]
        private float triggerDelayTime;

        [SerializeField]
        private int triggerHitCount = -1;

        [Tooltip( "If set to a value >= 0, the projectile will need to have a velocity magnitude lower than the specified value before triggering." )]
        [SerializeField]
        private float triggerVelocityThreshold = -1;

        [SerializeField]
        private EntityStimTag[] blockerStimTags;

        [Header( "Target" )]
        [SerializeField]
        private LayerMask targetLayers;

        [SerializeField]
        private DamageConfig damage;

        [SerializeField]
        private EntityEffect effect;

        [SerializeField]
        private PhysicsForceConfig force;

        [SerializeField]
        private AreaEffectProperty[] areaEffects;

        public bool CheckCollision        => checkCollision;
        public bool IgnoreOwnerProjectiles => ignoreOwnerProjectiles;
        public bool IgnoreCreator         => ignoreCreator;
        public bool DestroyOnImpact       => destroyOnImpact;


        public float MoveSpeed              => moveSpeed;
        public float GravityMod             => gravityMod;
        public float Tracking               => tracking;
        public float CollisionWidth         => collisionWidth;
        public float TriggerDelayTime       => triggerDelayTime;
        public float TriggerVelocityThreshold => triggerVelocityThreshold;

        public FrobMotionFlags  FrobActivateTypes => frobActivateFlags;
        public AISenseHitFlags  SenseFlags        => senseFlags;
        public ProjectileParryFlags ParryFlags => parryFlags;

        public float   CollisionCastWidth  => collisionCastWidth;
        public LayerMask CollisionCastLayers => collisionCastLayers;
        public LayerMask TargetLayers => targetLayers;
        public LayerMask ParryLayers => parryLayers;

        public ProjectileTriggerFlags TriggerFlags => triggerFlags;

        [Header( "Parry" )]
        [SerializeField]
        [EnumMask]
        private ProjectileParryFlags parryFlags;

        [SerializeField]
        private LayerMask parryLayers;

        [SerializeField]
        private VFXSystem parryFX;

        [SerializeField]
        private SoundAsset parrySound;

        [SerializeField]
        private PhysicsForceConfig parryForce;

        public VFXSystem ParryFX => parryFX;
        public VFXSystem DestroyFX    => destroyFX;

        [Header( "Spawn" )]
        [SerializeField]
        private ProjectileHitSpawnProperty[] hitSpawnObjects;

        public SurfaceTypesBitmask SurfaceMask => surfaceMask;

        [SerializeField]
        private World.SurfaceContactFXTable targetFX;

        /// <summary>
        /// Starts as a shared empty array, so a freshly created instance returns an empty array
        /// from ContactFX rather than null.
        /// </summary>
        [SerializeField]
        private World.SurfaceContactFXProperty[] contactFX = Array.Empty<World.SurfaceContactFXProperty>();

        public World.SurfaceContactFXTable TargetFX    => targetFX;
        public World.SurfaceContactFXProperty[] ContactFX => contactFX;

        [Header( "FX" )]
        [SerializeField]
        private SoundAsset fxSound;

        [SerializeField]
        private SoundAsset motionLoopSound;

        [SerializeField]
        private SoundAsset blockTriggerSound;

        public DamageConfig    Damage            => damage;
        /// <summary>
        /// Valid indices for GetAreaEffectProperty run from 0 to this count minus one.
        /// </summary>
        public int               AreaEffectCount   => areaEffects.Length;

        public EntityEffect      Effect            => effect;
        public ProjectileHitSpawnProperty[] HitSpawnObjects => hitSpawnObjects;
        /// <summary>
        /// Null-safe: false both when the array is unassigned and when it is empty. Check it before
        /// iterating HitSpawnObjects.
        /// </summary>
        public bool HasSpawnObjects => hitSpawnObjects != null && hitSpawnObjects.Length > 0;

        public PhysicsForceConfig ParryForce => parryForce;
        public SoundAsset ParrySound => parrySound;
        public World.SurfaceContactFXTable TargetContactFXTable => targetFX;

        /// <summary>
        /// True if any bit of the given flags overlaps the enabled mask, not only when all of them
        /// do. For example, Cast|Trigger passes when only Trigger is enabled.
        /// </summary>
        public bool AllowCollisionEventFlags( CollisionEventFlags flags )
        {
            return ( collisionEventFlags & flags ) != 0;
        }

        /// <summary>
        /// Each channel has its own layer mask. The checks run in the order Cast, Collider,
        /// Trigger, and the first set bit decides. So flags of Collider|Trigger consult only
        /// collisionColliderLayers, and Trigger's mask is never checked. Pass a single channel for
        /// a precise answer.
        /// </summary>
        public bool AllowCollisionCollider( CollisionEventFlags flags, Collider collider )
        {
            GameObject go = collider.gameObject;

            if ( ( flags & CollisionEventFlags.Cast ) != 0 )
            {
                return LayerHelper.Contains( collisionCastLayers, go );
            }

            if ( ( flags & CollisionEventFlags.Collider ) != 0 )
            {
                return LayerHelper.Contains( collisionColliderLayers, go );
            }

            if ( ( flags & CollisionEventFlags.Trigger ) != 0 )
            {
                return LayerHelper.Contains( collisionTriggerLayers, go );
            }

            // No recognised channel bit was set, so the collider is rejected.
            return false;
        }

        /// <summary>
        /// Uses a separate mask from targetDestroyLayers. An object can be a valid target without
        /// destroying the projectile, and the reverse also holds.
        /// </summary>
        public bool AllowTarget( GameObject gameObject )
        {
            return LayerHelper.Contains( targetLayers, gameObject );
        }

        public bool ShouldDestroyOnTarget( GameObject gameObject )
        {
            return LayerHelper.Contains( targetDestroyLayers, gameObject );
        }

        /// <summary>
        /// Plain array indexing: an index outside 0 to AreaEffectCount minus one throws
        /// IndexOutOfRangeException.
        /// </summary>
        public AreaEffectProperty GetAreaEffectProperty( int index )
        {
            return areaEffects[ index ];
        }
    }
}
