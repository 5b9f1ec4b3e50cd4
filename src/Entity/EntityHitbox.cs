/*
 * Drives a collider used as an entity hitbox. It carries the owning entity and its index, an
 * optional defense config, and damage and critical settings, and it can switch itself on for a
 * timed window. AddDelayTime and AddActiveTime feed two countdowns that OnUpdate runs down, scaled
 * by GetSpeedModifier. The hitbox turns on when the delay ends with active time left and turns off
 * when the active time runs out, and ShouldSleep stays false while either countdown is running.
 * SetActive toggles both the collider and this component, and the ignore helpers exclude collider
 * pairs from collision.
 */
using Elnevel.Physics;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityHitbox : ColliderController
    {
        [SerializeField]
        private EntityBehaviour owner;

        [SerializeField]
        private EntityDefenseConfig defense;

        [SerializeField]
        private DamageCriticalFlags criticalFlags;

        [SerializeField]
        private float damageModifier = 1.0f;

        [SerializeField]
        private float criticalModifier = 1.0f;

        [SerializeField]
        private bool doSweepTest;

        [SerializeField]
        private SurfaceOverride surfaceOverride;

        protected bool isActive = true;
        /// <summary>
        /// Set once in OnInitialize, so HasDefense reflects the inspector value at that point,
        /// while TryGetDefense checks the field on each call.
        /// </summary>
        private bool hasDefense;

        /// <summary>
        /// Seconds before activation; it accumulates across AddDelayTime calls.
        /// </summary>
        protected float delayTimer;
        /// <summary>
        /// Seconds the hitbox stays on once the delay is over.
        /// </summary>
        protected float activeTimer;

        protected int hitboxIndex;

        public bool HasDefense => hasDefense;
        public float DamageModifier => damageModifier;
        public DamageCriticalFlags CriticalFlags => criticalFlags;

        public int HitboxIndex => hitboxIndex;
        public SurfaceOverride SurfaceOverride => surfaceOverride;

        public EntityBehaviour Owner => owner;

        protected override void OnInitialize()
        {
            base.OnInitialize();

            if(defense)
            {
                hasDefense = true;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if(delayTimer > 0.0f)
            {
                delayTimer -= deltaTime * GetSpeedModifier();

                // The active countdown runs in the same update in which the delay ends. For
                // example, a delay of 0.2, active time of 0.5 and a step of 0.25 turn the hitbox
                // on and leave 0.25 of active time. Leftover negative delay is not taken from
                // active time.
                if(delayTimer <= 0.0f && activeTimer > 0.0f)
                {
                    SetActive(true);
                }
                else
                {
                    // Returns while the delay is still running, or when it ended with no active
                    // time left.
                    return;
                }
            }

            if(activeTimer > 0.0f)
            {
                activeTimer -= deltaTime * GetSpeedModifier();

                if(activeTimer <= 0.0f)
                {
                    SetActive(false);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            if(delayTimer > 0.0f)
            {
                return false;
            }

            if(activeTimer > 0.0f)
            {
                return false;
            }

            return base.ShouldSleep();
        }

        public void SetActive(bool isActive)
        {
            // Initializes first, so the collider can be toggled on a hitbox that has not yet
            // initialized.
            TryInitialize();

            this.isActive = isActive;
            GetCollider().enabled = isActive;
            // The component's enabled flag follows the collider's.
            enabled = isActive;
        }

        public void SetOwner(EntityBehaviour owner, int index)
        {
            this.owner = owner;
            this.hitboxIndex = index;
        }

        public bool TryGetOwner(out EntityBehaviour owner)
        {
            // Unity's object test treats a destroyed owner as absent.
            if(this.owner)
            {
                owner = this.owner;
                return true;
            }

            owner = null;
            return false;
        }

        /// <summary>
        /// Timers shrink by deltaTime times this value; for example, a value of 2.0 ends a 1 second
        /// window after 0.5 seconds.
        /// </summary>
        protected virtual float GetSpeedModifier()
        {
            return 1.0f;
        }

        public bool TryGetDefense(out EntityDefenseConfig defense)
        {
            if(this.defense)
            {
                defense = this.defense;
                return true;
            }

            defense = null;
            return false;
        }

        public void AddDelayTime(float time)
        {
            // Adds to any remaining delay; adding delay does not turn off a hitbox that is already
            // active.
            delayTimer += time;
            Wake();
        }

        public void AddActiveTime(float time)
        {
            activeTimer += time;

            // Turns the hitbox on at once only when no delay is pending, so AddDelayTime must come
            // first to defer the window.
            if(delayTimer <= 0.0f)
            {
                SetActive(true);
            }

            Wake();
        }

        public void SetIgnoreCollider(Collider collider)
        {
            TryInitialize();

            // Marks the pair so the physics engine skips contacts between them.
            UnityEngine.Physics.IgnoreCollision(GetCollider(), collider, true);
        }

        public void SetIgnoreHitbox(EntityHitbox hitbox)
        {
            TryInitialize();

            UnityEngine.Physics.IgnoreCollision(GetCollider(), hitbox.GetCollider(), true);
        }

        public void SetIgnoreHitboxes(EntityHitbox[] hitboxes)
        {
            TryInitialize();

            foreach(EntityHitbox hitbox in hitboxes)
            {
                SetIgnoreHitbox(hitbox);
            }
        }

        public void Clear()
        {
            // Zeroing both timers lets ShouldSleep fall back to the base class decision.
            delayTimer = 0.0f;
            activeTimer = 0.0f;

            SetActive(false);
        }
    }
}
