/*
 * Runs a timed area effect that damages and affects entities inside its trigger volumes. Play, or
 * Start when playOnStart is set, arms it; OnUpdate counts down the optional delay, then turns
 * collision on, plays FX and starts the run timer. Entities entering the volumes go into a touch
 * list with a per-entity tick timer, and each expired timer sends the entity through
 * TryAffectTarget, which then re-arms or drops it. When the run timer ends, Stop clears all state
 * and recycles or returns the object to its pool. While playing, timers, hit targets, counters and
 * the instigator are saved and restored through StateData.
 */
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity.AI;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Weapons;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;
using NewBlood;
using UnityEngine;

namespace Elnevel.Entity;

public class AreaEffectController : EntityBehaviour, ISaveComponent, IPoolRentHandler {
    /// <summary>
    /// Per-entity countdown to the next tick, plus how many times it has been re-armed; being a
    /// struct, any change must be written back into touchEntityTimerDict.
    /// </summary>
    public struct TimerInfo {
        public float timer;

        public int count;

        public TimerInfo(float time, int count) {
            timer = time;
            this.count = count;
        }
    }

    [SerializeField]
    private PhysicsListener physicsListener;

    [SerializeField]
    private AreaEffectTrigger[] areaTriggers;

    [SerializeField]
    private bool playOnStart;

    [SerializeField]
    private float delay;

    [SerializeField]
    private float duration;

    /// <summary>
    /// Play returns early once playCount reaches this; zero or less allows unlimited plays until
    /// ClearData resets playCount.
    /// </summary>
    [SerializeField]
    private int playCountMax = 1;

    /// <summary>
    /// Only its sign is used: above zero, a GameObject hit once is skipped until the next Play
    /// clears hitTargets.
    /// </summary>
    [SerializeField]
    private int hitCountMax;

    /// <summary>
    /// With tickDelayMax, the random range for the first tick after an entity enters.
    /// </summary>
    [SerializeField]
    private float tickDelayMin;

    [SerializeField]
    private float tickDelayMax;

    /// <summary>
    /// Seconds added when re-arming an expired tick; zero or less makes each entity be affected
    /// once and then removed.
    /// </summary>
    [SerializeField]
    private float tickDuration;

    /// <summary>
    /// Cap on re-arms per entity; zero or less means unlimited while tickDuration is positive.
    /// </summary>
    [SerializeField]
    private int tickCountMax;

    [SerializeField]
    private VisibilityVolume visibilityVolume;

    [SerializeField]
    private ObjectRecycle recycler;

    [Header("Navigation")]
    [SerializeField]
    private float navmeshDelay;

    [SerializeField]
    private DynamicNavMeshObstacle[] obstacles;

    [Header("FX")]
    [SerializeField]
    private Transform spawnTransform;

    [SerializeField]
    private VFXSystem fxSystem;

    [SerializeField]
    private VFXSystem fxLoopSystem;

    /// <summary>
    /// The loop FX stops once the run timer falls to this many seconds; zero keeps it running until
    /// Stop.
    /// </summary>
    [SerializeField]
    private float fxLoopDurationOffset;

    [SerializeField]
    private VFXSystem fxInterruptSystem;

    [SerializeField]
    private SoundSource sfxSource;

    /// <summary>
    /// Exposed as an entity property; ClearData resets it to true.
    /// </summary>
    private bool allowEmission;

    private bool isPlaying;

    private float delayTimer;

    private float runTimer;

    private int playCount;

    /// <summary>
    /// Scratch hit shared by the sightline and ground raycasts.
    /// </summary>
    private RaycastHit raycastHit;

    private SurfaceContact surfaceContact;

    /// <summary>
    /// Object passed to Play as source; TryAffectTarget never affects it.
    /// </summary>
    private GameObject lastSource;

    /// <summary>
    /// Attributed as instigator of damage, effects and stims; falls back to this component when
    /// unset.
    /// </summary>
    private EntityBehaviour activeInstigator;

    private DamageEventInfo damageEvent;

    private Collider collider;

    /// <summary>
    /// Holds the same entities as touchEntityList: the list gives an order for reverse iteration
    /// and saving, the dictionary holds the timers; AddEntity and RemoveEntity keep the two in
    /// step.
    /// </summary>
    private Dictionary<EntityBehaviour, TimerInfo> touchEntityTimerDict;

    private List<EntityBehaviour> touchEntityList;

    private List<EntityBehaviour> chainEntityList;

    /// <summary>
    /// Created lazily, like the touch collections; the HasCached flags say whether each exists.
    /// </summary>
    private HashSet<GameObject> hitTargets;

