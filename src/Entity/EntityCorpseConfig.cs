/*
 * Asset describing how an entity's corpse behaves, extending EntityConfig with an owner reference,
 * timing delays, bounds and attachment switches, landing and fall effects, and an ordered list of
 * animation entries. Each AnimationProperty entry bundles animation, ground snapping, collider,
 * physics, sound and model effects with damage condition and critical flag filters. A caller can
 * walk the list through AnimationPropertyCount and GetAnimationProperty and test each entry's
 * filters against a damage's flags to decide which one applies.
 */
using UnityEngine;
using System;

using Elnevel.Entity.Sound;
using Elnevel.Sound;
using Elnevel.Logic;
using Elnevel.Animation;
using Elnevel.Physics;
using Elnevel.VFX;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Corpse", menuName = "Entity/Corpse/Corpse")]
    public class EntityCorpseConfig : EntityConfig
    {
        [Header("Corpse")]
        [SerializeField] EntityConfig owner;
        [SerializeField] bool updateBoundsCollision = true;
        [SerializeField] bool spawnAtBoundsCenter = false;
        [SerializeField] bool canAttachItems = true;

        /// <summary>
        /// Timing values are stored as entered, with no range enforced here, so zero or negative
        /// values reach callers unchanged.
        /// </summary>
        [SerializeField] float selectDelay;
        [SerializeField] float physicsDelay;
        [SerializeField] float heldReleaseDelay;
        [SerializeField] Vector3 fireOffset;
        [SerializeField] Vector3 fireScale = Vector3.one;

        [Header("Animation")]
        [SerializeField] AnimationProperty[] animationProperties = Array.Empty<AnimationProperty>();

        [Header("FX")]
        [SerializeField] float throwAnimationSpeed = 1.0f;
        [SerializeField] SoundAsset fallSound;
        [SerializeField] BloodStain bloodStain;
        [SerializeField] VFXSystem landFX;


        public bool SpawnAtBoundsCenter => spawnAtBoundsCenter;
        public bool UpdateBoundsCollision => updateBoundsCollision;
        public bool CanAttachItems => canAttachItems;

        public float SelectDelay => selectDelay;
        public float PhysicsDelay => physicsDelay;
        public float HeldReleaseDelay => heldReleaseDelay;

        public int AnimationPropertyCount => animationProperties.Length;

        public float ThrowAnimationSpeed => throwAnimationSpeed;

        public EntityConfig Owner => owner;
        public SoundAsset FallSound => fallSound;

        public BloodStain BloodStain => bloodStain;
        public VFXSystem LandFX => landFX;

        /// <summary>
        /// There is no check beyond the array's own, so index must lie in [0,
        /// AnimationPropertyCount) or the access throws.
        /// </summary>
        public AnimationProperty GetAnimationProperty(int index)
        {
            return animationProperties[index];
        }

        [Serializable]
        public class AnimationProperty
        {
            [SerializeField] string propertyId;

            /// <summary>
            /// EnumMask lets several flags be picked at once, and leaving a mask at None turns it
            /// into a wildcard in HasConditionFlags and HasCriticalFlags.
            /// </summary>
            [SerializeField][EnumMask] DamageConditionFlags conditionFlags;
            [SerializeField][EnumMask] DamageCriticalFlags criticalFlags;

            [SerializeField] AnimationPlayProperty[] animation = Array.Empty<AnimationPlayProperty>();
            [SerializeField] bool snapToGround;
            [SerializeField] float groundSurfaceSnapHeight;
            [SerializeField] bool applyCollider;
            [SerializeField] ColliderParams colliderParams;
            [SerializeField] bool hasGravity;
            [SerializeField] bool isKinematic;

            [SerializeField] SoundAsset soundAsset;
            /// <summary>
            /// Falls back to the motion-body sound channel when no other channel is chosen.
            /// </summary>
            [SerializeField] EntitySoundChannelKey soundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody);

            [SerializeField] EntityModelFX[] modelFX;

            public string PropertyId => propertyId;
            public DamageConditionFlags ConditionFlags => conditionFlags;
            public DamageCriticalFlags CriticalFlags => criticalFlags;

            public AnimationPlayProperty[] Animation => animation;
            public bool SnapToGround => snapToGround;
            public float GroundSurfaceSnapHeight => groundSurfaceSnapHeight;
            public bool ApplyCollider => applyCollider;
            public ColliderParams ColliderParams => colliderParams;
            public bool HasGravity => hasGravity;
            public bool IsKinematic => isKinematic;

            public SoundAsset SoundAsset => soundAsset;
            public EntitySoundChannelKey SoundChannel => soundChannel;

            public EntityModelFX[] ModelFX => modelFX;

            /// <summary>
            /// An entry with no condition flags matches any input, even None. Otherwise an input of
            /// None never matches, and any other input matches when it shares at least one bit with
            /// the entry's mask; for example, an entry with bits 1 and 4 accepts an input of 4 but
            /// rejects 2.
            /// </summary>
            public bool HasConditionFlags(DamageConditionFlags flags)
            {
                var hasFlags = false;

                if (conditionFlags == DamageConditionFlags.None)
                {
                    hasFlags = true;
                }
                else if (flags != DamageConditionFlags.None)
                {
                    hasFlags = (conditionFlags & flags) != 0;
                }

                return hasFlags;
            }

            /// <summary>
            /// Applies the same wildcard rule as HasConditionFlags to critical flags: a None mask
            /// accepts everything, a None input fails against a set mask, and any shared bit
            /// passes.
            /// </summary>
            public bool HasCriticalFlags(DamageCriticalFlags flags)
            {
                var hasFlags = false;

                if (criticalFlags == DamageCriticalFlags.None)
                {
                    hasFlags = true;
                }
                else if (flags != DamageCriticalFlags.None)
                {
                    hasFlags = (criticalFlags & flags) != 0;
                }

                return hasFlags;
            }
        }
    }
}
