/*
 * Tracks an object's integrity and turns it into visible breakage. Hits lower integrity and pick
 * damage-state models, effects and debris; a break releases sub-pieces as physics bodies and opens
 * the occlusion, sound and portal-window blockers. It listens to its own EntityHealth and to the
 * health of listed sub-breakables, so a break can come from its own hits, from a kill, or from
 * enough sub-pieces dying. OnBreakableTakeDamage and OnBreakableBreak report hits and breaks to
 * outside listeners. The saved state is the broken flag, the integrity and the instigator. Loading
 * goes through SetBroken, which sets the decal, reaction, portals, weather objects and sound
 * blocker but applies no forces, sound or OnBreak.
 */
using Elnevel.AI;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class BreakableEntity : EntityBehaviour, ISaveComponent
    {
        /// <summary>
        /// Returned by GetEntityTypeId; being static, it is shared by every breakable.
        /// </summary>
        private static PropertyName entityTypeId = "entity_breakable";

        [SerializeField, EnumMask] private BreakableFlags breakFlags = BreakableFlags.Damage;
        [SerializeField] private int startIntegrity = 100;
        [SerializeField] private int integrityMax = 100;
        /// <summary>
        /// Number of dead sub-breakables ShouldBreak needs; zero or less makes any non-empty
        /// sub-breakable list count as enough.
        /// </summary>
        [SerializeField] private int breakCount = 1;

        /// <summary>
        /// Thresholds and their effects, chosen by TryGetDamageState from the integrity fraction
        /// after each hit.
        /// </summary>
        [SerializeField] private DamageState[] damageStates;
        /// <summary>
        /// Pieces whose health deaths can break this object, and which Break sets loose as physics
        /// bodies.
        /// </summary>
        [SerializeField] private EntityBehaviour[] subBreakables;
        [SerializeField] private GameObject hintDecal;
        [SerializeField] private AIReactionTarget reactionTarget;
        [SerializeField] private SoundBlocker soundPortal;

        [Header("AI")]
        [SerializeField] private NavMeshObstacle navObstacle;

        [Header("Rendering")]
        [SerializeField] private AreaPortalWindow portalWindow;
        [SerializeField] private OcclusionPortal occluderPortal;
        /// <summary>
        /// Active while intact and hidden once broken, by both Break and SetBroken.
        /// </summary>
        [SerializeField] private GameObject[] weatherObjects;

        [Header("Events")]
        [SerializeField] private UnityEvent<GameObject> OnBreak;
        [SerializeField] private UnityEvent<bool> OnSetBroken;

        /// <summary>
        /// Raised after each hit has lowered integrity, before the damage state and any break are
        /// applied; BreakableGroup subscribes to it.
        /// </summary>
        public System.Action<DamageEventInfo> OnBreakableTakeDamage;
        /// <summary>
        /// Raised only by the DamageEventInfo overloads of Break, after the break has finished and
        /// IsBroken is true; Break(GameObject) and the direction overloads do not raise it.
        /// </summary>
        public System.Action<DamageEventInfo> OnBreakableBreak;

        private bool isBroken;
        private int integrityAmount;
        /// <summary>
        /// Kept so SetBroken can hand the same instigator to the reaction target after a load.
        /// </summary>
        private GameObject lastInstigator;

        public bool IsBroken
        {
            get { TryInitialize(); return isBroken; }
        }

        public float IntegrityPercentage
        {
            // Float division, so 40 of 100 gives 0.4 rather than integer 0.
            get { return (integrityAmount * 1f) / (integrityMax * 1f); }
        }

        private BreakableConfig config => base.config as BreakableConfig;

        public SoundBlocker SoundBlocker => soundPortal;

        #region Save Methods

        private const string loadId = "breakable";

        public string LoadID => loadId;

        /// <summary>
        /// A breakable that is unbroken and still at its starting integrity is left out of the
        /// save.
        /// </summary>
        public bool ShouldSave => isBroken || integrityAmount != startIntegrity;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            StateData saveData = new StateData() { broken = isBroken, integrity = integrityAmount };
            // The instigator id stays at its default when there is no instigator or it has no save
            // id; LoadData checks IsValid before resolving it.
            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId id))
            {
                saveData.instigatorId = id;
            }
            return saveData;
        }

        public void LoadData(object dataIn)
        {
            if (dataIn is not StateData) return;

            StateData stateData = (StateData)dataIn;
            TryInitialize();

            // The instigator is restored before SetBroken because SetBroken passes lastInstigator
            // to the reaction target.
            if (stateData.instigatorId.IsValid && SaveLoadManager.TryFindGameObject(stateData.instigatorId, out GameObject instigator))
            {
                lastInstigator = instigator;
            }

            // Integrity goes in before the broken flag: SetIntegrityAmount sets the portal window
            // from integrity, then SetBroken sets it again from the flag, so the flag's values
            // win.
            SetIntegrityAmount(stateData.integrity);
            SetBroken(stateData.broken);
        }

        [System.Serializable]
        private struct StateData
        {
            public bool broken;
            public int integrity;
            public SaveObjectId instigatorId;
        }
        #endregion

        /// <summary>
        /// Handles this object's own hits; once integrity reaches zero, further hits are ignored.
        /// </summary>
        private void OnTakeDamage(DamageEventInfo damageEvent)
        {
            if (integrityAmount > 0)
            {
                ModifyIntegrityAmount(damageEvent);
            }
        }

        private void OnKilled(DamageEventInfo damageEvent)
        {
            // The kill path breaks without the sound; the damage path plays it. A fatal hit is
            // killed before its damage event, so integrity goes to zero and that event is ignored.
            if (integrityAmount > 0)
            {
                SetIntegrityAmount(0);
                Break(damageEvent, false);
            }
        }

        /// <summary>
        /// A hit on a sub-piece breaks this object only once enough sub-pieces are dead; Break then
        /// unsubscribes these handlers, so later sub-piece events no longer arrive.
        /// </summary>
        private void OnSubBreakableDamage(DamageEventInfo damageEvent)
        {
            if (ShouldBreak())
            {
                Break(damageEvent);
            }
        }

        private void OnSubBreakableKill(DamageEventInfo damageEvent)
        {
            if (ShouldBreak())
            {
                Break(damageEvent);
            }
        }

        /// <summary>
        /// Unhooks from health events and drops outside listeners before leaving the save system.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (health)
            {
                health.OnTakeDamage -= OnTakeDamage;
                health.OnKilled -= OnKilled;
            }

            OnBreakableTakeDamage = null;
            OnBreakableBreak = null;

            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Damage events need to integrity first, so subscribe to events here
            if (TryGetComponent(out EntityHealth damageable))
            {
                damageable.OnTakeDamage += OnTakeDamage;
                damageable.OnKilled += OnKilled;

                // Sub-piece health is hooked only when this object has its own EntityHealth;
                // without it, sub-piece deaths never reach ShouldBreak.
                int count = subBreakables.Length;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        EntityBehaviour breakable = subBreakables[i];
                        // The out variable is reused, so from here damageable refers to the
                        // sub-piece's health.
                        if (breakable.TryGetComponent(out damageable))
                        {
                            damageable.OnTakeDamage += OnSubBreakableDamage;
                            damageable.OnKilled += OnSubBreakableKill;
                        }
                    }
                }
            }

            // Set integrity after hit and kill events have been setup
            SetIntegrityAmount(startIntegrity);

            SaveLoadManager.AddSaveComponent(this, this);
        }

        /// <summary>
        /// Counts the sub-pieces whose EntityHealth reports dead; pieces without health never
        /// count. Example: three sub-pieces, breakCount 2 and two dead give 2 &gt;= 2, so true.
        /// With no sub-pieces it is always false.
        /// </summary>
        public bool ShouldBreak()
        {
            if (subBreakables.Length > 0)
            {
                int broken = 0;
                foreach (EntityBehaviour breakable in subBreakables)
                {
                    if (breakable.TryGetComponent(out EntityHealth damageable) && damageable.IsDead)
                    {
                        broken++;
                    }
                }

                if (broken >= breakCount)
                {
                    return true;
                }
            }
            return false;
        }

        public void Break(GameObject instigator)
        {
            // Default break for callers without a damage event: a 0.25 impulse straight down on
            // the loose sub-pieces.
            Break(Vector3.down, 0.25f, ForceMode.Impulse, instigator);
        }

        public void Break(DamageEventInfo damageEvent)
        {
            Break(damageEvent, true);
        }

        public void Break(DamageEventInfo damageEvent, bool playSound)
        {
            // If point equals origin, the normalized direction is the zero vector, so sub-pieces
            // get no push.
            Vector3 direction = (damageEvent.point - damageEvent.origin).normalized;
            float strength = damageEvent.force.strength;
            ForceMode forceMode = damageEvent.force.forceMode;
            GameObject instigator = damageEvent.instigator;
            Break(direction, strength, forceMode, instigator, playSound);
            OnBreakableBreak?.Invoke(damageEvent);
        }

        public void Break(Vector3 direction, float strength, ForceMode forceMode, GameObject instigator)
        {
            Break(direction, strength, forceMode, instigator, true);
        }

        /// <summary>
        /// Nothing checks for an earlier break; calling this again repeats every effect and scales
        /// the live sub-pieces by ScaleAmount once more.
        /// </summary>
        public void Break(Vector3 direction, float strength, ForceMode forceMode, GameObject instigator, bool playSound)
        {
            int count;

            // Break sub Breakables
            if (subBreakables.Length > 0)
            {
                foreach (EntityBehaviour breakable in subBreakables)
                {
                    if (breakable.TryGetComponent(out EntityHealth damageable))
                    {
                        // Unhooks first, so a sub-piece's later hits and death cannot re-enter
                        // this object; dead pieces are then left untouched and unscaled.
                        damageable.OnTakeDamage -= OnSubBreakableDamage;
                        damageable.OnKilled -= OnSubBreakableKill;
                        if (damageable.IsDead) continue;
                    }

                    // Only live pieces are scaled; for example, ScaleAmount 0.9 shrinks each one
                    // to 90 percent of its size.
                    if (config.ScaleAmount != 1f)
                    {
                        breakable.transform.localScale *= config.ScaleAmount;
                    }

                    if (breakable.TryGetComponent(out PhysicsBehaviour physBehaviour))
                    {
                        physBehaviour.SetAwake(true);
                        physBehaviour.SetInstigator(instigator);
                        physBehaviour.SetKinematic(false);
                        physBehaviour.SetGravity(true);
                        // With zero strength the pieces are woken and fall under gravity without a
                        // push.
                        if (strength > 0f)
                        {
                            physBehaviour.AddForce(direction * strength, forceMode);
                        }
                    }
                }
            }

            // Update decal
            if (hintDecal)
            {
                hintDecal.SetActive(false);
            }

            // Trigger reaction
            if (reactionTarget && reactionTarget.TrySetInstigator(instigator))
            {
                reactionTarget.SetReactive(true);
            }

            // Open portal
            if (occluderPortal)
            {
                occluderPortal.open = true;
            }

            if (portalWindow)
            {
                // 1 is the value for a broken or zero-integrity object; the config modifiers apply
                // only while intact.
                portalWindow.SetRangeModifier(1f);
                portalWindow.SetFadeTimeMultiplier(1f);
            }

            count = weatherObjects.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    weatherObjects[i].SetActive(false);
                }
            }

            // Allow sound to pass through sound barrier
            if (soundPortal)
            {
                soundPortal.SetOpenState(true);
            }

            // Play break sound
            if (playSound && config.BreakSound && base.model && base.model.TryGetSoundSource(0, out SoundSource soundSource))
            {
                soundSource.Play(config.BreakSound, instigator);
            }

            lastInstigator = instigator;

            OnBreak?.Invoke(instigator);
            OnSetBroken?.Invoke(true);

            // Set only after OnBreak and OnSetBroken, so their listeners still read IsBroken as
            // false.
            isBroken = true;
        }

        /// <summary>
        /// Applies the broken or intact look directly, as LoadData does; unlike Break, it leaves
        /// sub-pieces, integrity and sound alone and raises neither OnBreak nor OnBreakableBreak.
        /// </summary>
        public void SetBroken(bool broken)
        {
            isBroken = broken;

            // Update decal
            if (hintDecal)
            {
                hintDecal.SetActive(!isBroken);
            }

            // Trigger reaction
            if (reactionTarget && reactionTarget.TrySetInstigator(lastInstigator))
            {
                reactionTarget.SetReactive(broken);
            }

            // Open portal
            if (occluderPortal)
            {
                occluderPortal.open = isBroken;
            }

            if (portalWindow)
            {
                // While intact, the window uses the config's range and fade modifiers; broken sets
                // both to 1.
                portalWindow.SetRangeModifier(broken ? 1f : config.PortalWindowRangeModifier);
                portalWindow.SetFadeTimeMultiplier(broken ? 1f : config.PortalWindowFadeTimeMultiplier);
            }

            int count = weatherObjects.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    weatherObjects[i].SetActive(!isBroken);
                }
            }

            // Allow sound to pass through sound barrier
            if (soundPortal)
            {
                soundPortal.SetOpenState(isBroken);
            }

            OnSetBroken?.Invoke(broken);
        }

        /// <summary>
        /// Stores the value as given, without clamping, events or breaking, and only retunes the
        /// portal window: 0 gives 1 for both modifiers, while 50 gives the config values.
        /// </summary>
        public void SetIntegrityAmount(int value)
        {
            integrityAmount = value;

            if (portalWindow)
            {
                portalWindow.SetRangeModifier(value > 0 ? config.PortalWindowRangeModifier : 1f);
                portalWindow.SetFadeTimeMultiplier(value > 0 ? config.PortalWindowFadeTimeMultiplier : 1f);
            }
        }

        /// <summary>
        /// Example: integrity 30 and a hit of 50 give -20, clamped to 0. Listeners hear the hit,
        /// the state with the lowest threshold is applied, then Break runs with sound.
        /// </summary>
        public void ModifyIntegrityAmount(DamageEventInfo damageEvent)
        {
            if (integrityAmount <= 0) return;

            integrityAmount = integrityAmount - damageEvent.amount;

            if (integrityAmount < 0) integrityAmount = 0;

            OnBreakableTakeDamage?.Invoke(damageEvent);

            // Runs on every hit, so a hit that stays within the same band applies that state
            // again, replaying its effects and debris.
            if (TryGetDamageState(integrityAmount, out DamageState damageState))
            {
                SetDamageState(damageState, damageEvent);
            }

            if (integrityAmount <= 0) Break(damageEvent);
        }

        /// <summary>
        /// Picks the state with the smallest integrityPercentage that is still at or above the
        /// current fraction; ties go to the later entry, and nothing is found when the fraction is
        /// above every threshold. Example: thresholds 0.75, 0.5 and 0.25 with integrity 40 of 100
        /// give 0.4, so 0.5 is chosen.
        /// </summary>
        private bool TryGetDamageState(int integrity, out DamageState damageState)
        {
            int count = damageStates.Length;
            if (count > 0)
            {
                // prevStep only shrinks, so each accepted entry lowers the bound and the last one
                // accepted is the minimum, whatever the array order.
                float prevStep = 1f;
                float integrityStep = integrity * 1f / (integrityMax * 1f);

                int closest = -1;

                for (int i = 0; i < count; i++)
                {
                    if (integrityStep <= damageStates[i].integrityPercentage 
                        && damageStates[i].integrityPercentage <= prevStep)
                    {
                        prevStep = damageStates[i].integrityPercentage;
                        closest = i;
                    }
                }

                if (closest != -1)
                {
                    damageState = damageStates[closest];
                    return true;
                }
            }

            damageState = null;
            return false;
        }

        private void SetDamageState(DamageState damageState)
        {
            // A state without a model keeps the current model visible; with one, the base model is
            // hidden and the state's model is shown.
            if (damageState.model)
            {
                if (base.model) base.model.gameObject.SetActive(false);

                damageState.model.SetActive(true);
            }
        }

        private void SetDamageState(DamageState damageState, DamageEventInfo damageEvent)
        {
            // Same direction rule as Break: from the hit origin toward the hit point.
            Vector3 direction = (damageEvent.point - damageEvent.origin).normalized;

            SetDamageState(damageState);

            if (damageState.fx.Length > 0)
            {
                foreach (VFXSystem fx in damageState.fx)
                {
                    fx.gameObject.SetActive(true);
                    fx.SetTargetDirection(direction);
                    fx.Play();
                }
            }

            if (damageState.debris.Length > 0)
            {
                int count = damageState.debris.Length;
                for (int i = 0; i < count; i++)
                {
                    PhysicsBehaviour debris = damageState.debris[i];
                    // Whether or not activate shows the debris, it is still woken and given the
                    // state's physics settings.
                    if (damageState.activate) debris.gameObject.SetActive(true);

                    debris.SetAwake(true);
                    debris.SetKinematic(damageState.isKinematic);
                    debris.SetGravity(damageState.hasGravity);

                    if (damageState.applyForce)
                    {
                        debris.AddForce(direction * damageEvent.force.strength, damageEvent.force.forceMode);
                    }
                }
            }
        }

        [System.Serializable]
        public class DamageState
        {
            [Range(0f, 1f)]
            public float integrityPercentage;

            [SerializeField] public GameObject model;

            [Header("FX")]
            public VFXSystem[] fx;

            [Header("Physics")]
            public PhysicsBehaviour[] debris;
            public bool activate;
            public bool isKinematic;
            public bool hasGravity;
            public bool applyForce;
        }
    }
}
