/*
 * Tracks an entity's life, poise, sanity and oxygen, turns incoming hits into a damage result, and
 * handles death by spawning corpses, giblets or swap entities. Hits enter through OnAttacked or
 * the TakeDamage overloads. These fill one reused DamageEventInfo and pass it to
 * TakeDamage(DamageEventInfo), which applies defense configs, critical and condition flags, armor
 * and lifesteal. SetLifeAmount then either updates the damage state or calls Kill. OnUpdate counts
 * down the invincibility, flinch, poise and oxygen timers and a one-frame death delay, and
 * ShouldSleep keeps the component awake while any of them run. Values are saved as fractions of
 * their maxima through the ISaveComponent members and restored by LoadData.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Elnevel;
using Elnevel.VFX;
using Elnevel.Sound;
using Elnevel.Saving;
using Elnevel.Players;
using Elnevel.Physics;
using Elnevel.World;
using Elnevel.Entity.Weapons;

namespace Elnevel.Entity
{    
    /// <summary>
    /// Most behaviour is read from od, the EntityHealthConfig assigned in the inspector or by
    /// SetConfiguration. OnEntityInitialize registers the component with SaveLoadManager, under the
    /// owning EntityBehaviour when one exists and under the GameObject otherwise.
    /// </summary>
    public class EntityHealth : EntityComponent, ISaveComponent
    {
        #region Data Types

        /// <summary>
        /// Snapshot written by SaveData and read by LoadData. Life, poise, sanity and oxygen are
        /// stored as fractions of their maxima, so LoadData rebuilds whole amounts from whatever
        /// maxima the current config gives. The poise, sanity and oxygen fields keep their default
        /// zero when the matching feature is disabled.
        /// </summary>
        protected struct HealthData
        {
            public float    percentage;
            public float    invincibilityTime;
            public int      invincibilityFrames;
            public float    poisePercentage;
            public float    poiseTickTimer;
            public float    poiseImmuneTimer;
            public float    sanityPercentage;
            /// <summary>
            /// Holds sanityCapMin, the lowest fraction of the sanity maximum that ApplySanityDamage
            /// lets sanity fall to.
            /// </summary>
            public float    sanityMin;
            public float    oxygenPercentage;
        }

        #endregion
        #region Inspector Events

        /// <summary>
        /// Raised by SetLifeAmount with the value it was asked for, before clamping, and only while
        /// life stays above zero.
        /// </summary>
        public System.Action<int>                       OnChanged;                       
        /// <summary>
        /// Raised right after OnChanged with the clamped life fraction.
        /// </summary>
        public System.Action<float>                     OnChangedPercentage;                       
        public Action<EntityHealthStateInfo>            OnStateChange;
        public Action<DamageEventInfo>                  OnFlinch;
        public Action<DamageEventInfo>                  OnTakeDamage;
        public Action<AttackHitInfo>                    OnAttack;
        public Action<DamageEventInfo>                  OnKilled;

        /// <summary>
        /// These entity-level events pass the owning EntityBehaviour rather than event data. The
        /// life-change one fires only when the clamped amount actually differs from the previous
        /// amount.
        /// </summary>
        public Action<EntityBehaviour>                 OnEntityLifeAmountChange;
        public Action<EntityBehaviour>                 OnEntityTakeDamage;
        public Action<EntityBehaviour>                 OnEntityKilled;
        #endregion
        #region Inspector Instance Variables

        /// <summary>
        /// Applied by OnEntityInitialize only when nothing has set the amount yet. ShouldSave also
        /// compares the current life against it.
        /// </summary>
        [SerializeField][Range(0f, 1f)] protected float         startPercentage = 1f;
        /// <summary>
        /// Floor for sanity as a fraction of its maximum. It is copied into sanityCapMin at first
        /// initialization and compared by ShouldSave.
        /// </summary>
        [SerializeField][Range(0f, 1f)] protected float         startSanityCapMin = 1f;
        [SerializeField][Range(0f, 1f)] protected float         startSanityPercentage = 1f;
        [SerializeField] protected EntityHealthConfig           od;
        [SerializeField] private EntityDefenseConfig            startDefenseOverride;
        /// <summary>
        /// Unlike the invincibility timers, this flag also makes TakeDamage play the
        /// invulnerability hit FX on a blocked hit. SetInvulnerable changes it at runtime.
        /// </summary>
        [SerializeField] protected bool                         invulnerable;
        /// <summary>
        /// With this set, TakeDamage still runs every step, including lifesteal, flinch, poise and
        /// events, but never subtracts life.
        /// </summary>
        [SerializeField] protected bool                         infiniteLife;

        [SerializeField] private TransformScaler                transformScaler;
        [SerializeField] private TransformShake                 transformShake;
        [SerializeField] private SoundBlocker                   soundBlocker;

        #endregion
        #region Static Variables

        /// <summary>
        /// Keys under which AddProperties exposes values to the entity property system. Each key is
        /// paired with one getter and one setter method further down.
        /// </summary>
        private static PropertyName                             componentId = "component_health";
        private static PropertyName                             lifeAmountPropertyId = "lifeAmount";
        private static PropertyName                             lifeAmountMaxModifierPropertyId = "lifeAmountMaxModifier";
        private static PropertyName                             lifePercentagePropertyId = "lifePercentage";
        private static PropertyName                             defensePropertyId = "defenseProperty";
        private static PropertyName                             defenseConfigOverridePropertyId = "defenseConfigOverride";
        private static PropertyName                             poiseDamageModifierPropertyId = "poiseDamageModifier";
        private static PropertyName                             ignoreOxygenModifierPropertyId = "ignoreOxygenModifier";
        /// <summary>
        /// Reported through the SaveVersion property alongside the HealthData snapshot.
        /// </summary>
        private static SaveVersion                              saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Layers checked by the raycast in TryCreateGiblet that decides whether a giblet's spawn
        /// point is blocked from the entity's position.
        /// </summary>
        public static LayerMask                                 gibletObstructionCheckLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Platform);

        #endregion
        #region Const

        /// <summary>
        /// Given to a freshly spawned corpse's health through AddInvincibilityFrames. OnUpdate
        /// removes one frame per call.
        /// </summary>
        private const int                                       corpseInvincibilityFrames = 2;
        private const string                                    loadId = "health";

        /// <summary>
        /// Seconds of invincibility, and of ignoring the damage source, given to spawned giblets.
        /// Swap targets receive the same invincibility time.
        /// </summary>
        protected const float                                   gibletInvincibilityTime = 1f;
        /// <summary>
        /// Upper bound of the random upward lift applied when a giblet's spawn point is obstructed.
        /// </summary>
        protected const float                                   gibletFloorCheckDistance = 0.5f;
        /// <summary>
        /// Height above a giblet's position from which the ground scan starts in TryCreateGiblet.
        /// </summary>
        protected const float                                   gibletFloorCheckOriginOffset = 0.5f;
        /// <summary>
        /// Seconds after an OnAttacked damage FX before the next one may play with sound.
        /// ShouldSleep also waits for this timer.
        /// </summary>
        protected const float                                   damageSFXCooldown = 0.5f;

        #endregion

        #region Instance Variables
        
        protected bool                                          isDead;

        /// <summary>
        /// SetLifeAmount keeps this within 0..LifeAmountMax. Kill, KillImmediate and SetDead write
        /// 0 directly.
        /// </summary>
        protected int                                           lifeAmount;
        /// <summary>
        /// Runtime scale on the configured maximum. GetLifeAmountMaxModifier multiplies it by any
        /// difficulty modifier before LifeAmountMax uses it.
        /// </summary>
        protected float                                         lifeAmountMaxModifier = 1f;
        protected int                                           poiseAmount;
        protected int                                           sanityAmount;
        protected int                                           oxygenAmount;
        protected int                                           meshIndex;
        /// <summary>
        /// Stays -1 until UpdateState applies a damage state. HasChangedDamageState compares it
        /// with startStateIndex.
        /// </summary>
        protected int                                           currentStateIndex = -1;
        /// <summary>
        /// Counted down by one per OnUpdate call, so it measures updates rather than seconds.
        /// </summary>
        protected int                                           invincibilityFrames;
        protected int                                           flinchSoundPriority;
        /// <summary>
        /// When this timer runs out, OnUpdate clears ignoreDamageSource. The overload of
        /// SetIgnoreDamageSource without a time leaves the source ignored until it is replaced.
        /// </summary>
        protected float                                         ignoreDamageSourceTimer;
        protected float                                         invincibilityTimer;
        protected float                                         damageSFXTimer;
        protected float                                         deathTime;
        /// <summary>
        /// Time left until the next poise recovery step. Flinch and ApplyPoiseDamage also set it,
        /// which delays recovery.
        /// </summary>
        protected float                                         poiseTickTimer;
        /// <summary>
        /// While positive, ApplyPoiseDamage and BreakPoise do nothing and recovery is paused. When
        /// it expires, UpdatePoise refills poise to its maximum.
        /// </summary>
        protected float                                         poiseImmuneTimer;
        protected float                                         flinchTimer;
        protected float                                         flinchGlobalCooldown;
        protected float                                         oxygenTickTimer;
        /// <summary>
        /// Fraction of the sanity maximum below which ApplySanityDamage will not push sanity.
        /// </summary>
        protected float                                         sanityCapMin;
        private float                                           oxygenDecayTimer;
        protected float                                         poiseDamageModifier = 1f;

        protected bool                                          ignoreOxygenModifier;
        private int                                             startStateIndex;
        /// <summary>
        /// Set to 1 by Kill. OnUpdate calls OnDeathComplete when it counts down to zero.
        /// </summary>
        protected int                                           deathDelayFrames;

        protected int                                           conditionIndex;
        protected TimerGroupHandler                             flinchCooldowns;
        protected EntityHealthConditionInfo                     conditionInfo;
        protected SurfaceContactFlags                           surfaceContactFlags;
        protected EntityDefenseConfig                           defense;
        protected EntityDefenseConfig                           defenseOverride;
        protected List<EntityDefenseProperty>                   defensePropertyList;
        protected VFXSystem[]                                   oxygenDecayFX;
        protected GameObject                                    ignoreDamageSource;
        /// <summary>
        /// The single event object that TryGetDamageEvent hands out and reuses for each hit routed
        /// through this component.
        /// </summary>
        protected DamageEventInfo                               damageEvent;
        /// <summary>
        /// Assigned by TakeDamage once a hit passes the invulnerability and ignored-source checks.
        /// Kill(), SetLifeAmount(int) and WasKilledBy read it.
        /// </summary>
        protected DamageEventInfo                               lastDamageEvent;
        protected EntityCorpse                                  corpse;
        #endregion

        #region Properties

        public bool                                             IsAlive => !isDead;
        public bool                                             IsDead => isDead;
        public bool                                             IsOxygenDecaying {get; protected set;}
        public bool                                             CanTargetByAI => od.CanTargetByAI;
        public bool                                             HasDamageStates => od.HasDamageStates;  
        public bool                                             HasChangedDamageState => currentStateIndex != startStateIndex;
        public bool                                             IgnoreDecal => od.ignoreDecal;
        public bool                                             IgnoreContactSound => od.ignoreContactSound;
        public bool                                             IgnoreContactFX => od.ignoreContactFX;
        public EntityBloodConfig                                BloodConfig => od.BloodConfig;
        /// <summary>
        /// True while the flag is set or either invincibility counter is still running.
        /// </summary>
        public bool                                             Invulnerable => invulnerable || invincibilityTimer > 0f || invincibilityFrames > 0;     
        public bool                                             Indestructible => od.Indestructible || Invulnerable;
        public bool                                             AllowProjectilePassthroughOnDeath => od.AllowProjectilePassthroughOnDeath;
        public bool                                             OverrideSurfaceType => od.OverrideSurfaceType;
        public bool                                             HasPoiseProperty => od.Poise.Enabled;
        public bool                                             HasSanityProperty => od.Sanity.Enabled;     
        public bool                                             RequiresOxygen => od.Oxygen.OxygenEnabled;   
        public bool                                             AllowLifesteal => od.Lifesteal.Enabled;
        public int                                              LifeAmount => lifeAmount;
        /// <summary>
        /// Rounds the configured maximum times the combined modifier. For example, AmountMax 150
        /// with a modifier of 0.5 gives 75, and 0.333 gives 49.95, which rounds to 50.
        /// </summary>
        public int                                              LifeAmountMax => Mathf.RoundToInt((!!od ? od.AmountMax : 100) * GetLifeAmountMaxModifier());
        /// <summary>
        /// Fraction of the current maximum. For example, 30 of 120 gives 0.25. Changing the max
        /// modifier changes this value without touching lifeAmount.
        /// </summary>
        public float                                            LifePercentage => lifeAmount / (LifeAmountMax * 1f);    
        public float                                            SanityAmountMax => od.Sanity.AmountMax;
        /// <summary>
        /// Uses the configured sanity maximum directly; no modifier applies, unlike life.
        /// </summary>
        public float                                            SanityPercentage => (sanityAmount * 1f) / (SanityAmountMax * 1f);
        public float                                            DeathTime => deathTime;
        public float                                            TimeSinceDeath => Time.time - deathTime;
        public SurfaceTypes                                     SurfaceType => od.SurfaceType;
        public DamageEventInfo                                  LastDamageEvent => lastDamageEvent;
        private DifficultySettings                              DifficultySettings => GameManager.DifficultySettings;
        public float                                            OxygenPercentage => (oxygenAmount * 1f) / (od.Oxygen.OxygenAmountMax * 1f);
        public int                                              OxygenAmountMax => od.Oxygen.OxygenAmountMax;

        /// <summary>
        /// Stays false until the first TryGetDamageEvent call, and that call replaces the event
        /// object created in OnEntityInitialize.
        /// </summary>
        private bool                                            HasInitializedDamageEvent {get;set;}
        private bool                                            HasOxygenDecayFX {get;set;}
        protected bool                                          HasFlinchProperty {get;set;}
        /// <summary>
        /// Set by LoadData, OnEntityInitialize and every SetLifeAmount call. Once it is true,
        /// OnEntityInitialize skips applying startPercentage and the start sanity values.
        /// </summary>
        [field: NonSerialized]
        protected bool                                          HasSetAmount {get;set;}
        protected bool                                          HasDefenseConfig {get;private set;}
        protected bool                                          HasDefenseConfigOverride {get;private set;}
        protected bool                                          HasDefenseProperties {get;private set;}

        #endregion
        #region Save

        public string                                           LoadID => loadId;
        /// <summary>
        /// Saves only when the state differs from what a fresh initialization would produce. That
        /// means life or sanity differing in whole rounded units, a moved sanity cap, or oxygen
        /// currently decaying. For example, with max 100, 75 life against startPercentage 1
        /// compares 75 with 100, so the component saves.
        /// </summary>
        public bool                                             ShouldSave 
        {
            get 
            {
                if(Mathf.RoundToInt(LifeAmountMax * LifePercentage) != Mathf.RoundToInt(LifeAmountMax * startPercentage))
                {
                    return true;
                }

                if(HasSanityProperty)
                {
                    if(Mathf.RoundToInt(SanityAmountMax * SanityPercentage) != Mathf.RoundToInt(SanityAmountMax * startSanityPercentage))
                    {
                        return true;
                    }

                    // An epsilon comparison, so any real change to the cap counts, however small.
                    if(Mathf.Abs(sanityCapMin - startSanityCapMin) > Mathf.Epsilon)
                    {
                        return true;
                    }
                }

                // Oxygen only matters while decaying, because SetOxygenDecay refills oxygen to
                // full whenever decay stops.
                if(RequiresOxygen && IsOxygenDecaying)
                {
                    return true;
                }

                return false;
            }
        }
        public SaveVersion                                      SaveVersion => saveVersion;
        public SaveComponentFlags                               SaveFlags => SaveComponentFlags.None;

        #endregion

        /// <summary>
        /// A dead entity saves a life fraction of 0 whatever lifeAmount holds, and LoadData treats
        /// 0 or less as dead. A living entity's fraction is passed through MathHelper.Round with 2
        /// decimal places.
        /// </summary>
        public virtual object  SaveData()
        {
            HealthData data = new HealthData()
            {
                percentage = isDead ? 0f : MathHelper.Round(LifePercentage, 2),
                invincibilityTime = invincibilityTimer,
                invincibilityFrames = invincibilityFrames,
            };

            if(HasPoiseProperty)
            {
                // Poise is stored as a fraction of od.Poise.AmountMax. For example, 30 of 60 saves
                // 0.5.
                data.poisePercentage = poiseAmount * 1f / (od.Poise.AmountMax * 1f);
                data.poiseTickTimer = poiseTickTimer;
                data.poiseImmuneTimer = poiseImmuneTimer;
            }

            if(HasSanityProperty)
            {
                data.sanityPercentage = sanityAmount * 1f / (od.Sanity.AmountMax * 1f);
                data.sanityMin = sanityCapMin;
            }

            if(RequiresOxygen)
            {
                data.oxygenPercentage = OxygenPercentage;
            }

            return data;
        }
        public virtual void    LoadData(object dataIn)
        {
            // Initialization runs before any loaded value is written, so the start values and full
            // poise and oxygen it sets are overwritten here and not the other way round.
            TryInitialize();            

            HealthData data = (HealthData)dataIn;
            // A saved fraction of 0 or less restores death instantly, raising OnKilled but
            // creating no corpse. Otherwise life is rebuilt against the current maximum; for
            // example, 0.46 of 150 gives 69.
            if(data.percentage <= 0f)
            {
                SetDead(true, true, false, true);
            }
            else
            {
                SetLifePercentageOfMax(data.percentage);
            }

            invincibilityTimer = data.invincibilityTime;
            invincibilityFrames = data.invincibilityFrames;
            
            if(HasPoiseProperty)
            {
                float poiseAmountF = data.poisePercentage * od.Poise.AmountMax;
                poiseAmount = Mathf.RoundToInt(poiseAmountF);
                poiseTickTimer = data.poiseTickTimer;
                poiseImmuneTimer = data.poiseImmuneTimer;

                // A loaded poise under one unit with no tick pending would never start recovering,
                // so a recovery tick is scheduled.
                if((poiseAmountF < 1f) && poiseTickTimer <= 0f)
                {
                    poiseTickTimer = od.Poise.RecoveryTickTime;
                }
            }

            if(HasSanityProperty)
            {
                sanityAmount = Mathf.RoundToInt(data.sanityPercentage * od.Sanity.AmountMax);
                sanityCapMin = data.sanityMin;
            }

            if(RequiresOxygen)
            {
                SetOxygenPercentageOfMax(data.oxygenPercentage);
            }

            // Woken so that any restored timers, such as invincibility or poise recovery, are
            // counted down by OnUpdate. HasSetAmount then protects these values from a later
            // initialization.
            Wake();
            HasSetAmount = true;
        }
       
        public override PropertyName    GetComponentId() => componentId;
        /// <summary>
        /// Config objects of any type other than EntityHealthConfig are ignored, leaving od
        /// unchanged.
        /// </summary>
        public override void            SetConfiguration(EntityComponentConfig config)
        {
            if(config is EntityHealthConfig healthConfig)
            {
                od = healthConfig;
            }
        }

        /// <summary>
        /// Life properties are always registered. The defense pair is registered only when the
        /// config has a defense config or a start override is assigned, and the poise modifier only
        /// when poise is enabled. The oxygen-ignore property is always registered.
        /// </summary>
        protected override void AddProperties()
        {
            AddProperty(new EntityProperty(lifeAmountPropertyId, SetLifeAmountPropertyValue, GetLifeAmountPropertyValue));
            AddProperty(new EntityProperty(lifeAmountMaxModifierPropertyId, SetLifeAmountMaxModifierPropertyValue, GetLifeAmountMaxModifierPropertyValue));
            AddProperty(new EntityProperty(lifePercentagePropertyId, SetLifePercentagePropertyValue, GetLifePercentagePropertyValue));

            if(od.HasDefenseConfig || startDefenseOverride)
            {
                AddProperty(new EntityProperty(defensePropertyId, SetDefensePropertyValue, GetDefensePropertyResult));
                AddProperty(new EntityProperty(defenseConfigOverridePropertyId, SetDefenseConfigOverridePropertyValue, GetDefenseConfigOverridePropertyResult));
            }

            if(od.Poise.Enabled)
            {
                AddProperty(new EntityProperty(poiseDamageModifierPropertyId, SetPoiseDamageModifierPropertyValue, GetPoiseDamageModifierPropertyValue));
            }

            AddProperty(new EntityProperty(ignoreOxygenModifierPropertyId, SetRequiresOxygenModifierPropertyValue, GetRequiresOxygenModifierPropertyResult));
        }

        protected override void     OnEntityInitialize()
        {
            // The condition starts as Fine and white. lastDamageEvent points at a starting event
            // so that Kill() and SetLifeAmount(int) have a non-null event before any hit.
            conditionInfo = new EntityHealthConditionInfo(EntityHealthCondition.Fine, Color.white);
            damageEvent = new DamageEventInfo();
            lastDamageEvent = damageEvent;

            if(!HasSetAmount)
            {
                // The start state index comes from startPercentage, the same value that
                // SetLifePercentageOfMax applies next, so HasChangedDamageState is false right
                // after initialization.
                startStateIndex = GetDamageStateIndex(startPercentage);
                SetLifePercentageOfMax(startPercentage);

                if(HasSanityProperty)
                {
                    sanityCapMin = startSanityCapMin;

                    float sanityAmountMax = od.Sanity.AmountMax;
                    // Start sanity is clamped between the cap and the maximum. For example, with
                    // AmountMax 100, startSanityPercentage 0.1 and cap 0.3, the clamp gives
                    // Clamp(10, 30, 100) = 30.
                    float sanityPercentageF = Mathf.Clamp(sanityAmountMax * startSanityPercentage, sanityAmountMax * sanityCapMin, sanityAmountMax);

                    sanityAmount = Mathf.RoundToInt(sanityPercentageF);                    
                }

                HasSetAmount = true;
            }

            // The start override is applied before the base defense is read. Surface contact flags
            // are recomputed again once HasDefenseConfig is known.
            if(startDefenseOverride)
            {
                SetDefenseConfigOverride(startDefenseOverride);
            }

            HasDefenseConfig = od.TryGetDefenseConfig(out defense);
            UpdateSurfaceContactFlags();

            // Flinch cooldown tracking exists only when the config defines flinch types.
            // UpdateFlinch and ShouldSleep rely on flinchCooldowns being set whenever
            // HasFlinchProperty is true.
            if(od.FlinchTypeCount > 0)
            {
                flinchCooldowns = new TimerGroupHandler();
                HasFlinchProperty = true;
            }

            // Poise and oxygen start full on every initialization. LoadData overwrites them
            // afterwards when a save exists.
            if(HasPoiseProperty)
            {
                poiseAmount = od.Poise.AmountMax;
            }

            if(RequiresOxygen)
            {
                oxygenAmount = OxygenAmountMax;
            }

            if(EntityBehaviour)
            {
                SaveLoadManager.AddSaveComponent(EntityBehaviour, this);
            }
            else
            {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            }
        }

        /// <summary>
        /// Convenience overload that always clears the reused event before returning it.
        /// </summary>
        public bool TryGetDamageEvent(out DamageEventInfo damageEvent)
        {
            return TryGetDamageEvent(true, out damageEvent);
        }
        /// <summary>
        /// Returns the same DamageEventInfo object on every call, cleared when clearData is true.
        /// The first call instead creates a fresh object and stores it, and the method returns true
        /// from then on. A caller that keeps the result sees its contents change on the next hit.
        /// </summary>
        public bool TryGetDamageEvent(bool clearData, out DamageEventInfo damageEvent)
        {
            if(HasInitializedDamageEvent)
            {
                damageEvent = this.damageEvent;
                if(clearData)
                {
                    damageEvent.Clear();
                }
            }
            else
            {
                damageEvent = new DamageEventInfo();
                this.damageEvent = damageEvent;
                HasInitializedDamageEvent = true;
            }

            return HasInitializedDamageEvent;
        }
        /// <summary>
        /// Clears the shared event in place, but only after TryGetDamageEvent has created it.
        /// </summary>
        public void ClearDamageEvent()
        {
            if(HasInitializedDamageEvent)
            {
                damageEvent.Clear();
            }
        }

        #region Sleep & Update

        /// <summary>
        /// Time-based timers drop by deltaTime, while invincibilityFrames and deathDelayFrames drop
        /// by one per call. Oxygen is only processed while decaying. Kill sets deathDelayFrames to
        /// 1, so OnDeathComplete runs on the first update after the kill.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if(invincibilityTimer > 0f)
            {
                invincibilityTimer -= deltaTime;
            }

            if(ignoreDamageSourceTimer > 0f)
            {
                ignoreDamageSourceTimer -= deltaTime;
                if(ignoreDamageSourceTimer <= 0f)
                {
                    ignoreDamageSource = null;
                }
            }

            if(invincibilityFrames > 0)
            {
                invincibilityFrames--;
            }

            if(damageSFXTimer > 0f)
            {
                damageSFXTimer -= deltaTime;
            }

            if(HasFlinchProperty)
            {
                UpdateFlinch(deltaTime);
            }

            if(HasPoiseProperty)
            {
                UpdatePoise(deltaTime);
            }

            if(IsOxygenDecaying)
            {
                UpdateOxygen(deltaTime);
            }

            if(deathDelayFrames > 0)
            {
                deathDelayFrames--;
                if(deathDelayFrames <= 0)
                {
                    OnDeathComplete();
                }
            }
        }
        /// <summary>
        /// While alive, any running invincibility, ignored-source, flinch, poise or oxygen timer
        /// keeps the component awake. Methods that start these timers call Wake for that reason.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if(lifeAmount > 0)
            {
                if(invincibilityTimer > 0f || invincibilityFrames > 0)
                {
                    return false;
                }

                if(ignoreDamageSourceTimer > 0f)
                {
                    return false;
                }

                if(HasFlinchProperty)
                {
                    if(flinchTimer > 0f || flinchGlobalCooldown > 0f || flinchCooldowns.TimerCount > 0)
                    {
                        return false;
                    }
                }

                if(HasPoiseProperty)
                {
                    if(poiseTickTimer > 0f)
                    {
                        return false;
                    }

                    if(poiseImmuneTimer > 0f)
                    {
                        return false;
                    }
                }

                if(IsOxygenDecaying)
                {
                    return false;
                }
            }            

            // These two checks also apply at zero life, so a dead entity stays awake until its
            // damage sound cooldown and death delay are finished.
            if(damageSFXTimer > 0f)
            {
                return false;
            }

            if(deathDelayFrames > 0)
            {
                return false;
            }            

            return true;
        }

        #endregion
        #region Invulnerability

        /// <summary>
        /// Does not call Wake, because this flag needs no timer to be counted down.
        /// </summary>
        public void         SetInvulnerable(bool invulnerable)
        {
            this.invulnerable = invulnerable;
        }
        
        #endregion
        #region Defense

        /// <summary>
        /// The override config wins when it has a property for the damage type; otherwise the base
        /// defense is used. Hitbox defenses are not consulted here, unlike in TakeDamage.
        /// </summary>
        public bool         IsImmune(DamageTypeConfig damageType)
        {
            EntityDefenseProperty property;
            if(HasDefenseConfigOverride && defenseOverride.TryGetDefenseProperty(damageType, out property))
            {
                return property.IsImmune;
            }
            else if(HasDefenseConfig && defense.TryGetDefenseProperty(damageType, out property))
            {
                return property.IsImmune;
            }

            return false;
        }
        
        #endregion
        #region Condition

        public virtual EntityHealthConditionInfo    GetConditionInfo() => conditionInfo;

        #endregion
        #region Critical Hits

        /// <summary>
        /// Get a flag value which encompasses all flags a received hit checks for that also
        /// apply to this health component.
        /// </summary>
        protected DamageCriticalFlags   GetDamageCriticalFlags(AttackHitInfo hit)
        {
            // A critical flag is added only when the hit asks for that check and the matching
            // virtual test agrees. Both tests return false in this class, so the result is None
            // unless IsBackstab or IsHeadshot is overridden.
            DamageCriticalFlags     criticalFlags = DamageCriticalFlags.None;

            if(hit.HasHitFlags(AttackHitFlags.Backstab))
            {
                if(IsBackstab(hit))
                {
                    criticalFlags |= DamageCriticalFlags.Backstab;
                }
            }

            if(hit.HasHitFlags(AttackHitFlags.Headshot))
            {
                if(IsHeadshot(hit))
                {
                    criticalFlags |= DamageCriticalFlags.Headshot;
                }
            }

            return criticalFlags;
        }
        /// <summary>
        /// Get a flag value which encompasses all flags a received hit does NOT check for that
        /// would be checked by default by this health component.
        /// </summary>
        protected DamageCriticalFlags   GetRestrictedDamageCriticalFlags(AttackHitInfo hit)
        {
            // OnAttacked removes these flags from the event. A backstab or headshot flag copied
            // from the hit therefore survives only when the hit itself requested that check.
            DamageCriticalFlags     criticalFlags = DamageCriticalFlags.None;

            if(!hit.HasHitFlags(AttackHitFlags.Backstab))
            {
                criticalFlags |= DamageCriticalFlags.Backstab;
            }

            if(!hit.HasHitFlags(AttackHitFlags.Headshot))
            {
                criticalFlags |= DamageCriticalFlags.Headshot;
            }

            return criticalFlags;
        }
        protected DamageConditionFlags  GetDamageConditionFlags(AttackHitInfo hit)
        {
            // Silent and Backstab hit flags become condition flags directly, without the geometric
            // test that the critical Backstab flag requires.
            DamageConditionFlags    conditionFlags = DamageConditionFlags.None;

            if(hit.HasHitFlags(AttackHitFlags.Silent))
            {
                conditionFlags |= DamageConditionFlags.Silent;
            }

            if(hit.HasHitFlags(AttackHitFlags.Backstab))
            {
                conditionFlags |= DamageConditionFlags.Backstab;
            }

            return conditionFlags;
        }
        protected virtual bool          IsBackstab(AttackHitInfo hit) => false;
        protected virtual bool          IsHeadshot(AttackHitInfo hit) => false;

        /// <summary>
        /// Base versions never report criticals. DoCriticalFail is called by TakeDamage when a
        /// defense blocks a critical, and it does nothing here.
        /// </summary>
        public virtual bool             IsCritical(DamageEventInfo damageEvent) => false;
        public virtual bool             IsCritical(AttackHitInfo hit) => false;

        public virtual bool             ShouldCriticalFail(AttackHitInfo hit, DamageCriticalFlags criticalFlags)
        {
            return false;
        }
        public virtual void             DoCriticalFail(DamageCriticalFlags criticalFlags, EntityDefenseConfig defense, DamageEventInfo damageEvent)
        {

        }

        #endregion

        public virtual bool IsSilent(DamageEventInfo damageEvent) => damageEvent.IsSilent;
        /// <summary>
        /// A hit counts as a fall when its condition flags include the Gravity bit.
        /// </summary>
        public virtual bool IsFall(DamageEventInfo damageEvent)
        {
            return (damageEvent.conditionFlags & DamageConditionFlags.Gravity) != 0;
        }

        #region Modifiers

        /// <summary>
        /// Multiply scales the current life by an integer; for example, 40 × 2 = 80, which
        /// SetLifeAmount then clamps to the maximum. Any modify type not listed is ignored.
        /// </summary>
        public void Apply(EntityStatModifyType modifyType, int value, GameObject instigator)
        {
            switch(modifyType)
            {
                case EntityStatModifyType.Add : ModifyLifeAmount(value); break;
                case EntityStatModifyType.Replace: SetLifeAmount(value); break;
                case EntityStatModifyType.Multiply : SetLifeAmount(lifeAmount * value); break;
            }
        }

        #endregion
        #region Amount

        /// <summary>
        /// Without an explicit event, a kill caused by this call is attributed to lastDamageEvent.
        /// </summary>
        public void     SetLifeAmount(int value)
        {
            SetLifeAmount(value, lastDamageEvent);
        }
        public void     SetLifeAmount(int value, DamageEventInfo damageEvent)
        {
            int lastLifeAmount = lifeAmount;
            // For example, with a maximum of 100, a value of 130 stores 100 and a value of -5
            // stores 0, which leads to Kill.
            lifeAmount = Mathf.Clamp(value, 0, LifeAmountMax);

            if(lifeAmount > 0)
            {
                if(transformScaler)
                {
                    // The scaler is given the new life fraction and 0.25 as its target.
                    transformScaler.SetTargetScale(LifePercentage, 0.25f);
                }

                if(lifeAmount != lastLifeAmount)
                {
                    OnEntityLifeAmountChange?.Invoke(entityBehaviour);
                }

                OnChanged?.Invoke(value);
                OnChangedPercentage?.Invoke(LifePercentage);
                // Damage states are re-evaluated on every life change above zero, including heals,
                // so a mesh can switch back to a healthier state.
                UpdateState(LifePercentage);
            }
            else
            {
                // Zero or less goes to Kill with the given event instead of raising the change
                // events.
                Kill(damageEvent);
            }

            HasSetAmount = true;
        }
        /// <summary>
        /// Scales the current amount, not the maximum. For example, 80 life with 0.5 sets 40.
        /// </summary>
        public void     SetLifePercentage(float percentage)
        {
            int value = Mathf.RoundToInt(lifeAmount * percentage);
            SetLifeAmount(value);
        }
        /// <summary>
        /// Scales the maximum. For example, a maximum of 120 with 0.25 sets 30.
        /// </summary>
        public void     SetLifePercentageOfMax(float percentage)
        {
            int value = Mathf.RoundToInt(LifeAmountMax * percentage);
            SetLifeAmount(value);
        }
        public void     ModifyLifeAmount(int value)
        {
            SetLifeAmount(lifeAmount + value);
        }
        /// <summary>
        /// Subtracts the event's amount, so a kill caused by this hit is attributed to this event.
        /// </summary>
        public void     ModifyLifeAmount(DamageEventInfo damageEvent)
        {
            SetLifeAmount(lifeAmount - damageEvent.amount, damageEvent);
        }

        private EntityPropertyResult    GetLifeAmountPropertyValue()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.intValue = LifeAmount;

            return result;
        }
        /// <summary>
        /// Divide uses integer division before rounding. For example, 75 divided by 2 gives 37. A
        /// divisor of 0 leaves life unchanged.
        /// </summary>
        private void                    SetLifeAmountPropertyValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation mathOperation = propertyParams.operation;
            int value = propertyParams.intValue;
            
            switch(mathOperation)
            {
                case MathArithmeticOperation.Equal: SetLifeAmount(value); break;
                case MathArithmeticOperation.Add: ModifyLifeAmount(value); break;
                case MathArithmeticOperation.Subtract: ModifyLifeAmount(-value); break;
                case MathArithmeticOperation.Multiply: value = Mathf.RoundToInt(LifeAmount * value); SetLifeAmount(value); break;
                case MathArithmeticOperation.Divide: if(value != 0) { value = Mathf.RoundToInt(LifeAmount / value); SetLifeAmount(value); } break;
            }
        }

        /// <summary>
        /// Multiplies the runtime modifier by the difficulty modifier that the config matches for
        /// the current difficulty flags. For example, 1.2 × 0.5 gives 0.6.
        /// </summary>
        public float    GetLifeAmountMaxModifier()
        {
            float result = lifeAmountMaxModifier;
            if(od.ModifierCount > 0)
            {
                if(od.TryGetModifier(DifficultySettings.GetDifficultyFlags(), out EntityHealthModifier modifier))
                {
                    result *= modifier.amountMaxMod;
                }
            }

            return result;
        }
        public void     SetLifeAmountMaxModifier(float value)
        {
            lifeAmountMaxModifier = value;
        }
        public void     ModifyLifeAmountMaxModifier(float value)
        {
            lifeAmountMaxModifier += value;
        }
        private EntityPropertyResult        GetLifeAmountMaxModifierPropertyValue()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.floatValue = lifeAmountMaxModifier;

            return result;
        }
        /// <summary>
        /// Changing the modifier does not rescale lifeAmount. The new maximum is only enforced when
        /// SetLifeAmount next clamps.
        /// </summary>
        private void                        SetLifeAmountMaxModifierPropertyValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation mathOperation = propertyParams.operation;
            float value = propertyParams.floatValue;
            float amountModifier = lifeAmountMaxModifier;

            switch(mathOperation)
            {
                case MathArithmeticOperation.Equal: SetLifeAmountMaxModifier(value); break;
                case MathArithmeticOperation.Add: ModifyLifeAmountMaxModifier(value); break;
                case MathArithmeticOperation.Subtract: ModifyLifeAmountMaxModifier(-value); break;
                case MathArithmeticOperation.Multiply: SetLifeAmountMaxModifier(amountModifier * value); break;
                case MathArithmeticOperation.Divide: if(value != 0f) { SetLifeAmountMaxModifier(amountModifier / value); } break;
            }
        }

        /// <summary>
        /// Adds a share of the current life, not of the maximum. For example, 80 life with 0.25
        /// adds 20.
        /// </summary>
        public void ModifyLifePercentage(float percentage)
        {
            int value = Mathf.RoundToInt(lifeAmount * percentage);
            ModifyLifeAmount(value);
        }

        private EntityPropertyResult    GetLifePercentagePropertyValue()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.floatValue = LifePercentage;

            return result;
        }
        /// <summary>
        /// Add and Subtract work on the current amount, while Equal, Multiply and Divide work on
        /// the maximum. For example, with 50 of 100, Add 0.2 gives 60, but Multiply 2 sets 0.5 × 2
        /// = 1.0, which is 100.
        /// </summary>
        private void                    SetLifePercentagePropertyValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation mathOperation = propertyParams.operation;
            float value = propertyParams.floatValue;
            float currentValue = LifePercentage;
            
            switch(mathOperation)
            {
                case MathArithmeticOperation.Equal: SetLifePercentageOfMax(value); break;
                case MathArithmeticOperation.Add: ModifyLifePercentage(value); break;
                case MathArithmeticOperation.Subtract: ModifyLifePercentage(-value); break;
                case MathArithmeticOperation.Multiply: SetLifePercentageOfMax(currentValue * value); break;
                case MathArithmeticOperation.Divide: if(value != 0f) { SetLifePercentageOfMax(currentValue / value); } break;
            }
        }

        #endregion
        #region State

        /// <summary>
        /// Looks up the config state at currentStateIndex, triggering initialization first so that
        /// the index has been set.
        /// </summary>
        public EntityHealthStateInfo    GetDamageState()
        {
            if(!HasInitialized)
            {
                TryInitialize();
            }

            return od.GetDamageState(currentStateIndex);
        }
        /// <summary>
        /// Returns -1 when there is no config or the config has no damage states.
        /// </summary>
        private int     GetDamageStateIndex(float lifePercentage)
        {
            if(!HasInitialized)
            {
                TryInitialize();
            }

            int stateIndex = -1;

            if(od && od.HasDamageStates)
            {
                stateIndex = od.GetDamageStateIndex(lifePercentage);
            }

            return stateIndex;
        }
        /// <summary>
        /// Does nothing on -1 or on the state already shown. Otherwise it swaps the model mesh,
        /// with invalid decals removed, and opens the occluder portal for states that do not
        /// occlude. It records the index before raising OnStateChange.
        /// </summary>
        private void    UpdateState(float lifePercentage)
        {
            if(od && od.HasDamageStates)
            {
                int stateIndex = od.GetDamageStateIndex(lifePercentage);
                if(stateIndex != -1)
                {
                    if(stateIndex != currentStateIndex)
                    {
                        EntityHealthStateInfo stateInfo = od.GetDamageState(stateIndex);

                        if(entityBehaviour && entityBehaviour.Model)
                        {
                            if(stateInfo.mesh)
                            {
                                entityBehaviour.Model.SetMesh(stateInfo.mesh, stateInfo.convexCollider, removeInvalidDecals: true);
                            }

                            if(entityBehaviour.Model.OccluderPortal)
                            {
                                entityBehaviour.Model.OccluderPortal.open = !stateInfo.occlude;
                            }
                        }

                        currentStateIndex = stateIndex;
                        OnStateChange?.Invoke(stateInfo);
                    }       
                }
            }
        }

        #endregion

        /// <summary>
        /// Ignores the source with no timer, so it stays ignored until another call replaces it.
        /// </summary>
        public void SetIgnoreDamageSource(GameObject sourceObject)
        {
            ignoreDamageSource = sourceObject;
        }
        /// <summary>
        /// The source is cleared by OnUpdate once the time runs out. Wake makes sure that countdown
        /// actually runs.
        /// </summary>
        public void SetIgnoreDamageSource(GameObject sourceObject, float time)
        {
            ignoreDamageSource = sourceObject;
            ignoreDamageSourceTimer = time;
            Wake();
        }
        /// <summary>
        /// Adds to any time remaining. For example, 0.5 seconds left plus 1 gives 1.5.
        /// </summary>
        public void AddInvincibilityTime(float time)
        {
            invincibilityTimer += time;
            Wake();
        }
        public void AddInvincibilityFrames(int frames)
        {
            invincibilityFrames += frames;
            Wake();
        }

        /// <summary>
        /// Multiplier passed to DamageEventInfo.CalculateAmount in TakeDamage. It is 1 here and may
        /// be overridden per instigator.
        /// </summary>
        protected virtual float GetIncomingDamageModifier(GameObject instigator) => 1f;

        #region Take Damage

        /// <summary>
        /// The integer overloads build an event with amount, min and max all equal to the value, no
        /// hitbox, this transform's position and an up normal, and then run the full pipeline.
        /// </summary>
        public DamageEventInfo  TakeDamage(int value)
        {
            return TakeDamage(value, DamageTypeFlags.None, null);
        }
        public DamageEventInfo  TakeDamage(int value, bool playSound)
        {
            return TakeDamage(value, DamageTypeFlags.None, null, playSound);
        }
        /// <summary>
        /// With no instigator given, the owning entity's GameObject, or this GameObject, is used as
        /// both instigator and source.
        /// </summary>
        public DamageEventInfo  TakeDamage(DamageConfig damageConfig)
        {
            return TakeDamage(damageConfig, entityBehaviour ? entityBehaviour.gameObject : gameObject);
        }
        public DamageEventInfo  TakeDamage(DamageConfig damageConfig, GameObject instigator)
        {
            return TakeDamage(damageConfig, instigator, instigator);
        }
        /// <summary>
        /// Copies the config's ranges and flags into the shared event. It starts amount at
        /// AmountMin and keeps the config attached, so TakeDamage later reads armor, sanity and
        /// lifesteal values from it.
        /// </summary>
        public DamageEventInfo  TakeDamage(DamageConfig damageConfig, GameObject instigator, GameObject source)
        {
            EntityBehaviour ownerEntity = entityBehaviour;

            DamageEventInfo result;
            if(TryGetDamageEvent(out result))
            {
                result.SetConfiguration(damageConfig);
                result.amount = damageConfig.AmountMin;
                result.amountMin = damageConfig.AmountMin;
                result.amountMax = damageConfig.AmountMax;
                result.damageType = damageConfig.DamageType;
                result.poiseDamage = damageConfig.PoiseDamage;
                result.hitboxIndex = -1;
                result.target = ownerEntity.gameObject;
                result.instigator = instigator;
                result.source = source;
                result.point = tr.position;
                result.normal = Vector3.up;
                result.time = Time.time;
                result.ignoreInvincibilityTimer = damageConfig.IgnoreInvincibilityTimer;
            
                result = TakeDamage(result);
            }             

            return result;
        }
        /// <summary>
        /// The amount is computed by DamageParams, which is told whether the owner is a
        /// PlayerEntity.
        /// </summary>
        public DamageEventInfo  TakeDamage(DamageParams damageParams)
        {
            bool isPlayer = entityBehaviour is PlayerEntity;
            int value = damageParams.CalculateAmount(isPlayer);

            return TakeDamage(value, damageParams.damageType, null);
        }
        public DamageEventInfo  TakeDamage(DamageParams damageParams, GameObject instigator)
        {
            EntityBehaviour ownerEntity = entityBehaviour;           

            DamageEventInfo result;
            if(TryGetDamageEvent(out result))
            {
                result.amountMin = damageParams.amountMin;
                result.amountMax = damageParams.amountMax;
                result.damageType = damageParams.damageType;
                result.hitboxIndex = -1;
                result.target = ownerEntity.gameObject;
                result.instigator = instigator;
                result.point = tr.position;
                result.normal = Vector3.up;
                result.time = Time.time;
                result.playSound = damageParams.playSound;

                result = TakeDamage(result);
            }             

            return result;
        }
        public DamageEventInfo  TakeDamage(int value, DamageTypeFlags damageType)
        {
            return TakeDamage(value, damageType, entityBehaviour.gameObject);
        }
        public DamageEventInfo  TakeDamage(int value, GameObject instigator)
        {
            return TakeDamage(value, DamageTypeFlags.None, instigator);
        }
        public DamageEventInfo  TakeDamage(int value, DamageTypeFlags damageType, GameObject instigator)
        {
            return TakeDamage(value, damageType, instigator, false);
        }
        public DamageEventInfo  TakeDamage(int value, DamageTypeFlags damageType, GameObject instigator, bool playSound)
        {
            EntityBehaviour ownerEntity = entityBehaviour;

            DamageEventInfo result;
            if(TryGetDamageEvent(out result))
            {
                result.target = gameObject;
                result.amount = value;
                result.amountMin = value;
                result.amountMax = value;
                result.damageType = damageType;
                result.hitboxIndex = -1;
                result.target = ownerEntity.gameObject;
                result.instigator = instigator;
                result.point = tr.position;
                result.normal = Vector3.up;
                result.time = Time.time;
                result.playSound = playSound;

                result = TakeDamage(result);
            }

            return result;
        }
        /// <summary>
        /// The central damage pipeline. It applies the invulnerability and ignored-source gates,
        /// then the attacker's combat modifiers, then defense selection with armor, critical
        /// immunity and defense properties. Next come the config overrides, critical and gib flags,
        /// flinch modifiers, sanity, the final amount and armor reduction. Finally it applies
        /// lifesteal, subtracts life, and handles flinch or poise. The returned event's amount is 0
        /// or less whenever the hit was blocked.
        /// </summary>
        public DamageEventInfo  TakeDamage(DamageEventInfo damageEvent)
        {           
            // Only damage if NOT invincible or dead:
            if((od.Indestructible || invulnerable || (!damageEvent.ignoreInvincibilityTimer && (invincibilityTimer > 0f || invincibilityFrames > 0))) || IsDead)
            {
                // Only the permanent flag plays the invulnerability FX. Timed invincibility and
                // indestructibility zero the hit silently.
                if(invulnerable)
                {
                    PlayInvulnerabilityHitFX(damageEvent);
                }

                damageEvent.amount = 0;
                return damageEvent;
            }

            // A hit from the ignored source object is dropped, for example the weapon that just
            // created a giblet.
            if(ignoreDamageSource && damageEvent.source)
            {
                if(damageEvent.source == ignoreDamageSource)
                {
                    damageEvent.amount = 0;
                    return damageEvent;
                }
            }

            // Recorded only after the gates, so blocked hits never become the last damage event.
            lastDamageEvent = damageEvent;

            GameObject instigator = damageEvent.Instigator;
            GameObject source = damageEvent.Source;
            DamageTypeFlags damageType = damageEvent.damageType;

            float modifier;
            int damageAmount = damageEvent.GetBaseDamageAmount();
            DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();
            DamageConditionFlags conditionFlags = damageEvent.conditionFlags;
            int hitboxIndex = damageEvent.hitboxIndex;

            EntityDamageModifierGroup modifierGroup = damageEvent.ModifierGroup;
            float modifierMultiplier = 1f;

            float armorDamageAmount = damageEvent.armorDamage;
            float armorProtection = 0f;
            float armorPenetration = damageEvent.armorPenetration;

            float lifestealAmount = damageEvent.lifestealMultiplier;

            bool useDefense = HasDefenseConfigOverride || HasDefenseConfig;
            bool instigatedByEnemy = false;

            float sanityDamageAmount = 0f;

            bool failDefenseCheck = false;
            bool reactToDamage = false;

            EntityDefenseConfig hitboxDefense = null;

            EntityBehaviour defenseSource;
            // When the instigator belongs to an entity, that entity's combat component may modify
            // the event and its flags, and the hit counts as enemy-instigated for lifesteal.
            // Otherwise this entity acts as its own defense source.
            if(instigator && instigator.TryFindEntity(out defenseSource))
            {
                damageEvent.conditionFlags = conditionFlags;
                if(defenseSource.TryGetComponent(EntityComponentFlags.Combat, out EntityCombat combat))
                {
                    if(combat.TryApplyModifiers(entityBehaviour, defenseSource, damageEvent))
                    {
                        criticalFlags = damageEvent.CriticalFlags;
                        conditionFlags = damageEvent.ConditionFlags;
                    }
                }

                instigatedByEnemy = true;
            }
            else
            {
                defenseSource = entityBehaviour;
            }

            // Hitbox, Armor:
            EntityHitbox hitbox;
            // A hitbox with its own defense enables the defense step even when the entity has no
            // defense config.
            if(hitboxIndex != -1 && entityBehaviour.HasModel && entityBehaviour.Model.TryGetHitbox(hitboxIndex, out hitbox) && hitbox.HasDefense && hitbox.TryGetDefense(out hitboxDefense))
            {
                useDefense = true;
            }

            // Defense:
            if(useDefense)
            {
                bool hasDamageFlags = false;
                DamageCriticalFlags failCheckFlags = DamageCriticalFlags.None;

                EntityDefenseConfig defense;
                // The priority is the override config first, then the hit hitbox's defense, then
                // the base defense.
                if(HasDefenseConfigOverride)
                {
                    defense = defenseOverride;
                }
                else if(hitboxDefense)
                {
                    defense = hitboxDefense;
                }
                else
                {
                    defense = this.defense;
                }

                armorProtection += defense.ArmorProtection;

                // A defense immune to any of the hit's critical flags marks the check as failed.
                // The flags are then reported through DoCriticalFail and cleared further below.
                if(criticalFlags != DamageCriticalFlags.None)
                {
                    if(defense.HasCriticalImmunity(criticalFlags))
                    { 
                        failDefenseCheck = true;
                    }
                }

                if(entityBehaviour.HasModel && defense.ImpactFX.Length > 0)
                {
                    entityBehaviour.Model.PlayFXArray(defense.ImpactFX);
                }

                // An indestructible defense stops the hit after its impact FX have played.
                if(defense.Indestructible)
                {
                    damageEvent.amount = 0;
                    return damageEvent;
                }

                int propCount;
                propCount = defense.DefensePropertyCount;
                // Each defense property may change damageAmount and failDefenseCheck through ref.
                // The config's properties run first, then those added at runtime through
                // AddDefenseProperty.
                if(propCount > 0)
                {
                    for(int i = 0; i < propCount; i++)
                    {
                        EntityDefenseProperty prop = defense.GetDefenseProperty(i);

                        if(prop.TryApplyModifier(defenseSource, entityBehaviour, damageEvent, ref damageAmount, ref failDefenseCheck))
                        {
                            hasDamageFlags = true;
                        }  
                    }
                }

                if(HasDefenseProperties)
                {
                    propCount = defensePropertyList.Count;
                    if(propCount > 0)
                    {
                        for(int i = 0; i < propCount; i++)
                        {
                            EntityDefenseProperty prop = defensePropertyList[i];   

                            if(prop.TryApplyModifier(defenseSource, entityBehaviour, damageEvent, ref damageAmount, ref failDefenseCheck))
                            {
                                hasDamageFlags = true;
                            }
                        }
                    }                  
                }  

                // The critical flags collected so far are handed to DoCriticalFail together with
                // the chosen defense. They are then cleared, so the hit proceeds as a normal one.
                if(failDefenseCheck)
                {
                    failCheckFlags = criticalFlags;
                    DoCriticalFail(failCheckFlags, defense, damageEvent);
                    criticalFlags = DamageCriticalFlags.None;
                }

                // This is the only place the property-adjusted damageAmount decides anything. If a
                // property acted and brought it to 0 or less, the hit ends here; the later amount
                // comes from CalculateAmount.
                if(hasDamageFlags && damageAmount <= 0)
                {
                    damageEvent.amount = damageAmount;
                    return damageEvent;
                }
            }

            // Damage Config:
            if(damageEvent.HasConfig)
            {
                // A configured hit takes armor damage, penetration, sanity damage and lifesteal
                // from its DamageConfig, replacing the values read from the event. The config's
                // modifier may also add critical flags.
                DamageConfig damageConfig = damageEvent.Config;                 

                armorDamageAmount = damageConfig.ArmorDamage;
                armorPenetration = damageConfig.ArmorPenetration;                                

                sanityDamageAmount = damageConfig.SanityDamage;

                lifestealAmount = damageConfig.LifestealMultiplier;

                damageEvent.SetCriticalFlags(criticalFlags);
                damageConfig.TryApplyModifier(entityBehaviour, defenseSource, damageEvent);

                criticalFlags = damageEvent.GetCriticalFlags();
            }

            damageEvent.criticalFlags = criticalFlags;
            if(criticalFlags != DamageCriticalFlags.None)
            {
                // A Gib critical flag also sets the Gib condition flag. Corpse and death sound
                // selection later read these condition flags.
                if(damageEvent.HasCriticalFlags(DamageCriticalFlags.Gib))
                {
                    conditionFlags |= DamageConditionFlags.Gib;
                }

                damageEvent.conditionFlags = conditionFlags;
            }

            // Flinch:
            if(TryGetFlinchProperty(damageEvent, out EntityFlinchProperty flinchProp))
            {
                // A matching flinch property contributes its modifier to the damage. The flinch
                // itself happens only after the hit lands and AllowFlinch agrees.
                modifierGroup.Apply(flinchProp.Modifier);
                
                if(flinchProp.ModelFX != null)
                {
                    damageEvent.SetModelFX(flinchProp.ModelFX);
                }      

                reactToDamage = true;
            }

            // Modifier Multiplier:
            modifierGroup.Apply(MathArithmeticOperation.Multiply, modifierMultiplier);

            // Sanity:
            if(sanityDamageAmount > 0f)
            {
                // Sanity is drained before the final amount is known, so a hit that ends with no
                // life damage can still lower sanity.
                ApplySanityDamage(Mathf.RoundToInt(sanityDamageAmount));
            }

            // Incoming Damage Modifier:
            modifier = GetIncomingDamageModifier(instigator);           
            // The amount used from here on is recomputed by the event from its modifier group and
            // the incoming damage modifier.
            damageAmount = damageEvent.CalculateAmount(modifier);

            if(damageAmount <= 0)
            {
                return damageEvent;
            }

            // Precise Damage:
            if(armorProtection > 0f)
            {
                // Armor applies only when the armor damage after modifiers is below the
                // protection. The damage is then scaled by penetration; for example, 40 damage
                // with penetration 0.25 gives Lerp(0, 40, 0.25) = 10. With no penetration the
                // damage becomes 0.
                armorDamageAmount = modifierGroup.GetArmorDamageModifier(armorDamageAmount);
                armorPenetration = modifierGroup.GetArmorPenetrationModifier(armorPenetration);

                if(armorDamageAmount < armorProtection)
                {
                    if(armorPenetration > 0f)
                    {
                        damageAmount = Mathf.RoundToInt(Mathf.Lerp(0f, damageAmount, armorPenetration));
                    }
                    else
                    {
                        damageAmount = 0;
                    }
                }
            }

            #region Damage Process

            damageEvent.amount = damageAmount;
            if(damageAmount <= 0f)
            {
                return damageEvent;
            }

            // Lifesteal:
            lifestealAmount = modifierGroup.GetLifestealMultiplier(lifestealAmount);
            // Lifesteal runs before life is subtracted, so the cap in CalculateLifesteal uses the
            // victim's life before the hit. It needs an attacking entity.
            if(lifestealAmount > 0f && instigatedByEnemy)
            {
                CalculateLifesteal(damageAmount, lifestealAmount, defenseSource);
            }

            // Amount:
            if(!infiniteLife)
            {
                ModifyLifeAmount(damageEvent);
            }

            // A hit that flinches skips poise damage. Poise only takes damage when no flinch
            // happened.
            if(IsAlive)
            {
                if(reactToDamage && AllowFlinch(damageEvent))
                {
                    Flinch(flinchProp, damageEvent);
                }
                else if(HasPoiseProperty)
                {
                    float poiseDamageAmount = damageEvent.GetPoiseDamageAmount();
                    damageEvent.poiseDamage = poiseDamageAmount;

                    if(poiseDamageAmount > 0f)
                    {
                        ApplyPoiseDamage(Mathf.RoundToInt(poiseDamageAmount), damageEvent);
                    }
                }

                OnReactTakeDamage(damageEvent);
            }

            #endregion

            // These events fire for every hit that reached the damage process, including a killing
            // one.
            OnTakeDamage?.Invoke(damageEvent);
            OnEntityTakeDamage?.Invoke(entityBehaviour);

            return damageEvent;
        }
        /// <summary>
        /// The damage sound plays only for a surviving target whose event asks for sound.
        /// </summary>
        protected virtual void  OnReactTakeDamage(DamageEventInfo damageEvent)
        {
            if(IsAlive)
            {
                if(damageEvent.playSound)
                {
                    PlayDamageSound(damageEvent);
                }
            }
        }

        #endregion
        #region Surface

        /// <summary>
        /// All requested bits must be present. For example, Decal and VFX together fail when only
        /// VFX is allowed, and None always fails.
        /// </summary>
        public bool         HasSurfaceContactFlags(SurfaceContactFlags flags)
        {
            return flags != SurfaceContactFlags.None && (surfaceContactFlags & flags) == flags;
        }
        /// <summary>
        /// Removes the Decal, VFX and Sound bits that this entity's defense does not allow, and
        /// leaves other bits as they are.
        /// </summary>
        public SurfaceContactFlags FilterSurfaceContactFlags(SurfaceContactFlags flags)
        {
            if(flags != SurfaceContactFlags.None)
            {
                if(!HasSurfaceContactFlags(SurfaceContactFlags.Decal))
                {
                    flags &= ~SurfaceContactFlags.Decal;
                }

                if(!HasSurfaceContactFlags(SurfaceContactFlags.VFX))
                {
                    flags &= ~SurfaceContactFlags.VFX;
                }

                if(!HasSurfaceContactFlags(SurfaceContactFlags.Sound))
                {
                    flags &= ~SurfaceContactFlags.Sound;
                }
            }

            return flags;
        }
        /// <summary>
        /// Takes the flags from the override, then the base defense. An entity without any defense
        /// allows every contact effect.
        /// </summary>
        public void         UpdateSurfaceContactFlags()
        {
            if(HasDefenseConfigOverride)
            {
                surfaceContactFlags = defenseOverride.SurfaceContactFXFlags;
            }
            else if(HasDefenseConfig)
            {
                surfaceContactFlags = defense.SurfaceContactFXFlags;
            }
            else
            {
                surfaceContactFlags = SurfaceContactFlags.All;
            }
        }

        public bool TryGetDamageFXTable(out SurfaceContactFXTable fxTable) => od.TryGetDamageFXTable(out fxTable);
        /// <summary>
        /// Plays every configured invulnerability FX on the model at strength 1.
        /// </summary>
        public virtual void PlayInvulnerabilityHitFX(DamageEventInfo damageEvent)
        {
            if(entityBehaviour.Model && od.InvulnerabilityHitFX.Length > 0)
            {
                foreach(EntityModelFX fx in od.InvulnerabilityHitFX)
                {
                    entityBehaviour.Model.PlayFX(fx, 1f);
                }
            }
        }

        /// <summary>
        /// Places the FX at the model's pivot point for the requested pivot type, and at this
        /// transform when there is no model.
        /// </summary>
        public VFXSystem    CreateDamageFX(DamageFX damageFX, DamageEventInfo damageEvent, TransformPivotTypes pivotType, bool playSound)
        {
            Vector3 position = tr.position;
            Quaternion rotation = tr.rotation;

            if(entityBehaviour.Model)
            {
                position = entityBehaviour.Model.GetPivotPoint(pivotType);
            }

            return CreateDamageFX(damageFX, damageEvent, position, rotation, playSound);
        }
        public VFXSystem    CreateDamageFX(DamageFX damageFX, DamageEventInfo damageEvent, Vector3 position, Quaternion rotation, bool playSound)
        {
            return CreateDamageFX(damageFX, damageEvent, position, rotation, null, playSound);
        }
        /// <summary>
        /// Returns null when the DamageFX has no prefab for the event's damage type. The created FX
        /// is aimed against the hit normal and lit from the model when one exists.
        /// </summary>
        public VFXSystem    CreateDamageFX(DamageFX damageFX, DamageEventInfo damageEvent, Vector3 position, Quaternion rotation, Transform parent, bool playSound)
        {
            VFXSystem system;
            if(damageFX.TryGetFX(damageEvent.damageType, out VFXSystem fxPrefab))
            {
                if(parent)
                {
                    system = fxPrefab.Create(position, rotation, parent);
                }
                else
                {
                    system = fxPrefab.Create(position, rotation);
                }

                system.SetTargetDirection(-damageEvent.normal);

                if(entityBehaviour.Model)
                {
                    system.SetLightData(entityBehaviour.Model);
                }

                system.Play(damageEvent.instigator, playSound);
            }
            else
            {
                system = null;
            }

            return system;
        }

        #endregion
        #region Sound

        /// <summary>
        /// Does nothing without a model sound source. A sound plays only when the config's table
        /// has an asset for the damage type.
        /// </summary>
        public virtual void PlayDamageSound(DamageEventInfo damageEvent)
        {
            if(entityBehaviour == null || entityBehaviour.Model == null || entityBehaviour.Model.SoundSource == null)
            {
                return;
            }

            if(od.damageSFXTable && od.damageSFXTable.TryGetAsset(damageEvent.damageType, out SoundAsset soundAsset))
            {
                entityBehaviour.Model.SoundSource.Play(soundAsset, damageEvent.instigator);
            }
        }
        public virtual void PlayDeathSound(DamageEventInfo damageEvent) {}

        #endregion
        #region Kill

        /// <summary>
        /// With dead set, it zeroes life, optionally raises OnKilled and spawns a corpse, and
        /// applies the config's death type at once instead of after Kill's one-frame delay. With
        /// dead cleared on a dead entity, it revives the entity to full life through
        /// SetLifePercentageOfMax, which raises the change events.
        /// </summary>
        public void     SetDead(bool dead, bool instant, bool createCorpse, bool playEvents)
        {
            if(dead)
            {
                lifeAmount = 0;
                isDead = true;

                if(playEvents)
                {
                    OnKilled?.Invoke(damageEvent);
                }

                if(createCorpse)
                {
                    if(TryCreateCorpse(damageEvent, instant, out bool gibbed, out EntityBehaviour corpse))
                    {
                        if(corpse is EntityCorpse)
                        {
                            this.corpse = corpse as EntityCorpse;
                        }
                    }
                }

                // Only Hide, HideModel and Destroy are handled here. Other death types leave the
                // object as it is.
                switch(od.deathType)
                {
                    case EntityDeathTypes.Hide : gameObject.SetActive(false); break;
                    case EntityDeathTypes.HideModel : 
                        if(entityBehaviour.Model)
                        {
                            entityBehaviour.Model.gameObject.SetActive(false);
                        }
                    break;
                    case EntityDeathTypes.Destroy : Destroy(gameObject); break;
                }

                if(soundBlocker)
                {
                    soundBlocker.Open(true);
                }
            }
            else if(isDead)
            {
                isDead = false;
                SetLifePercentageOfMax(1f);
            }
        }

        /// <summary>
        /// True only while dead and when the last recorded hit came from this exact instigator.
        /// </summary>
        public bool WasKilledBy(GameObject instigator)
        {
            return IsDead && lastDamageEvent != null && lastDamageEvent.instigator && lastDamageEvent.instigator == instigator;
        }

        public virtual void Kill()
        {
            Kill(lastDamageEvent);
        }

        /// <summary>
        /// Unlike Kill(), this returns early when already dead.
        /// </summary>
        public virtual void TryToKill()
        {
            if(isDead)
            {
                return;
            }

            Kill(LastDamageEvent);
        }

        /// <summary>
        /// Zeroes life, records the death time, releases attached and carried physics, spawns a
        /// corpse and raises the kill events. It then notifies the killer's beast form, douses
        /// fire, plays death FX and sound, hides the model and disables collision. The death type
        /// itself is applied one frame later by OnDeathComplete.
        /// </summary>
        public virtual void Kill(DamageEventInfo damageEvent)
        {
            lifeAmount = 0;
            isDead = true;

            deathTime = GameManager.CurrentTime;

            bool playDeathSFX = true;

            // Attachments are cleared, and a carried body is dropped and made non-collidable.
            if(entityBehaviour.PhysicsBehaviour)
            {
                entityBehaviour.PhysicsBehaviour.ClearAttached();
                if(entityBehaviour.PhysicsBehaviour.IsCarried)
                {
                    entityBehaviour.PhysicsBehaviour.StopCarry();
                    entityBehaviour.PhysicsBehaviour.SetCollidable(false);
                }
            }

            // Create Corpse:
            if(TryCreateCorpse(damageEvent, false, out bool gibbed, out EntityBehaviour corpse))
            {
                // A spawned corpse, giblet or swap target suppresses PlayDeathSound.
                playDeathSFX = false;
            }          
            
            OnKilled?.Invoke(damageEvent);
            OnEntityKilled?.Invoke(entityBehaviour);
            entityBehaviour.OnKilled();

            GameObject instigator = damageEvent.instigator;
            // If the killer belongs to an entity with a beast form, that component is told about
            // this kill.
            if(instigator && instigator.TryFindEntity(out EntityBehaviour ownerEntity))
            {
                if(ownerEntity.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm))
                {
                    beastForm.OnEntityKilled(entityBehaviour);
                }
            }

            // Sound:
            if(soundBlocker)
            {
                soundBlocker.Open(true);
            }

            // Fire:
            if(entityBehaviour.TryGetComponent(out EntityFlammable flammable))
            {
                // A burning entity is doused. The fire carries on only where TransferState has
                // already ignited the spawned corpse.
                if(flammable.IsBurning)
                {
                    flammable.Douse();
                }
            }

            // Death FX:
            if(corpse == null || gibbed)
            {
                // Death FX play when nothing was spawned or when the death produced giblets, but
                // not for an intact corpse or a swap target.
                if(od.DeathFX)
                {
                    CreateDamageFX(od.DeathFX, damageEvent, od.DeathFXPivot, true);
                }
            }

            if(playDeathSFX) PlayDeathSound(damageEvent);

            // Handle Object:            
            if(od.DeathType != EntityDeathTypes.None && od.DeathType != EntityDeathTypes.Unchain)
            {
                // The model stops rendering for every death type except None and Unchain.
                if(entityBehaviour.HasModel)
                {
                    entityBehaviour.Model.SetRendered(false);
                }
            }

            if(od.DisableCollisionOnDeath)
            {
                if(entityBehaviour.TryGetComponent(out PhysicsBehaviour physics))
                {
                    physics.SetCollidable(false);
                    physics.SetRigidbodyCollisions(false);
                }
            }

            // Delays the death-type handling until the next OnUpdate. Wake ensures that update
            // happens.
            deathDelayFrames = 1;
            Wake();
        }

        protected virtual void  Inherit(EntityBehaviour entity) {}

        /// <summary>
        /// A quieter death: no corpse, death FX, sound, fire handling or delayed death type. It
        /// raises the kill events and hides the model unless the death type is None.
        /// </summary>
        public void KillImmediate()
        {
            lifeAmount = 0;
            isDead = true;

            deathTime = GameManager.CurrentTime;

            if(entityBehaviour.PhysicsBehaviour)
            {
                entityBehaviour.PhysicsBehaviour.ClearAttached();
                if(entityBehaviour.PhysicsBehaviour.IsCarried)
                {
                    entityBehaviour.PhysicsBehaviour.StopCarry();
                    entityBehaviour.PhysicsBehaviour.SetCollidable(false);
                }
            }

            // Event:
            damageEvent.target = entityBehaviour.gameObject;
            OnKilled?.Invoke(damageEvent);
            OnEntityKilled?.Invoke(entityBehaviour);
            entityBehaviour.OnKilled();

            // Sound:
            if(soundBlocker)
            {
                soundBlocker.Open(true);
            }

            // Handle Object:            
            if(od.DeathType != EntityDeathTypes.None && entityBehaviour.Model)
            {
                entityBehaviour.Model.SetRendered(false);
            }
        }

        #endregion

        #region Conditions

        /// <summary>
        /// Chooses the condition from the config by the current life fraction.
        /// </summary>
        public bool TryGetCondition(out EntityHealthConditionProperty property)
        {
            return od.TryGetConditionProperty(LifePercentage, out property);
        }
        
        #endregion
        #region Defense

        /// <summary>
        /// Set whether an entity should have a special defense property. This could be something
        /// like being immune to poison and is independent from the entity's defense configuration.
        /// </summary>
        public void             SetDefenseProperty(EntityDefenseProperty property, MathArithmeticOperation operation, bool value)
        {
            // Only Equal, Add and Subtract are handled. Equal adds the property or removes it
            // depending on value.
            switch(operation)
            {
                case MathArithmeticOperation.Equal: 
                    if(value)
                    {
                        AddDefenseProperty(property);
                    }
                    else
                    {
                        RemoveDefenseProperty(property);
                    }
                break;

                case MathArithmeticOperation.Add: AddDefenseProperty(property); break;
                case MathArithmeticOperation.Subtract: RemoveDefenseProperty(property); break;
            }
        }
        /// <summary>
        /// Creates the list on first use. Adding a property that is already in the list does
        /// nothing.
        /// </summary>
        public void             AddDefenseProperty(EntityDefenseProperty property)
        {
            if(!HasDefenseProperties)
            {
                defensePropertyList = new List<EntityDefenseProperty>();
                HasDefenseProperties = true;
            }

            if(!defensePropertyList.Contains(property))
            {
                defensePropertyList.Add(property);
            }
        }
        public void             RemoveDefenseProperty(EntityDefenseProperty property)
        {
            if(HasDefenseProperties && defensePropertyList.Contains(property))
            {
                defensePropertyList.Remove(property);
            }
        }
        
        /// <summary>
        /// Reports 1 when any runtime defense property is present and 0 otherwise.
        /// </summary>
        private EntityPropertyResult    GetDefensePropertyResult()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.intValue = (HasDefenseProperties && defensePropertyList.Count > 0) ? 1 : 0;

            return result;
        }
        /// <summary>
        /// Applies every property of the passed EntityDefensePropertyConfig with the same
        /// operation. A non-config object value does nothing.
        /// </summary>
        private void                    SetDefensePropertyValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation mathOperation = propertyParams.operation;
            bool value = propertyParams.intValue > 0;

            if(propertyParams.objectValue is EntityDefensePropertyConfig defensePropertyConfig)
            {
                int propCount = defensePropertyConfig.PropertyCount;
                if(propCount > 0)
                {
                    for(int i = 0; i < propCount; i++)
                    {
                        SetDefenseProperty(defensePropertyConfig.Properties[i], mathOperation, value);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the override. Otherwise the config decides, and hitbox defenses are not
        /// considered.
        /// </summary>
        public bool     TryGetDefenseConfig(out EntityDefenseConfig defense)
        {
            if(HasDefenseConfigOverride)
            {
                defense = defenseOverride;
                return true;
            }

            return od.TryGetDefenseConfig(out defense);
        }

        public float    GetArmorProtection()
        {
            if(HasDefenseConfigOverride)
            {
                return defenseOverride.ArmorProtection;
            }
            else if(HasDefenseConfig)
            {
                return defense.ArmorProtection;
            }

            return 0f;
        }

        /// <summary>
        /// Passing null clears the override. Either way the surface contact flags follow the new
        /// choice.
        /// </summary>
        public void     SetDefenseConfigOverride(EntityDefenseConfig config)
        {
            defenseOverride = config;
            HasDefenseConfigOverride = config != null;

            UpdateSurfaceContactFlags();
        }
        public void     ClearDefenseConfigOverride()
        {
            defenseOverride = null;
            HasDefenseConfigOverride = false;

            UpdateSurfaceContactFlags();
        }
        private EntityPropertyResult    GetDefenseConfigOverridePropertyResult()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.intValue = HasDefenseConfigOverride ? 1 : 0;

            return result;
        }
        /// <summary>
        /// A positive intValue applies the object as an override when it is an EntityDefenseConfig.
        /// Zero or less clears the override.
        /// </summary>
        private void                    SetDefenseConfigOverridePropertyValue(EntityPropertyParams propertyParams)
        {
            if(propertyParams.intValue > 0)
            {
                if(propertyParams.objectValue)
                {
                    if(propertyParams.objectValue is EntityDefenseConfig defense)
                    {
                        SetDefenseConfigOverride(defense);
                    }
                }
            }
            else
            {
                ClearDefenseConfigOverride();
            }
        }

        #endregion
        #region Flinch

        /// <summary>
        /// The cooldowns pause while a flinch is running and only count down once flinchTimer
        /// reaches zero.
        /// </summary>
        protected virtual void UpdateFlinch(float deltaTime)
        {
            if(flinchTimer > 0f)
            {
                flinchTimer -= deltaTime;
            }
            else
            {
                if(flinchGlobalCooldown > 0f)
                {
                    flinchGlobalCooldown -= deltaTime;
                }  

                if(flinchCooldowns.TimerCount > 0)
                {
                    flinchCooldowns.Update(deltaTime);
                }           
            }
        }

        /// <summary>
        /// Blocked while a flinch or the global cooldown is running, and also while the entity is
        /// being carried.
        /// </summary>
        public virtual bool AllowFlinch(DamageEventInfo damageEvent)
        {
            if(flinchTimer > 0f)
            {
                return false;
            }

            if(flinchGlobalCooldown > 0f)
            {
                return false;
            }

            return !entityBehaviour.PhysicsBehaviour || !entityBehaviour.PhysicsBehaviour.IsCarried;
        }
        /// <summary>
        /// A chance of 1 or more always flinches, a chance of 0 or less never does, and anything in
        /// between is a random roll.
        /// </summary>
        public virtual bool ShouldFlinch(EntityFlinchProperty flinchProp, DamageEventInfo damageEvent)
        {
            if(flinchProp.Chance >= 1f)
            {
                return true;
            }
            else if(flinchProp.Chance > 0f)
            {
                return MathHelper.RandomChance(flinchProp.Chance);
            }

            return false;
        }

        /// <summary>
        /// The config picks a flinch from the critical flags, the per-type cooldowns and the hit's
        /// share of the maximum. For example, 25 damage against a maximum of 100 gives 0.25.
        /// </summary>
        public virtual bool TryGetFlinchProperty(DamageEventInfo damageEvent, out EntityFlinchProperty property)
        {
            DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();
            float damagePercentage = damageEvent.amount / (LifeAmountMax * 1f);

            return od.TryGetFlinchProperty(criticalFlags, flinchCooldowns, damagePercentage, out property);
        }
        public virtual void Flinch(DamageEventInfo damageEvent)
        {
            if(TryGetFlinchProperty(damageEvent, out EntityFlinchProperty property))
            {
                Flinch(property, damageEvent);
            }
        }
        /// <summary>
        /// Starts the flinch timer and, with poise, pauses poise recovery for the flinch duration
        /// and makes poise immune for the break cooldown. The global cooldown adds up, while the
        /// per-type cooldown is registered under the property's id.
        /// </summary>
        public virtual void Flinch(EntityFlinchProperty property, DamageEventInfo damageEvent)
        {            
            flinchTimer = property.Duration;

            if(HasPoiseProperty)
            {
                poiseTickTimer = property.Duration;
                poiseImmuneTimer = od.Poise.BreakCooldown;
            }

            if(property.GlobalCooldown > 0f)
            {
                flinchGlobalCooldown += property.GlobalCooldown;
            }
            if(property.Cooldown > 0f)
            {
                flinchCooldowns.AddTimer(property.PropertyId, property.Cooldown);
            }            

            if(transformShake)
            {
                transformShake.Play();
            }            

            OnFlinch?.Invoke(damageEvent);
            Wake();
        }

        public void             SetFlinchSoundPriority(int priority)
        {
            flinchSoundPriority = priority;
        }

        #endregion
        #region Poise

        /// <summary>
        /// The immunity period ends by refilling poise to its maximum. Otherwise each expired tick
        /// adds RecoveryTickAmount until the maximum is reached. For example, with a maximum of 60
        /// and a step of 25, poise goes 10, 35, 60, and the last step is capped.
        /// </summary>
        protected virtual void UpdatePoise(float deltaTime)
        {
            EntityPoiseProperty property = od.Poise;

            if(property.Enabled)
            {
                if(poiseImmuneTimer > 0f)
                {
                    poiseImmuneTimer -= deltaTime;
                    if(poiseImmuneTimer <= 0f)
                    {
                        poiseAmount = od.Poise.AmountMax;
                    }
                }
                else if(poiseTickTimer > 0f)
                {
                    poiseTickTimer -= deltaTime;
                    if(poiseTickTimer <= 0f)
                    {
                        if(poiseAmount < property.AmountMax)
                        {
                            poiseAmount += property.RecoveryTickAmount;
                            if(poiseAmount >= property.AmountMax)
                            {
                                poiseAmount = property.AmountMax;
                                poiseTickTimer = 0f;
                            }
                            else
                            {
                                // Adds to the timer rather than setting it, so overshoot from a
                                // long frame is carried into the next tick.
                                poiseTickTimer += property.RecoveryTickTime;
                            }
                        }
                    }
                }
            }
        }

        protected virtual bool ShouldIgnorePoise(DamageEventInfo damageEvent) => false;

        /// <summary>
        /// Ignored while poise is immune or disabled. The amount is scaled by
        /// GetPoiseDamageModifier. For example, 50 poise hit for 20 with a modifier of 1.5 loses 30
        /// and keeps 20, and recovery then waits RecoveryDelayTime.
        /// </summary>
        public void ApplyPoiseDamage(int amount, DamageEventInfo damageEvent)
        {
            EntityPoiseProperty property = od.Poise;
            if(property.Enabled && poiseImmuneTimer <= 0f)
            {
                if(amount > 0f)
                {
                    bool poiseBreak = false;

                    // Poise that is already empty breaks on any positive hit, without applying the
                    // modifier.
                    if(poiseAmount > 0)
                    {
                        amount = Mathf.RoundToInt(amount * GetPoiseDamageModifier());

                        int poiseResult = poiseAmount - amount;
                        if(poiseResult < 0)
                        {
                            poiseResult = 0;
                        }
                        else if(poiseResult > property.AmountMax)
                        {
                            poiseResult = property.AmountMax;
                        }

                        poiseAmount = poiseResult;
                        // Poise at zero breaks. So does surviving poise when ShouldIgnorePoise
                        // returns true for the event.
                        if(poiseAmount > 0 && !ShouldIgnorePoise(damageEvent))
                        {
                            poiseTickTimer = property.RecoveryDelayTime;
                            Wake();
                        }
                        else
                        {
                            poiseBreak = true;
                        }
                    }
                    else
                    {
                        poiseBreak = true;
                    }

                    // Flinch:
                    if(poiseBreak)
                    {
                        poiseAmount = 0;
                        // A break empties poise and marks the event with PoiseBreak. A flinch
                        // follows if AllowFlinch agrees.
                        damageEvent.criticalFlags |= DamageCriticalFlags.PoiseBreak;

                        if(AllowFlinch(damageEvent))
                        {
                            Flinch(damageEvent);
                        }
                    }
                }
            }
        }

        protected virtual float GetPoiseDamageModifier() => poiseDamageModifier;
        public void             SetPoiseDamageModifier(float value)
        {
            poiseDamageModifier = value;
        }
        public void             ClearPoiseDamageModifier()
        {
            poiseDamageModifier = 1f;
        }

        private EntityPropertyResult    GetPoiseDamageModifierPropertyValue()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.floatValue = poiseDamageModifier;

            return result;
        }
        /// <summary>
        /// The operation is applied by MathHelper to the current modifier and the passed value.
        /// </summary>
        private void                    SetPoiseDamageModifierPropertyValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation mathOperation = propertyParams.operation;
            float value = propertyParams.floatValue;
            float modValue = poiseDamageModifier;

            poiseDamageModifier = MathHelper.ApplyFloatOperation(modValue, value, mathOperation);
        }

        public void         BreakPoise(DamageEventInfo damageEvent)
        {
            BreakPoise(damageEvent, DamageCriticalFlags.None);
        }
        /// <summary>
        /// Forces a break regardless of the current poise amount, unless poise is disabled or
        /// immune. The given critical flags replace PoiseBreak on the event when any are given.
        /// </summary>
        public void         BreakPoise(DamageEventInfo damageEvent, DamageCriticalFlags criticalFlags)
        {
            if(od.Poise.Enabled && poiseImmuneTimer <= 0f)
            {
                poiseAmount = 0;

                if(criticalFlags != DamageCriticalFlags.None)
                {
                    damageEvent.criticalFlags |= criticalFlags;
                }
                else
                {
                    damageEvent.criticalFlags |= DamageCriticalFlags.PoiseBreak;
                }

                if(AllowFlinch(damageEvent))
                {
                    Flinch(damageEvent);
                }
            }
        }
        
        #endregion
        #region Sanity

        /// <summary>
        /// Clamps between the cap and the maximum. For example, with a maximum of 100, a cap of 0.2
        /// and 30 sanity, 20 damage gives 10, which is raised to 20. A negative amount restores
        /// sanity up to the maximum.
        /// </summary>
        public void ApplySanityDamage(int amount)
        {
            if(HasSanityProperty)
            {
                EntitySanityProperty sanityProperty = od.Sanity;
                float minValue = sanityProperty.AmountMax * sanityCapMin;
                
                float value = sanityAmount - amount;
                if(value < minValue)
                {
                    value = minValue;
                }
                else if(value > sanityProperty.AmountMax)
                {
                    value = sanityProperty.AmountMax;
                }

                sanityAmount = Mathf.RoundToInt(value);
            }
        }

        /// <summary>
        /// Chooses the sanity condition by the current fraction. It returns false with a null
        /// property when sanity is disabled.
        /// </summary>
        public bool TryGetSanityCondition(out EntityHealthConditionProperty property)
        {
            if(HasSanityProperty)
            {
                EntitySanityProperty sanityProperty = od.Sanity;

                float sanityPercentage = sanityAmount * 1f / (sanityProperty.AmountMax * 1f);

                return sanityProperty.TryGetConditionProperty(sanityPercentage, out property);
            }

            property = null;
            return false;
        }

        #endregion
        #region Bleed

        private EntityPropertyResult GetBleedPropertyResult()
        {
            return EntityPropertyResult.Default;
        }
        private void SetBleedPropertyValue(EntityPropertyParams propertyParams)
        {
        }

        #endregion
        #region Lifesteal

        /// <summary>
        /// Heals the attacker by damage × percentage, limited to the victim's life before this hit.
        /// For example, 30 damage at 0.5 gives 15, but only 10 if the victim had 10 life left. The
        /// attacker must allow lifesteal and be alive.
        /// </summary>
        private void                    CalculateLifesteal(int amount, float percentage, EntityBehaviour instigator)
        {
            if(amount > 0 && percentage > 0f)
            {
                if(instigator.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                {
                    if(health.AllowLifesteal && health.IsAlive)
                    {
                        int lifestealAmount = Mathf.RoundToInt(amount * percentage);
                        if(lifestealAmount > lifeAmount)
                        {
                            lifestealAmount = lifeAmount;
                        }

                        if(lifestealAmount > 0)
                        {
                            health.OnLifestealSuccess(lifestealAmount, entityBehaviour);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applied on the attacker's component, which adds the stolen amount as normal healing.
        /// </summary>
        protected virtual void  OnLifestealSuccess(int value, EntityBehaviour target)
        {
            ModifyLifeAmount(value);
        }

        #endregion
        #region Oxygen

        /// <summary>
        /// Acts only on a real change, and resets both timers so that the first drain waits one
        /// full tick. Stopping decay refills oxygen to full.
        /// </summary>
        public void SetOxygenDecay(bool value, bool playFX, Color fxColor, bool instant)
        {
            if(RequiresOxygen)
            {
                if(IsOxygenDecaying != value)
                {
                    IsOxygenDecaying = value;

                    oxygenTickTimer = od.Oxygen.OxygenDecayTickDuration;
                    oxygenDecayTimer = 0f;

                    if(playFX)
                    {
                        ApplyOxygenDecayFX(value, fxColor, instant);

                        if(!value)
                        {
                            // The restore sound check runs before the refill, so it sees how low
                            // oxygen got while decaying.
                            if(OxygenPercentage < od.Oxygen.OxygenRestoreSoundThreshold)
                            {
                                PlayOxygenRestoreFX();
                            }
                        }
                    }

                    if(value)
                    {
                        Wake();
                    }
                    else
                    {
                        SetOxygenPercentageOfMax(1f);
                    }
                }
            }
        }

        private void PlayOxygenRestoreFX()
        {
            if(entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out Elnevel.Entity.Sound.EntitySound entitySound))
            {
                entitySound.PlaySoundCue(od.Oxygen.OxygenRestoreSound, entityBehaviour.gameObject);
            }
        }

        private void ApplyOxygenDecayFX(bool value, Color fxColor, bool instant)
        {
            // FX are created lazily, and only when decay starts. Stopping decay before they exist
            // does nothing.
            if(HasOxygenDecayFX || (value && TryCreateOxygenDecayFX()))
            {
                int count = oxygenDecayFX.Length;
                for(int i = 0; i < count; i++)
                {
                    VFXSystem fxSystem = oxygenDecayFX[i];
                    if(fxSystem == null)
                    {
                        continue;
                    }

                    fxSystem.SetIntensityModifier(OxygenPercentage);
                    fxSystem.SetColorModifier(fxColor);

                    if(value)
                    {
                        fxSystem.Play();
                    }
                    else
                    {
                        fxSystem.Stop(instant ? VFXComponentStopFlags.KillChildren : VFXComponentStopFlags.TrueStop);
                    }
                }
            }
        }
        /// <summary>
        /// Slots whose FX fail to play stay null, which is why callers skip null entries. The
        /// result is true whenever the config lists any decay FX.
        /// </summary>
        private bool TryCreateOxygenDecayFX()
        {
            bool result = false;

            int count = od.Oxygen.OxygenDecayFX.Length;
            if(count > 0)
            {
                oxygenDecayFX = new VFXSystem[count];

                for(int i = 0; i < count; i++)
                {
                    EntityModelFX modelFX = od.Oxygen.OxygenDecayFX[i];
                    if(entityBehaviour.Model.TryPlayFX(modelFX, entityBehaviour.gameObject, out VFXSystem fxSystem))
                    {
                        oxygenDecayFX[i] = fxSystem;
                    }
                }

                result = true;
            }

            HasOxygenDecayFX = result;
            return result;
        }

        /// <summary>
        /// Clamps to 0..OxygenAmountMax. Without an oxygen requirement the call does nothing.
        /// </summary>
        public void SetOxygenAmount(int value)
        {
            if(RequiresOxygen)
            {
                oxygenAmount = Mathf.Clamp(value, 0, OxygenAmountMax);
            }
        }
        public void SetOxygenPercentageOfMax(float percentage)
        {
            int amount = Mathf.RoundToInt(OxygenAmountMax * percentage);
            SetOxygenAmount(amount);
        }

        /// <summary>
        /// For example, with a one-second tick and 0.3-second frames, the timer goes 1, 0.7, 0.4,
        /// 0.1, -0.2. At that point a tick fires and the timer becomes 0.8, carrying the overshoot.
        /// </summary>
        protected void UpdateOxygen(float deltaTime)
        {
            oxygenDecayTimer += deltaTime;

            if(oxygenTickTimer > 0f)
            {
                oxygenTickTimer -= deltaTime;
            }
            else
            {
                OnOxygenDecayTick();
                oxygenTickTimer += od.Oxygen.OxygenDecayTickDuration;
            }
        }
        /// <summary>
        /// Drains one tick's amount unless the ignore modifier is set, and updates FX intensity to
        /// the new fraction. Once oxygen is empty, the depletion damage is applied on every tick.
        /// </summary>
        protected virtual void OnOxygenDecayTick()
        {
            int newOxygenAmount = oxygenAmount - (ignoreOxygenModifier ? 0 : od.Oxygen.OxygenDecayTickAmount);
            SetOxygenAmount(newOxygenAmount);

            if(HasOxygenDecayFX)
            {
                int count = oxygenDecayFX.Length;
                for(int i = 0; i < count; i++)
                {
                    if(oxygenDecayFX[i] != null)
                    {
                        oxygenDecayFX[i].SetIntensityModifier(OxygenPercentage);
                    }
                }
            }

            if(oxygenAmount <= 0)
            {
                DamageConfig damage = od.Oxygen.OxygenDepletionTickDamage;
                if(damage)
                {
                    TakeDamage(damage);
                }
            }
        }
        public virtual void ReactChoke(GameObject instigator) {}

        private EntityPropertyResult GetRequiresOxygenModifierPropertyResult()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.intValue = ignoreOxygenModifier ? 1 : 0;

            return result;
        }
        /// <summary>
        /// Enabling the ignore modifier also refills oxygen. Disabling it leaves oxygen as it is.
        /// </summary>
        private void SetRequiresOxygenModifierPropertyValue(EntityPropertyParams propertyParams)
        {
            ignoreOxygenModifier = propertyParams.intValue > 0;
            if(ignoreOxygenModifier)
            {
                SetOxygenPercentageOfMax(1f);
            }
        }

        #endregion        
        #region Corpse

        protected virtual bool TryGetCorpseProperty(DamageEventInfo damageEvent, out EntityCorpseProperty property)
        {
            return od.TryGetCorpseProperty(damageEvent, out property);
        }

        /// <summary>
        /// A giblet set takes priority, then a corpse type, then a swap target. Only a successful
        /// giblet spawn reports gibbed.
        /// </summary>
        protected virtual bool  TryCreateCorpse(DamageEventInfo damageEvent, bool instant, out bool gibbed, out EntityBehaviour corpse)
        {
            bool success = false;

            corpse = null;
            gibbed = false;

            if(TryGetCorpseProperty(damageEvent, out EntityCorpseProperty property))
            {
                if(property.GibletSet)
                {
                    success = TryCreateGibletSet(property, damageEvent, out corpse);
                    if(success)
                    {
                        gibbed = true;
                    }
                }
                else if(property.CorpseType)
                {
                    success = TryCreateCorpse(property, damageEvent, instant, out corpse);
                }
                else if(property.SwapTarget)
                {
                    success = TryCreateSwapTarget(property, damageEvent, out corpse);
                } 
            }

            return success;
        }
        /// <summary>
        /// Spawns the corpse at the bounds centre or at the entity, plus the configured offset. It
        /// hands over owner, instigator, attachments and animation, then poses the corpse instantly
        /// or plays its death animation. It adds brief invincibility, transfers fire, detaches
        /// items and plays death FX.
        /// </summary>
        protected virtual bool  TryCreateCorpse(EntityCorpseProperty property, DamageEventInfo damageEvent, bool instant, out EntityBehaviour instance)
        {
            EntityCorpseConfig corpseType = property.CorpseType;

            Vector3 position;
            Quaternion rotation;      

            // Initialize Transform:
            if(corpseType.SpawnAtBoundsCenter && entityBehaviour.HasModel)
            {
                position = entityBehaviour.Model.GetBounds().center;
                rotation = tr.rotation;
            }
            else
            {
                position = tr.position;
                rotation = tr.rotation;    
            }

            position += property.SpawnPositionOffset;  

            // Create:
            SaveLoadManager.SetGlobalSpawnFlag(true);            
            // The global spawn flag is raised just around this creation, as it is around every
            // spawn in this component.
            instance = corpseType.CreateEntity<EntityCorpse>(position, rotation);
            SaveLoadManager.SetGlobalSpawnFlag(false);
                        
            bool success = instance != null;
            
            // Initialize Corpse:
            if(success)
            {
                GameObject instigator = damageEvent.instigator;

                if(instance is EntityCorpse corpse)
                {
                    corpse.SetOwner(entityBehaviour);
                    corpse.SetInstigator(instigator);
                    corpse.SpawnAttachments();

                    if(entityBehaviour.HasModel && instance.HasModel)
                    {
                        entityBehaviour.Model.TransferAnimationData(instance.Model);
                    }

                    if(instant)
                    {
                        corpse.SetCorpsePose(0);
                    }
                    else
                    {
                        corpse.PlayDeathAnimation(damageEvent);
                    }
                }

                instance.OnSpawn();

                if(instance.TryGetComponent(EntityComponentFlags.Health, out EntityHealth instanceHealth))
                {
                    // The corpse gets a couple of update frames of invincibility.
                    instanceHealth.AddInvincibilityFrames(corpseInvincibilityFrames);
                }

                // Copy Event States:
                TransferState(instance, instigator);

                // Attached Items:
                if(entityBehaviour.HasModel)
                {
                    // Detach everything if the corpse cannot carry items:
                    if(!corpseType.CanAttachItems)
                    {
                        entityBehaviour.Model.DetachAll(entitiesOnly: false);
                    }

                    // Remove attachments that dont work on corpses:
                    entityBehaviour.Model.DetachDynamicAttachments();

                    // Copy lights:
                    if(instance.HasModel)
                    {
                        entityBehaviour.Model.TransferLightData(instance.Model);
                        entityBehaviour.Model.TransferAnimationData(instance.Model);
                    }
                }

                // Die FX:
                if(instance.HasModel && !instant)
                {
                    if(property.ModelFX != null)
                    {
                        instance.Model.PlayFX(property.ModelFX, instigator);
                    }
                    if(damageEvent.ModelFX != null)
                    {
                        instance.Model.PlayFX(damageEvent.ModelFX, instigator);
                    }
                }

                // The spawned corpse is flagged with its entity id for the save system.
                SaveLoadManager.SetSaveObjectSpawnFlag(instance.gameObject, instance.EntityId);
            }
            else
            {
                instance = null;
            }

            return success;
        }

        /// <summary>
        /// Spawns every giblet in the set and succeeds if any spawn works. instance ends as
        /// whatever the last entry produced, so it can be null even when success is true.
        /// </summary>
        public virtual bool     TryCreateGibletSet(EntityCorpseProperty property, DamageEventInfo damageEvent, out EntityBehaviour instance)
        {
            bool success = false;

            EntityGibletSet gibletSet = property.GibletSet;

            int count = gibletSet.GibletCount;
            instance = null;
            if(count > 0)
            {
                for(int i = 0; i < count; i++)
                {
                    EntityGibletSet.GibletEntry entry = gibletSet.Giblets[i];
                    if(TryCreateGiblet(entry.entity, entry.attachment, damageEvent, property.CheckGibletObstruction, out instance))
                    {
                        success = true;
                    }
                }
            }

            return success;
        }
        /// <summary>
        /// Places the giblet on its target bone when the model is skeletal and the bone exists, and
        /// at the entity otherwise. It then protects, configures, unblocks and launches the spawned
        /// giblet.
        /// </summary>
        protected virtual bool  TryCreateGiblet(EntityConfig entityType, EntityBoneAttachParams attachment, DamageEventInfo damageEvent, bool checkObstruction, out EntityBehaviour instance)
        {
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            bool hasBoneTransform = false;

            GameObject instigator = damageEvent.instigator;

            if(entityBehaviour.HasModel)
            {
                if(entityBehaviour.Model is EntitySkeletalModel skeletalModel)
                {
                    if(attachment.TargetBone && skeletalModel.TryGetBone(attachment.TargetBone, out Transform bone))
                    {
                        // The offset is applied in bone space, either honouring or ignoring the
                        // bone's scale depending on IgnoreScale.
                        position = attachment.IgnoreScale ? bone.TransformPointUnscaled(attachment.PositionOffset) : bone.TransformPoint(attachment.PositionOffset);
                        rotation = bone.rotation * attachment.RotationOffset;
                        hasBoneTransform = true;
                    }
                }
            }
            
            if(!hasBoneTransform)
            {
                Transform t = tr;

                position = t.position;
                rotation = t.rotation;
            }

            SaveLoadManager.SetGlobalSpawnFlag(true);
            instance = entityType.CreateEntity(position, rotation);
            SaveLoadManager.SetGlobalSpawnFlag(false);

            bool success = instance != null;
            if(success)
            {
                // The death sound for a giblet is chosen as if the Gib condition were set, even
                // when the event lacks it.
                DamageConditionFlags giletConditionFlags = damageEvent.ConditionFlags;
                giletConditionFlags |= DamageConditionFlags.Gib;

                if(instance.TryGetComponent(EntityComponentFlags.Health, out EntityHealth instanceHealth))
                {
                    if(damageEvent.source)
                    {
                        // The giblet ignores the object that caused the death and is invincible
                        // for a moment after spawning.
                        instanceHealth.SetIgnoreDamageSource(damageEvent.source, gibletInvincibilityTime);
                    }                  

                    instanceHealth.AddInvincibilityTime(gibletInvincibilityTime);
                }

                // Copy data:
                TransferState(instance, instigator);     

                // Special:
                if(instance.TryGetComponent(out EntityGiblet giblet))
                {
                    giblet.SetInstigator(instigator);
                    giblet.PlayBloodFX();

                    if(instance.TryGetComponent(EntityComponentFlags.Sound, out Elnevel.Entity.Sound.EntitySound entitySound))
                    {
                        // The owner's death sound plays through the giblet's vocal channel, with
                        // this entity set as the sound source's owner.
                        if(entitySound.TryGetChannelSource(EntitySoundChannels.Vocal, out SoundSource soundSource) && TryGetDeathSound(giletConditionFlags, out SoundAsset soundAsset))
                        {
                            soundSource.SetOwner(entityBehaviour);
                            soundSource.Play(soundAsset, instigator);
                        }
                    }
                }

                // Check to see if something is in the way:
                if(checkObstruction)
                {
                    // If world or platform geometry lies between the entity and the spawn point,
                    // the giblet is moved back to the entity with a random lift of up to
                    // gibletFloorCheckDistance.
                    Vector3 origin = entityBehaviour.Position;
                    Vector3 checkDirection = position - origin;
                    if(UnityEngine.Physics.Raycast(origin, checkDirection, out RaycastHit hit, checkDirection.magnitude, gibletObstructionCheckLayer, QueryTriggerInteraction.Ignore))
                    {
                        instance.Transform.position = entityBehaviour.Position + (UnityEngine.Random.Range(0f, gibletFloorCheckDistance) * Vector3.up);
                    }
                }

                // If flung giblets are too close to the floor, it can cause weird jitteries:
                if(instance.TryGetComponent(out PhysicsBehaviour physics))
                {
                    // Scans from half a unit above the giblet over a distance of 1. If ground is
                    // reported at distance d, the point is raised by 1 - d; for example, d = 0.3
                    // lifts it by 0.7.
                    Vector3 scanPoint = instance.transform.position + (Vector3.up * gibletFloorCheckOriginOffset);                                 

                    float scanDirection = 1f;

                    if(physics.TryGetGroundSurface(scanPoint, scanDirection, out SurfaceContact surfaceContact))
                    {
                        scanPoint.y += scanDirection - surfaceContact.distance;
                        instance.Transform.position = scanPoint;
                    }
                }

                // Physics Force:
                if(instance.TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour entityPhys))
                {
                    Vector3 gibForwardDirection = damageEvent.forward;
                    GameObject sourceObject = damageEvent.source;
                    PhysicsForceParams gibForce = damageEvent.Force;
                    Vector3 localForceDirection = gibForce.direction;
                    
                    Vector3 globalForceDirection;

                    // When the source is a weapon with an owner transform, the force points along
                    // that owner's forward plus the force direction converted to its space,
                    // normalized. Otherwise the event's forward and the raw force direction are
                    // simply added.
                    if(sourceObject && sourceObject.TryFindEntity(out WeaponEntity weapon))
                    {
                        if(weapon.TryGetOwnerForwardTransform(out Transform forwardTransform))
                        {
                            globalForceDirection = forwardTransform.forward + forwardTransform.TransformDirection(localForceDirection);
                            globalForceDirection = globalForceDirection.normalized;
                        }
                        else
                        {
                            globalForceDirection = new Vector3(gibForwardDirection.x + localForceDirection.x, gibForwardDirection.y + localForceDirection.y, gibForwardDirection.z + localForceDirection.z);
                        }                    
                    }
                    else
                    {
                        globalForceDirection = new Vector3(gibForwardDirection.x + localForceDirection.x, gibForwardDirection.y + localForceDirection.y, gibForwardDirection.z + localForceDirection.z);
                    }
                              
                    gibForce.direction = globalForceDirection;

                    entityPhys.AddForce(gibForce);
                }

                SaveLoadManager.SetSaveObjectSpawnFlag(instance.gameObject, instance.EntityId);
            }
            else
            {
                instance = null;
            }

            return success;
        }
        /// <summary>
        /// Replaces the entity with another one at the same pose plus the offset. The source is
        /// ignored with no timer, and the replacement gets giblet-length invincibility, FX and any
        /// fire.
        /// </summary>
        protected virtual bool  TryCreateSwapTarget(EntityCorpseProperty property, DamageEventInfo damageEvent, out EntityBehaviour instance)
        {
            Transform t = tr;
            Vector3 position = t.position;
            Quaternion rotation = t.rotation;
            EntityConfig swapEntity = property.SwapTarget;
            position += property.SpawnPositionOffset;

            SaveLoadManager.SetGlobalSpawnFlag(true);
            instance = swapEntity.CreateEntity(position, rotation);
            SaveLoadManager.SetGlobalSpawnFlag(false);

            bool success = instance != null;
            if(success)
            {
                GameObject instigator = damageEvent.instigator;

                if(instance.TryGetComponent(EntityComponentFlags.Health, out EntityHealth instanceHealth))
                {
                    if(damageEvent.source)
                    {
                        instanceHealth.SetIgnoreDamageSource(damageEvent.source);
                    }

                    instanceHealth.AddInvincibilityTime(gibletInvincibilityTime);
                }

                // Play FX:
                if(instance.HasModel)
                {
                    if(property.ModelFX != null)
                    {
                        instance.Model.PlayFX(property.ModelFX, instigator);
                    }
                    if(damageEvent.ModelFX != null)
                    {
                        instance.Model.PlayFX(damageEvent.ModelFX, instigator);
                    }
                }

                // Copy data:
                TransferState(instance, instigator);
            }

            return success;
        }

        /// <summary>
        /// Only fire is transferred. A burning owner ignites the target when the target is
        /// flammable, credited to the instigator.
        /// </summary>
        protected virtual void TransferState(EntityBehaviour target, GameObject instigator)
        {
            // Fire:
            if(entityBehaviour.TryGetComponent(EntityComponentFlags.Flammable, out EntityFlammable flammable) && flammable.IsBurning)
            {
                if(target.TryGetComponent(EntityComponentFlags.Flammable, out EntityFlammable flammableCorpse))
                {
                    flammableCorpse.Ignite(instigator);
                }
            }
        }

        /// <summary>
        /// Fails with a null asset when there is no sound component or no cue is chosen.
        /// </summary>
        protected bool TryGetDeathSound(DamageConditionFlags conditionFlags, out SoundAsset soundAsset)
        {
            bool success = false;
            Elnevel.Entity.Sound.EntitySound entitySound;
            if(entityBehaviour.TryGetComponent<Elnevel.Entity.Sound.EntitySound>(EntityComponentFlags.Sound, out entitySound))
            {
                if(TryGetDeathSoundCue(conditionFlags, out Elnevel.Entity.Sound.EntitySoundCue soundCue))
                {
                    success = entitySound.TryGetSound(soundCue, out soundAsset);
                }
                else
                {
                    soundAsset = null;
                }               
            }
            else
            {
                soundAsset = null;
            }

            return success;
        }
        /// <summary>
        /// Always selects the generic death cue and ignores the condition flags.
        /// </summary>
        protected virtual bool TryGetDeathSoundCue(DamageConditionFlags conditionFlags, out Elnevel.Entity.Sound.EntitySoundCue soundCue)
        {
            soundCue = Elnevel.Entity.Sound.EntitySoundCues.FX_Death;
            return true;
        }

        #endregion
        #region Interface

        /// <summary>
        /// Entering water starts oxygen decay with FX tinted by the water, and stops them
        /// gradually.
        /// </summary>
        public virtual void     OnEnterUnderwater(Water water)
        {
            SetOxygenDecay(true, true, water.Config.ParticleColor, false);
        }
        /// <summary>
        /// Leaving water stops the FX instantly and refills oxygen.
        /// </summary>
        public virtual void     OnExitUnderwater(Water water)
        {
            SetOxygenDecay(false, true, water.Config.ParticleColor, true);
        }

        /// <summary>
        /// Builds the shared event from the hit, adding this component's critical and condition
        /// flags and removing the critical checks the hit did not ask for, and then applies the
        /// damage. Damage FX and sound follow only when damage landed. The method returns false
        /// only when nothing landed and the entity is invulnerable.
        /// </summary>
        public virtual bool    OnAttacked(AttackHitInfo hit)
        {
            bool willDamage = true;
            
            DamageEventInfo damageEvent;
            if(TryGetDamageEvent(out damageEvent))
            {
                damageEvent.ApplyValues(hit.DamageEvent);
                damageEvent.ApplyCriticalFlagOperation(GetDamageCriticalFlags(hit), MathEnumOperationFlags.Add);
                damageEvent.ApplyConditionFlagOperation(GetDamageConditionFlags(hit), MathEnumOperationFlags.Add);
                damageEvent.ApplyCriticalFlagOperation(GetRestrictedDamageCriticalFlags(hit), MathEnumOperationFlags.Remove);

                damageEvent = TakeDamage(damageEvent);

                if(damageEvent.amount > 0f)
                {
                    // FX sit either at the model's bounds centre or just off the hit point, 0.02
                    // along the normal.
                    Vector3 damageFXPosition = od.CenterDamageFX && entityBehaviour.Model ? entityBehaviour.Model.GetBoundsCenter() : (hit.point + (hit.normal * 0.02f));
                    
                    Quaternion damageFXRotation;
                    if(hit.normal != Vector3.zero)
                    {
                        damageFXRotation = Quaternion.LookRotation(hit.normal);
                    }
                    else
                    {
                        damageFXRotation = Quaternion.identity;
                    }

                    // The final rotation faces the normal for decal-capable hits and the hit
                    // direction otherwise, falling back to identity for a zero vector.
                    Vector3 directionOverride = hit.HasContactFlags(SurfaceContactFlags.Decal) ? hit.normal : hit.direction;
                    if(directionOverride.sqrMagnitude >= Mathf.Epsilon)
                    {
                        damageFXRotation = Quaternion.LookRotation(directionOverride);
                    }
                    else
                    {
                        damageFXRotation = Quaternion.identity;
                    }

                    // DamageFX:
                    if(od.DamageFX)
                    {
                        // Dead targets get damage FX only when the config allows it. Sound on the
                        // FX is limited to one every damageSFXCooldown seconds.
                        if(IsAlive || od.DamageFXOnDeath)
                        {
                            CreateDamageFX(od.DamageFX, damageEvent, damageFXPosition, damageFXRotation, damageSFXTimer <= 0f);
                            damageSFXTimer = damageSFXCooldown;
                            Wake();
                        }
                    }

                    if(od.damageSFXTable)
                    {
                        PlayDamageSound(damageEvent);
                    }
                }
                else
                {
                    if(Invulnerable)
                    {
                        willDamage = false;
                    }
                }
            }

            OnAttack?.Invoke(hit);
            return willDamage;
        }        

        #endregion
        #region Callback        

        /// <summary>
        /// Runs one update after Kill. Hide, HideModel and Destroy act on the object. Unchain
        /// instead wakes the physics body and makes it dynamic with gravity.
        /// </summary>
        protected void              OnDeathComplete()
        {
            switch(od.deathType)
            {
                case EntityDeathTypes.Hide : gameObject.SetActive(false); break;
                case EntityDeathTypes.HideModel : 
                    if(entityBehaviour.Model)
                    {
                        entityBehaviour.Model.gameObject.SetActive(false);
                    }
                break;
                case EntityDeathTypes.Destroy : Destroy(gameObject); break;
                case EntityDeathTypes.Unchain :
                    if(TryGetComponent(out PhysicsBehaviour physics))
                    {
                        physics.SetAwake(true);
                        physics.SetKinematic(false);
                        physics.SetGravity(true);
                    } 
                break;
            }
        }

        #endregion
        #region Destroy

        /// <summary>
        /// Drops the listed event subscribers and unregisters this GameObject from saving before
        /// the object goes away.
        /// </summary>
        protected override void OnPreDestroy()
        {
            OnChanged = null;
            OnChangedPercentage = null;
            OnTakeDamage = null;
            OnAttack = null;
            OnKilled = null;

            OnEntityLifeAmountChange = null;
            OnEntityTakeDamage = null;
            OnEntityKilled = null;

            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        #endregion
    }
}
