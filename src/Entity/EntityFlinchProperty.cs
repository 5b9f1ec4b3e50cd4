/*
 * Data for one flinch reaction: trigger chance, conditions (life threshold, critical flags, crouch
 * state, cooldowns), animation and grip motion, model FX, and a sound cue. IsValidProperty
 * combines the conditions into a single yes or no. Chance is not checked there. The animation
 * getters turn the stored ids into Animator hashes.
 */
using System;
using UnityEngine;
using UnityEngine.Pool;
using Elnevel.Animation;
using Elnevel.Entity.Sound;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityFlinchProperty
    {

        [SerializeField]
        private string propertyId;

        /// <summary>
        /// Kept in the 0 to 1 range by the inspector slider.
        /// </summary>
        [SerializeField]
        [Range(0, 1f)]
        private float chance = 1.0f;

        // Conditions

        [SerializeField]
        [Range(0, 1f)]
        private float lifeThresholdMax;

        [SerializeField]
        private bool allowAnyCritical = false;

        [SerializeField]
        private DamageCriticalFlags criticalFlags;

        [SerializeField]
        private EntityDamageModifierProperty modifier;

        [SerializeField]
        private bool requireCrouched;

        [SerializeField]
        private bool allowDuringCrouch;

        [SerializeField]
        private float duration;

        [SerializeField]
        private float cooldown;

        [SerializeField]
        private float globalCooldown;

        // Animation

        [SerializeField]
        private bool addAnimationClipDuration;

        [SerializeField]
        private AnimationClipIdArrayEntry animationIds;

        [SerializeField]
        private string gripMotionId;

        [SerializeField]
        private EntityModelFX modelFX;

        [SerializeField]
        private bool lockFaceDirection;

        // Sound

        [SerializeField]
        private bool ignoreSoundCueCooldown;

        [SerializeField]
        private EntitySoundCueParams soundCue;

        public string PropertyId
        {
            get { return propertyId; }
        }

        public float Chance
        {
            get
            {
                return chance;
            }
        }

        public float LifeThresholdMax
        {
            get
            {
                return lifeThresholdMax;
            }
        }

        public bool AllowAnyCritical
        {
            get
            {
                return allowAnyCritical;
            }
        }

        public DamageCriticalFlags CriticalFlags
        {
            get
            {
                return criticalFlags;
            }
        }

        public EntityDamageModifierProperty Modifier
        {
            get
            {
                return modifier;
            }
        }

        public bool RequireCrouched
        {
            get
            {
                return requireCrouched;
            }
        }

        public bool AllowDuringCrouch
        {
            get
            {
                return allowDuringCrouch;
            }
        }

        public float Duration
        {
            get
            {
                return duration;
            }
        }

        public float Cooldown
        {
            get
            {
                return cooldown;
            }
        }

        public float GlobalCooldown
        {
            get
            {
                return globalCooldown;
            }
        }

        public bool AddAnimationClipDuration
        {
            get
            {
                return addAnimationClipDuration;
            }
        }

        // Animation

        public bool LockFaceDirection
        {
            get
            {
                return lockFaceDirection;
            }
        }

        // Sound

        public EntitySoundCueParams SoundCue
        {
            get
            {
                return soundCue;
            }
        }

        public bool IgnoreSoundCueCooldown
        {
            get
            {
                return ignoreSoundCueCooldown;
            }
        }

        // VFX

        public EntityModelFX ModelFX
        {
            get
            {
                return modelFX;
            }
        }

        /// <summary>
        /// A None mask accepts every hit, critical or not. Otherwise the hit needs some critical
        /// flag. Unless allowAnyCritical is set, every flag on the hit must be in criticalFlags.
        /// Example: mask Headshot|Backstab accepts Headshot but rejects Headshot|Critical.
        /// </summary>
        public bool HasCriticalFlags(DamageCriticalFlags flags)
        {
            return criticalFlags == DamageCriticalFlags.None || flags != DamageCriticalFlags.None && (allowAnyCritical ? true : (criticalFlags & flags) == flags);
        }

        /// <summary>
        /// Checks run in this order: critical flags, life threshold, cooldown by propertyId, then
        /// crouch. The crouch checks apply only when checkCrouch is true. Example: with
        /// LifeThresholdMax 0.3, a lifePercentage of 0.25 passes and 0.3 fails.
        /// </summary>
        public bool IsValidProperty(DamageCriticalFlags criticalFlags, TimerGroupHandler cooldownGroup, float lifePercentage, bool checkCrouch, bool isCrouched)
        {

            if (!HasCriticalFlags(criticalFlags))
            {
                return false;
            }

            if (LifeThresholdMax > 0 && lifePercentage >= LifeThresholdMax)
            {
                return false;
            }

            // Cooldowns are keyed by propertyId, so properties sharing an id share one cooldown.
            if (cooldownGroup.HasTime(propertyId))
            {
                return false;
            }

            // Crouch restrictions

            if (RequireCrouched && checkCrouch && !isCrouched)
            {
                return false;
            }

            if (!AllowDuringCrouch && checkCrouch && isCrouched)
            {
                return false;
            }

            return true;
        }

        public int GetAnimationId()
        {
            return animationIds.GetAnimationHash();
        }

        public int GetGripAnimationId()
        {
            // Hashes the name with Animator.StringToHash, the same hash Animator uses for state
            // and parameter names.
            return Animator.StringToHash(gripMotionId);
        }
    }
}