    private const string loadId = "areaEffect";

    /// <summary>
    /// Set by OnRent; Return does nothing while it is null and nulls it after returning, so a
    /// second Return is a no-op.
    /// </summary>
    private IPool<GameObject> ownerPool;

    public bool IsPlaying => isPlaying;

    private bool HasCachedTouchList { get; set; }

    private bool HasCachedHitTargets { get; set; }

    private AreaEffectConfig AreaEffectConfig => base.config as AreaEffectConfig;

    public string LoadID => loadId;

    /// <summary>
    /// Only a playing effect is written to a save.
    /// </summary>
    public bool ShouldSave => isPlaying;

    public SaveVersion SaveVersion => saveVersion;

    public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

    /// <summary>
    /// Builds a StateData snapshot; targets are stored by save id, so anything without one is left
    /// out.
    /// </summary>
    public virtual object SaveData() {
        StateData result = new StateData {
            delayTimer = delayTimer,
            playCount = playCount,
            runTimer = runTimer
        };
        // Only an instigator other than this component is stored; on load a missing id falls back
        // to this component.
        if (activeInstigator && activeInstigator != this &&
            SaveLoadManager.TryGetGameObjectSaveId(activeInstigator.gameObject, out SaveObjectId saveObjectId))
            result.instigatorId = saveObjectId;

        if (HasCachedHitTargets) {
            int count = hitTargets.Count;
            if (count > 0) {
                int hitIndex = 0;
                result.hitData = new SaveObjectId[count];
                foreach (GameObject hitTarget in hitTargets) {
                    if (SaveLoadManager.TryGetGameObjectSaveId(hitTarget.gameObject, out saveObjectId))
                        result.hitData[hitIndex] = saveObjectId;

                    // Advances even when no id was found, so the slot stays default and the array
                    // keeps the set's length.
                    hitIndex++;
                }
            }
        }

        if (HasCachedTouchList) {
            int touchCount = touchEntityList.Count;
            // Allocated for every touching entity; entries whose object has no save id stay
            // default.
            result.timerData = new TimerStateData[touchCount];
            for (int i = 0; i < touchCount; i++) {
                EntityBehaviour entityBehaviour = touchEntityList[i];
                if (SaveLoadManager.TryGetGameObjectSaveId(entityBehaviour.gameObject, out var targetSaveId)) {
                    TimerInfo timerInfo = touchEntityTimerDict[entityBehaviour];
                    result.timerData[i] = new TimerStateData {
                        targetId = targetSaveId,
                        timer = timerInfo.timer,
                        count = timerInfo.count
                    };
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Restores a running effect: ClearData resets everything, then counters, instigator, hit set
    /// and touch timers are rebuilt from the saved ids.
    /// </summary>
    public virtual void LoadData(object dataIn) {
        if (dataIn is StateData) {
            StateData stateData = (StateData)dataIn;
            ClearData();
            isPlaying = true;
            delayTimer = stateData.delayTimer;
            runTimer   = stateData.runTimer;
            playCount  = stateData.playCount;
            if (SaveLoadManager.TryFindGameObject(stateData.instigatorId, out var gameObject) &&
                gameObject.TryFindEntity(out var entity))
                activeInstigator = entity;
            else
                activeInstigator = this;

            // Prewarm makes the loop FX appear already running; one-shot FX, decal, sound and
            // shake are not replayed here.
            if (fxLoopSystem) {
                fxLoopSystem.SetPrewarm(prewarm: true);
                fxLoopSystem.Play(activeInstigator.gameObject);
            }

            if (stateData.hitData != null) {
                if (!HasCachedHitTargets) CreateHitTargetsCache();

                for (int i = 0; i < stateData.hitData.Length; i++) {
                    if (SaveLoadManager.TryFindGameObject(stateData.hitData[i], out gameObject))
                        hitTargets.Add(gameObject);
                }
            }

            if (stateData.timerData != null) {
                if (!HasCachedTouchList) CreateTouchListCache();

                for (int j = 0; j < stateData.timerData.Length; j++) {
                    TimerStateData timerStateData = stateData.timerData[j];
                    EntityBehaviour entityBehaviour;
                    if (SaveLoadManager.TryFindGameObject(timerStateData.targetId, out gameObject)
                        && gameObject.TryFindEntity(out entityBehaviour)) {
                        // The entity may already have entered the trigger before the load ran, so
                        // its existing timer is overwritten instead of adding a second entry.
                        if (touchEntityTimerDict.TryGetValue(entityBehaviour, out var timerInfo)) {
                            timerInfo.timer = timerStateData.timer;
                            timerInfo.count = timerStateData.count;
                            touchEntityTimerDict[entityBehaviour] = timerInfo;
                        }
                        else {
                            AddEntity(entityBehaviour, timerStateData.timer, timerStateData.count);
                        }
                    }
                }
            }

            // A finished delay means the effect was active when saved, so collision and navmesh
            // obstacles come back with no navmesh delay; otherwise OnUpdate enables them when the
            // delay runs out.
            if (delayTimer <= 0f) SetCollision(colliding: true, instant: true);

            Wake();
        }
    }

    /// <summary>
    /// Called when taken from a pool; remembering the pool lets Return hand the object back.
    /// </summary>
    public void OnRent(IPool<GameObject> pool) {
        ownerPool = pool;
        Wake();
    }

    /// <summary>
    /// Unregisters from saving and resets state before the object goes back into the pool.
    /// </summary>
    public void Return() {
        if (ownerPool == null) return;

        SaveLoadManager.RemoveSaveObject(gameObject);
        ClearData();
        ownerPool.TryReturn(gameObject);
        ownerPool = null;
    }

    /// <summary>
    /// Entry point for AreaEffectTrigger children, which OnInitialize wires to this controller.
    /// </summary>
    public void OnAreaTriggerEnter(Collider other) {
        OnProcessTriggerEnter(other);
    }

    public void OnAreaTriggerExit(Collider other) {
        OnProcessTriggerExit(other);
    }

    /// <summary>
    /// First delay is the random tick delay plus, when the target property sets DelayTimeMin above
    /// zero, a random value from its own range; with both ranges at zero the entity is affected at
    /// once if playing.
    /// </summary>
    private void OnProcessTriggerEnter(Collider other) {
        GameObject gameObject = other.gameObject;
        if (gameObject.TryFindEntity(out var entity) &&
            AreaEffectConfig.TryGetTargetProperty(entity, activeInstigator, out var targetProperty)) {
            float firstDelay = MathHelper.RandomFloat(tickDelayMin, tickDelayMax);
            if (targetProperty.DelayTimeMin > 0f)
                firstDelay += MathHelper.RandomFloat(targetProperty.DelayTimeMin, targetProperty.DelayTimeMax);

            if (isPlaying && firstDelay <= 0f) TryAffectTarget(entity);

            // Unity's null check: the immediate hit may have destroyed the entity.
            if (entity) {
                if (!HasCachedTouchList) CreateTouchListCache();

                // An entity with several colliders, or one re-entering, keeps its existing timer
                // and is not added twice.
                if (!touchEntityTimerDict.ContainsKey(entity))
                    AddEntity(entity, firstDelay, 0);
            }
        }
    }

    private void OnProcessTriggerExit(Collider other) {
        GameObject gameObject = other.gameObject;
        if (HasCachedTouchList && gameObject.TryFindEntity(out var entity)) {
            if (touchEntityTimerDict.ContainsKey(entity)) {
                RemoveEntity(entity);
            }
        }
    }

    private void OnTriggerEnter(Collider other) {
        // With child triggers present, this object's own trigger messages are ignored so entries
        // are not processed twice.
        if (areaTriggers.Length != 0) return;

        OnProcessTriggerEnter(other);
    }

    private void OnTriggerExit(Collider other) {
        if (areaTriggers.Length != 0) return;

        OnProcessTriggerExit(other);
    }

    /// <summary>
    /// Drops this object from the save system before it is destroyed.
    /// </summary>
    protected override void OnPreDestroy() {
        SaveLoadManager.RemoveSaveObject(gameObject);
    }

    protected override void OnInitialize() {
        base.OnInitialize();
        // Default instigator until Play, SetInstigator or LoadData names another.
        if (activeInstigator == null) activeInstigator = this;

        damageEvent = new DamageEventInfo();
        raycastHit = default(RaycastHit);
        for (int i = 0; i < areaTriggers.Length; i++) areaTriggers[i].SetController(this);

        // Registers for saving; SaveData is only written while ShouldSave is true.
        SaveLoadManager.AddSaveComponent(this, this);
    }

    public override PropertyName GetEntityTypeId() {
        return entityTypeId;
    }

    protected override void AddProperties() {
        AddProperty(
            new EntityProperty(
                allowEmissionPropertyId,
                SetAllowEmissionValue,
                GetAllowEmissionResult
            )
        );
    }

    private void Start() {
        if (playOnStart) Play();
    }

    /// <summary>
    /// Nothing advances while the delay runs: the early return also freezes every touch timer. In
    /// the frame the delay ends, the code falls through and ticks as usual.
    /// </summary>
    protected override void OnUpdate(float deltaTime) {
        if (!isPlaying) return;

        if (delayTimer > 0f) {
            delayTimer -= deltaTime;
            if (delayTimer <= 0f) {
                SetCollision(colliding: true, instant: false);
                PlayFX(GetInstigator().gameObject);
                runTimer = duration;
            }
            else {
                return;
            }
        }

        if (HasCachedTouchList)
            for (int i = touchEntityList.Count - 1; i >= 0; i--) {
                EntityBehaviour entityBehaviour = touchEntityList[i];
                TimerInfo timerInfo = touchEntityTimerDict[entityBehaviour];
                timerInfo.timer -= deltaTime;
                if (timerInfo.timer <= 0f) {
                    // True means the target is dead or destroyed; its timer is neither re-armed
                    // nor written back here, and AddEntity subscribed RemoveEntity to its
                    // OnEntityKilled event.
                    if (TryAffectTarget(entityBehaviour)) continue;

                    // Affecting an owner may remove entries earlier in the list, so the index is
                    // looked up again.
                    i = touchEntityList.IndexOf(entityBehaviour);


                    // Example: tickDuration 0.5 and tickCountMax 2; expiries with count 0 and 1
                    // re-arm it, moving count to 1 and then 2; at the third expiry 2 < 2 fails, so
                    // the entity is removed after three hits.
                    if (tickDuration > 0f && (tickCountMax <= 0 || timerInfo.count < tickCountMax)) {
                        timerInfo.timer += tickDuration;
                        timerInfo.count++;
                    }
                    else {
                        RemoveEntity(i, entityBehaviour);
                        continue;
                    }
                }

                // Written back because timerInfo is a copy of the struct held in the dictionary.
                touchEntityTimerDict[entityBehaviour] = timerInfo;
            }

        // With duration zero or less, runTimer stays 0 and the effect plays until Stop is called
        // or emission is disabled.
        if (runTimer > 0f) {
            runTimer -= deltaTime;
            if (runTimer <= 0f) Stop(playInterruptFX: false);

            // Example: duration 10 and offset 2 stop the loop FX once runTimer reaches 2, eight
            // seconds after activation.
            if (fxLoopDurationOffset > 0f && runTimer - fxLoopDurationOffset <= 0f && fxLoopSystem.IsPlaying)
                fxLoopSystem.Stop();
        }
    }

    /// <summary>
    /// Sleeping while idle stops OnUpdate; Play, LoadData and OnRent call Wake to resume it.
    /// </summary>
    protected override bool ShouldSleep() {
        if (isPlaying) return false;

        return true;
    }

    private EntityBehaviour GetInstigator() {
        if (activeInstigator) return activeInstigator;

        return this;
    }

    /// <summary>
    /// Returns false when it falls back to this component, though instigator is still set.
    /// </summary>
    private bool TryGetInstigator(out EntityBehaviour instigator) {
        bool result = false;
        if (activeInstigator) {
            instigator = activeInstigator;
            result     = true;
        }
        else {
            instigator = this;
        }

        return result;
    }

    /// <summary>
    /// A null object, or one without an entity, leaves the current instigator unchanged.
    /// </summary>
    public void SetInstigator(GameObject instigator) {
        if (instigator && instigator.TryFindEntity(out var entity)) activeInstigator = entity;
    }

    public void SetInstigator(EntityBehaviour instigator) {
        if (instigator) activeInstigator = instigator;
    }

    public void Play() {
        // Uses this object as source too, so TryAffectTarget never hits the effect's own object.
        Play(gameObject, gameObject);
    }

    /// <summary>
    /// Example: with playCountMax 1 the first call sets playCount to 1 and later calls return early
    /// until ClearData resets it. Each accepted play empties the hit set; a zero delay activates at
    /// once, otherwise OnUpdate activates when delayTimer expires.
    /// </summary>
    public void Play(GameObject source, GameObject instigator) {
        if (playCountMax > 0 && playCount >= playCountMax) return;

        lastSource = source;
        SetInstigator(instigator);
        isPlaying = true;
        if (HasCachedHitTargets) hitTargets.Clear();

        if (delay > 0f) {
            delayTimer = delay;
        }
        else {
            SetCollision(colliding: true, instant: false);
            PlayFX(instigator);
            runTimer = duration;
        }

        playCount++;
        Wake();
    }

    /// <summary>
    /// Plays one-shot and loop FX, drops a decal and ground fire below the controller, plays the
    /// trigger sound and shakes the player camera.
    /// </summary>
    private void PlayFX(GameObject instigator) {
        if (fxSystem) fxSystem.Play(instigator);

        if (fxLoopSystem) fxLoopSystem.Play(instigator);

        if (TryGetGroundSurface(tr.position, out var groundSurface)) {
            if (TryCreateDecal(groundSurface, out var decal)) decal.Play(instigator);

            if (TryCreateFireContact(groundSurface, AreaEffectConfig.FX.ContactFire, out var fireInstance)) {
                fireInstance.SetInstigator(instigator);
                fireInstance.SetMaxHealth();
            }
        }

        // Shake strength scales by the sound's propagated volume: volume 0.5 halves it and volume
        // 0 suppresses it; without a sound it stays at full strength.
        float shakeScale = 1f;
        if (sfxSource && AreaEffectConfig.FX.TriggerSound) {
            sfxSource.Play(AreaEffectConfig.FX.TriggerSound, instigator);
            shakeScale = sfxSource.PropagatedVolume;
        }

        if (shakeScale > 0f && AreaEffectConfig.FX.ScreenShake && GameManager.Player) {
            ScreenShakeConfig screenShake = AreaEffectConfig.FX.ScreenShake;
            GameManager.Player.Camera.ShakeScreen(screenShake.Direction, screenShake.Strength * shakeScale,
                screenShake.Duration);
        }
    }

    /// <summary>
    /// Switches listener, triggers and navmesh obstacles together; instant skips navmeshDelay.
    /// </summary>
    private void SetCollision(bool colliding, bool instant) {
        if (physicsListener) physicsListener.SetColliding(colliding);

        for (int i = 0; i < areaTriggers.Length; i++) areaTriggers[i].SetColliding(colliding);

        if (obstacles.Length != 0) {
            float delay = (instant ? 0f : navmeshDelay);
            for (int i = 0; i < obstacles.Length; i++) obstacles[i].SetActive(colliding, delay);
        }
    }

    /// <summary>
    /// ClearData also disables collision; an object that has neither recycler nor pool stays in the
    /// scene, idle.
    /// </summary>
    public void Stop(bool playInterruptFX) {
        if (fxLoopSystem) fxLoopSystem.Stop();

        if (playInterruptFX && fxInterruptSystem) fxInterruptSystem.Play();

        ClearData();
        if (recycler)
            recycler.Play();
        else
            Return();
    }

    private void CreateTouchListCache() {
        touchEntityList         = new List<EntityBehaviour>();
        touchEntityTimerDict    = new Dictionary<EntityBehaviour, TimerInfo>();
        HasCachedTouchList = true;
    }

    private void CreateHitTargetsCache() {
        hitTargets              = new HashSet<GameObject>();
        HasCachedHitTargets = true;
    }

    /// <summary>
    /// Returns true only when the target ends up dead or destroyed; skipped targets and survivors
    /// give false. Checks run in order: missing target, the Play source, a repeated hit, then the
    /// config's target property and the sightline conditions.
    /// </summary>
    private bool TryAffectTarget(EntityBehaviour target) {
        if (target == null || target.gameObject == null) return false;

        if (lastSource == target.gameObject) return false;

        if (activeInstigator == null) activeInstigator = this;

        if (hitCountMax > 0 && HasCachedHitTargets && hitTargets.Contains(target.gameObject)) return false;

        if (AreaEffectConfig.TryGetTargetProperty(target, activeInstigator, out var targetProperty)) {
            Vector3 originPoint = GetOriginPoint(targetProperty);
            Vector3 targetPoint = GetTargetPoint(target, targetProperty);
            Vector3 normalized = (targetPoint - originPoint).normalized;
            if (!IsValidTarget(target, originPoint, targetPoint, targetProperty)) return false;

            // For an AI that currently sees the instigator, only the reported attack origin moves
            // to the last seen position; direction and sightline checks already used the
            // controller's origin.
            if (target is AIEntity aiEntity) {
                if (aiEntity.HasComponent(AIComponentFlags.Sense) &&
                    aiEntity.Sense.TryGetDetection(activeInstigator.gameObject, out var info) && info.CanSee)
                    originPoint = info.lastRealPosition;
            }
            else if (targetProperty.AffectTargetOwnerEntity) {
                // Weapons and fire sources pass the effect on to their owners, who go through
                // every check, including the hit set, on their own.
                if (target is WeaponEntity weaponEntity) {
                    if (weaponEntity.HasOwner) TryAffectTarget(weaponEntity.Owner);
                }
                else if (target is FireSource fireSource && fireSource.OwnerEntity) {
                    TryAffectTarget(fireSource.OwnerEntity);
                }
            }

            if (target.TryGetAttackEvent(out var attackEvent)) {
                DamageEventInfo damageEvent = attackEvent.DamageEvent;
                if (targetProperty.Damage) damageEvent.ApplyValues(targetProperty.Damage);

                if (targetProperty.Force) damageEvent.force.ApplyValues(targetProperty.Force);

                damageEvent.point = targetPoint;
                damageEvent.target = target.gameObject;
                damageEvent.force.direction = normalized;
                damageEvent.source = gameObject;
                damageEvent.instigator = activeInstigator.gameObject;
                // The attack is flagged to hit enemies, allies and self, so the target's side does
                // not filter it.
                attackEvent.targetFlags = AttackTargetHitFlags.Enemies | AttackTargetHitFlags.Allies | AttackTargetHitFlags.Self;
                attackEvent.senseFlags = AISenseHitFlags.Indirect;
                attackEvent.source = gameObject;
                attackEvent.origin = originPoint;
                attackEvent.point = targetPoint;
                attackEvent.normal = -normalized;
                attackEvent.instigator = activeInstigator.gameObject;
                attackEvent.force = damageEvent.Force;
                target.OnAttacked(attackEvent);
            }

            // A target destroyed by the attack counts as dead.
            bool isDead = target == null || target.HasComponent(EntityComponentFlags.Health) && target.Health.IsDead;
            if (isDead) {
                // Dead targets can leave ground fire under the hit point instead of receiving
                // effects.
                if (targetProperty.ContactFire &&
                    TryGetGroundSurface(targetPoint, out var groundSurface) &&
                    TryCreateFireContact(groundSurface, targetProperty.ContactFire,
                        out var fireInstance)) {
                    fireInstance.SetInstigator(activeInstigator.gameObject);
                    fireInstance.SetMaxHealth();
                }
            }
            else {
                EntityStatus status;
                if (targetProperty.Effect && target.TryGetComponent(out status))
                    status.AddEffect(targetProperty.Effect, activeInstigator.gameObject);

                int stimActionCount = targetProperty.StimActionCount;
                int stimTagCount = targetProperty.StimTagCount;
                if (stimActionCount > 0 || stimTagCount > 0) {
                    EntityStimReceiver stimReceiver;
                    if (target.TryGetComponent(out stimReceiver)) {
                        if (stimActionCount > 0) {
                            for (int i = 0; i < stimActionCount; i++)
                                stimReceiver.TryReact(targetProperty.StimActions[i], gameObject,
                                    activeInstigator.gameObject);
                        }

                        if (stimTagCount > 0) {
                            for (int j = 0; j < stimTagCount; j++)
                                stimReceiver.AddStimTag(targetProperty.StimTags[j], gameObject);
                        }
                    }
                }
            }

            // Recording happens only with hitCountMax above zero, which is what enables the repeat
            // check above.
            if (target && hitCountMax > 0) {
                if (!HasCachedHitTargets) CreateHitTargetsCache();

                hitTargets.Add(target.gameObject);
            }

            return isDead;
        }

        return false;
    }

    /// <summary>
    /// Offset applied only if nothing on the sightline layers lies along it; example offset (0,1,0)
    /// lifts the origin one unit unless something blocks the way.
    /// </summary>
    private Vector3 GetOriginPoint(AreaEffectTargetProperty targetProperty) {
        Vector3 position = tr.position;
        Vector3 originFallbackOffset = targetProperty.OriginFallbackOffset;
        if (originFallbackOffset.sqrMagnitude > 0f && !UnityEngine.Physics.Linecast(position, position + originFallbackOffset,
                targetProperty.SightlineBlockLayers, QueryTriggerInteraction.Ignore)) position += originFallbackOffset;

        return position;
    }

    /// <summary>
    /// Priority: the model's aim target named by the property, then an AimTarget component on the
    /// object, then the entity's Position.
    /// </summary>
    private Vector3 GetTargetPoint(EntityBehaviour target, AreaEffectTargetProperty targetProperty) {
        Vector3 position = target.Position;
        AimTarget aimTarget = null;
        bool hasAimTarget = false;
        if (target.Model && targetProperty.AimTarget)
            hasAimTarget = target.Model.TryGetAimTarget(targetProperty.AimTarget, out aimTarget);

        if (!hasAimTarget && target.gameObject.TryGetComponent(out aimTarget)) hasAimTarget = true;

        if (hasAimTarget) position = aimTarget.TargetPoint;

        return position;
    }

    /// <summary>
    /// Each condition applies only when its flag is set; FOV measures the angle to the origin as
    /// seen from the target's model.
    /// </summary>
    private bool IsValidTarget(EntityBehaviour target, Vector3 originPoint, Vector3 targetPoint,
        AreaEffectTargetProperty targetProperty) {
        ActorModel actorModel = null;
        Vector3 normalized = (originPoint - targetPoint).normalized;
        if (target.HasModel) actorModel = target.Model as ActorModel;

        if (targetProperty.HasConditionFlag(AreaEffectTargetConditionFlags.LOS) &&
            IsSightcastBlocked(target, originPoint, targetPoint, targetProperty)) return false;

        if (targetProperty.HasConditionFlag(AreaEffectTargetConditionFlags.FOV) &&
            actorModel && actorModel.GetViewFOVAngle(normalized) > targetProperty.ViewAngle) return false;

        // Example: ViewRange 5 gives 25; a view position 6 units away gives 36 > 25, so the target
        // is rejected. Actors measure from their view position instead of the hit point.
        if (targetProperty.HasConditionFlag(AreaEffectTargetConditionFlags.FOVRange)) {
            float viewRange = targetProperty.ViewRange;
            float viewRangeSqr = viewRange * viewRange;
            if (actorModel) targetPoint = actorModel.GetViewPosition();

            if ((targetPoint - originPoint).sqrMagnitude > viewRangeSqr) return false;
        }

        return true;
    }

    private bool IsSightcastBlocked(EntityBehaviour target, Vector3 originPoint, Vector3 targetPoint,
        AreaEffectTargetProperty targetProperty) {
        Vector3 normalized = (targetPoint - originPoint).normalized;
        float maxDistance = Vector3.Distance(originPoint, targetPoint);
        LayerMask sightlineBlockLayers = targetProperty.SightlineBlockLayers;
        RaycastHit[] raycastHits = ReusableArrayHolder.RaycastHits;
        UnityEngine.Physics.RaycastNonAlloc(originPoint, normalized, raycastHits, maxDistance, sightlineBlockLayers,
            QueryTriggerInteraction.Ignore);
        // Only the nearest hit decides: hitting the target itself counts as clear, any other
        // collider blocks, and no hit at all is clear.
        if (UnityEngine.Physics.Raycast(originPoint, normalized, out raycastHit, maxDistance, sightlineBlockLayers,
                QueryTriggerInteraction.Ignore)) {
            if (raycastHit.collider.TryFindEntity(out var entity) && entity == target) return false;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Starting half a unit above the point lets a point lying on the ground still hit it; the ray
    /// length is DecalRange.
    /// </summary>
    private bool TryGetGroundSurface(Vector3 point, out SurfaceContact surfaceContact) {
        surfaceContact = this.surfaceContact;
        point.y += 0.5f;
        if (UnityEngine.Physics.Raycast(point, Vector3.down, out raycastHit, AreaEffectConfig.FX.DecalRange,
                AreaEffectConfig.FX.DecalLayer, QueryTriggerInteraction.Ignore)) {
            surfaceContact.point = raycastHit.point;
            surfaceContact.normal = raycastHit.normal;
            surfaceContact.triangleIndex = raycastHit.triangleIndex;
            surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(raycastHit.collider);
            surfaceContact.contactFlags = SurfaceContactFlags.Decal;
            return true;
        }

        return false;
    }

    private bool TryCreateDecal(SurfaceContact surfaceContact, out VFXSystem decal) {
        if (AreaEffectConfig.FX.DecalPrefab) {
            Vector3 position;
            Quaternion rotation;
            // Moves spawnTransform onto the surface so the configured offsets apply in
            // surface-aligned local space.
            if (spawnTransform) {
                spawnTransform.position = surfaceContact.point;
                spawnTransform.rotation = Quaternion.LookRotation(surfaceContact.normal);
                position = spawnTransform.TransformPoint(AreaEffectConfig.FX.DecalPositionOffset);
                rotation = spawnTransform.rotation * Quaternion.Euler(AreaEffectConfig.FX.DecalRotationOffset);
            }
            else {
                // Without spawnTransform the position offset is in world space, and 0.02 along the
                // normal lifts the decal off the surface.
                position = surfaceContact.point + AreaEffectConfig.FX.DecalPositionOffset +
                           surfaceContact.normal * 0.02f;
                rotation = Quaternion.LookRotation(surfaceContact.normal) *
                           Quaternion.Euler(AreaEffectConfig.FX.DecalRotationOffset);
            }

            decal = GameObjectGenerator.Create(AreaEffectConfig.FX.DecalPrefab, position, rotation,
                GameObjectGenerator.DynamicTransform);
            return true;
        }

        decal = null;
        return false;
    }

    private bool TryCreateFireContact(SurfaceContact surfaceContact, FireSource firePrefab, out FireSource fireInstance) {
        if (firePrefab) {
            // Small lift along the normal so the fire does not start inside the surface.
            Vector3 position = surfaceContact.point + surfaceContact.normal * 0.02f;
            Quaternion rotation = Quaternion.LookRotation(surfaceContact.normal);
            fireInstance = GameObjectGenerator.Create(firePrefab, position, rotation,
                GameObjectGenerator.DynamicTransform);
            return true;
        }

        fireInstance = null;
        return false;
    }

    private void AddEntity(EntityBehaviour entity, float time, int count) {
        touchEntityList.Add(entity);
        touchEntityTimerDict[entity] = new TimerInfo(time, count);
        // Subscribing lets a killed entity drop itself from both collections; ClearEntityEffects
        // unsubscribes.
        entity.OnEntityKilled += RemoveEntity;
    }

    private void RemoveEntity(EntityBehaviour entity) {
        touchEntityList.Remove(entity);
        touchEntityTimerDict.Remove(entity);
        ClearEntityEffects(entity);
    }

    /// <summary>
    /// Removes by index, which OnUpdate already has, instead of searching the list.
    /// </summary>
    private void RemoveEntity(int index, EntityBehaviour entity) {
        touchEntityList.RemoveAt(index);
        touchEntityTimerDict.Remove(entity);
        ClearEntityEffects(entity);
    }

    /// <summary>
    /// Removes the stim tags this controller added, looking up the target property again with the
    /// current instigator.
    /// </summary>
    private void ClearEntityEffects(EntityBehaviour entity) {
        entity.OnEntityKilled -= RemoveEntity;
        if (AreaEffectConfig.TryGetTargetProperty(entity, activeInstigator, out var targetProperty) &&
            entity.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
            stimReceiver.RemoveStimTags(targetProperty.StimTags, gameObject);
    }

    /// <summary>
    /// Returns to idle: counters zeroed, collision off at once, hits cleared and every touching
    /// entity removed through RemoveEntity so its tags and subscriptions go too.
    /// </summary>
    private void ClearData() {
        isPlaying = false;
        playCount = 0;
        delayTimer = 0f;
        runTimer = 0f;
        allowEmission = true;
        damageEvent.Clear();
        SetCollision(colliding: false, instant: true);
        if (visibilityVolume) visibilityVolume.Clear();

        if (HasCachedHitTargets) hitTargets.Clear();

        if (fxLoopSystem) fxLoopSystem.SetPrewarm(prewarm: false);

        if (HasCachedTouchList) {
            // Backwards, because RemoveEntity shrinks the list.
            for (int i = touchEntityList.Count - 1; i >= 0; i--) RemoveEntity(touchEntityList[i]);
        }
    }

    private static PropertyName entityTypeId = "entity_areaEffect";

    private static PropertyName allowEmissionPropertyId = "allowEmission";

    private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

    /// <summary>
    /// Snapshot written by SaveData and read by LoadData.
    /// </summary>
    public struct StateData {
        public float delayTimer;

        public float runTimer;

        public int playCount;

        public SaveObjectId instigatorId;

        public SaveObjectId[] hitData;

        public TimerStateData[] timerData;
    }

    /// <summary>
    /// A touching entity's save id with its TimerInfo values.
    /// </summary>
    public struct TimerStateData {
        public SaveObjectId targetId;

        public float timer;

        public int count;
    }

    private EntityPropertyResult GetAllowEmissionResult() {
        EntityPropertyResult result = EntityPropertyResult.Default;
        // Reported as 1 or 0 through the entity property system.
        result.intValue = (allowEmission ? 1 : 0);
        return result;
    }

    private void SetAllowEmissionValue(EntityPropertyParams propertyParams) {
        // Any positive int enables emission; zero or negative disables it.
        ApplyAllowEmission((propertyParams.intValue > 0 ? 1 : 0) != 0);
    }

    private void ApplyAllowEmission(bool allow) {
        allowEmission = allow;
        // Disabling while playing stops at once and plays the interrupt FX; disabling while idle
        // only stores the flag.
        if (!allow && isPlaying) Stop(playInterruptFX: true);
    }
}
