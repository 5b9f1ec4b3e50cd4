/*
 * Tracks what one AI character has perceived of the player, other AI, scent sources and reaction
 * targets, and turns sight, hearing, smell, touch, hits and ally reports into per-target detection
 * records. Each tick, OnUpdate refreshes the cached eye pose and sight modifiers, samples the
 * player, samples other active AI at most every half second, drains sounds queued by OnHear, and
 * checks reaction targets and scents on their own intervals. UpdateAlertness then derives the
 * alert level from the strongest recent hostile record. Each sense path builds an AIDetectParams,
 * passes it through ProcessDetection, which ranks the senses, applies reaction delay and surprise
 * and raises or decays the level, and stores the result with SetDetection. Records live in a
 * lazily created list and dictionary kept in step, and the alert level, flags and current
 * most-detected record persist through the save interface.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI {
    public partial class AISense : EntityComponent, ISaveComponent {

        #region Attributes

        /// <summary>
        /// Source of nearly every tuning value read here: reaction delay, surprise times, alert
        /// cooldowns, sight cones and sight levels, hearing and smell ranges, sound level curves,
        /// alert and proficiency modifiers and the sight-blocking layer mask.
        /// </summary>
        [SerializeField] AISenseConfig config;

        [Header("Proficiencies")]
        [SerializeField] AISenseProficiency sightProficiency = AISenseProficiency.Normal;
        [SerializeField] AISenseProficiency hearingProficiency = AISenseProficiency.Normal;
        /// <summary>
        /// Left at the enum default here. The smell proficiency also gates TrySmellScents in
        /// OnUpdate, and for CanSmell it must reach a scent's SenseLevel when both are compared as
        /// integers.
        /// </summary>
        [SerializeField] AISenseProficiency smellProficiency;
        /// <summary>
        /// Copied into activeOverrideProficiency at initialize. While the active override is above
        /// None it replaces the proficiency of each sense whose own setting is above None, so it
        /// changes how well a sense works but never turns on a sense set to None.
        /// </summary>
        [SerializeField] AISenseProficiency overrideProficiency;

        [Header("Other")]
        [SerializeField] bool ignoreOnHit = false;
        /// <summary>
        /// Starting value of ignoreLures; ShouldSave compares the live value against it, so only a
        /// changed setting is persisted.
        /// </summary>
        [SerializeField] bool startIgnoreLures = false;
        /// <summary>
        /// Read by UpdateAlertness, UpdateDetection, ProcessSound, ShouldReact and ShouldSurprise.
        /// While true, periodic sampling clears the target's record and returns null, queued sounds
        /// are dropped, reactions and surprise are refused and the alert level is no longer
        /// recomputed.
        /// </summary>
        [SerializeField] bool dontGoAlert = false;

        [Header("Editor")]
        [SerializeField] bool debugMode;
        [SerializeField] bool debugSightDirection;
        [SerializeField] bool debugFreeKnowledge;

        #endregion
        #region Defaults

        private static PropertyName componentId = "component_ai_sense";
        /// <summary>
        /// Maps a queued sound's integer soundLevel to a hearing level by index: 0 gives None, 1
        /// Low, 2 Moderate and 3, 4 and 5 all High, so a sound queued at level 4 is heard as High.
        /// A level outside 0 to 5 would index past the array.
        /// </summary>
        private static readonly AIDetectLevel[] soundTypeLevels = { AIDetectLevel.None, AIDetectLevel.Low, AIDetectLevel.Moderate, AIDetectLevel.High, AIDetectLevel.High, AIDetectLevel.High };
        /// <summary>
        /// Count and order must match proficiencyMods: index 0 is sight, 1 sound and 2 smell, the
        /// same indices GetSenseProficiencyModifier reads.
        /// </summary>
        private static readonly int proficiencyTypeCount = 3;
        private static readonly AISensoryTypes[] proficiencyOrder = new AISensoryTypes[] { AISensoryTypes.Sight, AISensoryTypes.Sound, AISensoryTypes.Smell };

        #endregion

        #region Variables
        // Constants
        public const int SenseTypeCount = 5;

        /// <summary>
        /// Inspector-facing settings; within this component only hearing.logEvents and
        /// inform.logInform are read, to log heard sounds and received informs.
        /// </summary>
        public SightSettings sight;
        public HearSettings hearing;
        public InformSettings inform;

        /// <summary>
        /// When false, ProcessDetection skips DelayDetection, so a first-hand player report takes
        /// its full level at once.
        /// </summary>
        public bool allowDelay = true;
        public bool allowSurprised = true;

        private const float senseUpdateTime = 0.1f;
        private const float playerUpdateTime = 0.1f;
        /// <summary>
        /// Interval for sampling all other active AI in OnUpdate; the player is sampled on every
        /// tick regardless.
        /// </summary>
        private const float AIUpdateTime = 0.5f;
        /// <summary>
        /// Interval between ProcessReactTargets passes, measured on the game manager's clock.
        /// </summary>
        private const float susObjUpdateTime = 0.25f;
        /// <summary>
        /// Interval between TrySmellScents passes; the interval is only checked while the smell
        /// proficiency is above None.
        /// </summary>
        private const float scentUpdateTime = 0.5f;
        /// <summary>
        /// Set on the receiving AI after InformFrom applies a report. While it runs, further
        /// informs are refused, and allies that see this AI skip warning or informing it.
        /// </summary>
        private const float informCooldown = 12f;
        /// <summary>
        /// InformFrom only passes on an informant's enemy record contacted within the last 12
        /// seconds.
        /// </summary>
        private const float informContactTimeMax = 12f;

        /// <summary>
        /// Outer bounds for periodic sampling and WithinSenseRange; squared distances are compared
        /// with 100 squared, which is 10000.
        /// </summary>
        private const float senseRangeXZMax = 100f;
        private const float senseRangeYMax = 100f;
        private const float senseTouchRange = 3.5f;
        /// <summary>
        /// The square is kept beside the range so callers can compare squared distances without a
        /// square root: 4.5 × 4.5 = 20.25.
        /// </summary>
        private const float closeDistanceRange = 4.5f, closeDistanceRangeSq = 20.25f;
        /// <summary>
        /// allyDeathReactTimeMax bounds how recently an ally must have died for ProcessReactTargets
        /// to call ReactAllyDeath while this AI already holds a target.
        /// </summary>
        private const float allyDeathCueDelay = 0.5f, allyDeathReactTimeMax = 5f;

        private const float delayIgnoreRange = 9f;
        private const float surpriseDelay = 0.65f;

        // Sight
        private const float LOSDistanceMax = 100f;

        // Hearing
        private const float hearDelay = 0.25f;

        // Combat
        private const float senseCombatTime = 90f;
        /// <summary>
        /// After an ally's combat has been sensed, CanSenseCombat refuses again until this many
        /// seconds pass, counted down in OnUpdate.
        /// </summary>
        private const float senseCombatCooldown = 12f;
        /// <summary>
        /// Minimum time between successful WarnAlly calls, counted down in OnUpdate.
        /// </summary>
        private const float warnCombatCooldown = 12f;
        private const float commandCooldown = 12f;

        // Ally Death
        private const float senseAllyDeathDelay = 5f;

        // Free Knowledge
        private const float freeKnowledgeTime = 5f;
        private const float freeKnowledgeRange = 10f, freeKnowledgeRangeSq = freeKnowledgeRange * freeKnowledgeRange;

        // Forget
        private const float forgetTime = 15f;

        // Hint Position
        private const float hintPositionInterval = 1.5f;

        // Detection
        private const int detectedContactCountMax = 16;
        /// <summary>
        /// Capacity given to a record's hint list the first time ProcessDetection adds a hint;
        /// ShouldCreateHintPosition stops adding once a record holds that many.
        /// </summary>
        private const int hintPositionCountMax = 10;

        // Visibility
        private const float lowVisibility = 0.15f;
        private const float midVisibility = 0.3f;
        private const float highVisibility = 0.55f;

        private const float lowLightMod = 0.25f;
        private const float midLightMod = 0.5f, highLightMod = 1f;
        /// <summary>
        /// Multiplies lighting and exposure in CalculateVisibility when the player is seen through
        /// the camera sightline while leaning, so those two terms drop to a fifth; motion is not
        /// scaled.
        /// </summary>
        private const float leanExposureMod = 0.2f;

        private const float swimmingMode = -0.2f;
        private const float underwaterMod = -0.5f;

        private const string loadId = "sense";

        /// <summary>
        /// Live override read by the three proficiency getters; SetProficiencyOverride and LoadData
        /// change it, and a value differing from the serialized overrideProficiency makes
        /// ShouldSave true.
        /// </summary>
        private AISenseProficiency activeOverrideProficiency;

        /// <summary>
        /// Product of every entry in senseModifiers, rebuilt by CalculateSenseModifierData. Its
        /// soundType shifts computed sound levels, soundRange scales hearing range and memory must
        /// be positive for hint positions.
        /// </summary>
        private AISenseModifiers senseModifierData;
        /// <summary>
        /// Blocks set through AddSensoryBlockFlags and restored by LoadData. HasSensoryBlockFlags
        /// also checks the modifiers' block flags, and any non-zero value here makes ShouldSave
        /// true.
        /// </summary>
        private AISensoryTypeFlags sensoryBlockFlags = AISensoryTypeFlags.None;

        /// <summary>
        /// Sight modifiers rebuilt every OnUpdate from the alert level, each sense modifier config
        /// and the difficulty's angle and range scales, then passed to the sight cone search and to
        /// CalculateVisibility.
        /// </summary>
        private AISenseModifiers alertMod;
        /// <summary>
        /// One entry per proficiencyOrder sense. Each tick refreshes only the senses whose
        /// proficiency is above None, so a sense that was switched off keeps its last values.
        /// </summary>
        private AISenseModifiers[] proficiencyMods;

        // Sight Caching
        private RaycastHit sightCastHit;

        // Hearing Caching
        private AIDetectParams detectParams;

        /// <summary>
        /// Last scent accepted by TrySmellScents; it is overwritten for each scent in a pass, so it
        /// ends holding the last one iterated.
        /// </summary>
        private AIQueuedScent currentScent;

        // Perceptual Cache
        private Vector3 selfOriginUp, selfOriginForward;
        /// <summary>
        /// View pose cached in OnUpdate before any sensing that tick; sightline casts and the sight
        /// cone search read these rather than the transforms.
        /// </summary>
        private Vector3 selfViewPosition, selfViewForward, selfViewRight;

        private AIAlertLevel alertLevel = AIAlertLevel.None;

        private AIDetectInfo currentDetection;
        /// <summary>
        /// Built from the config at initialize, ticked each OnUpdate and persisted through
        /// SaveData. DelayDetection asks it how far to hold back a player detection, and
        /// InReactionDelay reports whether it is holding one.
        /// </summary>
        private AIReactionDelay reactionDelay;

        private bool hasLostContact;
        private bool wasSurprised;
        /// <summary>
        /// True when the strongest alerting record was contacted this tick or still has line of
        /// sight; SaveData stores that record only while this is set.
        /// </summary>
        private bool mostDetectedContact;
        private bool sensedCombat;
        private bool foundBody;
        private bool wasAttacked;

        /// <summary>
        /// Rewritten on each player sample from whether the player's record level is above None.
        /// </summary>
        private bool hasSensedPlayer;
        private bool hasHeardSound;
        private bool hasFoundScent;
        /// <summary>
        /// Read through IgnoreLures; changed only by SetIgnoreLures and LoadData.
        /// </summary>
        private bool ignoreLures;
        /// <summary>
        /// Set in Start when the combat component has enrage targets; only then does
        /// ProcessReactTargets keep enrageReactTargets current.
        /// </summary>
        private bool hasEnrageTargets;

        private float lastPlayerUpdateTime;
        private float lastAIUpdateTime;
        private float lastSusObjUpdateTime;
        private float lastScentUpdateTime;

        /// <summary>
        /// OnUpdate decrements the inform, combat-sense, warning, surprise and free-knowledge
        /// timers while they are positive; a timer at zero or below counts as expired.
        /// </summary>
        private float informCooldownTimer;
        private float senseCombatTimer;
        private float senseCombatCooldownTimer;
        private float warnCombatCooldownTimer;
        private float commandCooldownTimer;

        /// <summary>
        /// Surprise time left. IsSurprised is true while it is above zero, and ShouldSurprise
        /// refuses a new surprise while it runs or while wasSurprised is set.
        /// </summary>
        private float surpriseTimer;
        private float freeKnowledgeTimer;

        /// <summary>
        /// Target of the strongest alerting record as of the last UpdateAlertness, or null when
        /// there is none; LoadData also writes it from the saved id.
        /// </summary>
        private GameObject mostDetectedObj;

        /// <summary>
        /// Sounds wait here until hearDelay has passed before ProcessSound turns them into records;
        /// CreateSoundQueue creates it together with the two heard-source collections.
        /// </summary>
        private Queue<AIQueuedSound> soundQueue;

        /// <summary>
        /// Detection store: the list gives iteration order and the dictionary lookup by target.
        /// Both are created lazily by CreateDetectionData, and SetDetection,
        /// TryGetOrCreateDetection and the ClearDetection methods add or remove a target in both.
        /// </summary>
        private List<GameObject> detectedObjList;
        private Dictionary<GameObject, AIDetectInfo> detectedDict;

        /// <summary>
        /// Looping sound sources already queued. The hash stops OnHear re-queuing a source while it
        /// plays, and the list lets ProcessSoundQueue drop sources that have stopped.
        /// </summary>
        private HashSet<SoundSource> heardSoundSourceHash;
        private List<SoundSource> heardSoundSourceList;

        /// <summary>
        /// Distinct modifier configs from the config, the AI manager's global list and
        /// AddSenseModifier; the list is created on the first add.
        /// </summary>
        private List<AISenseModifierConfig> senseModifiers;

        /// <summary>
        /// Reaction targets whose reaction for this AI is Enrage and that are within their detect
        /// range, maintained by UpdateEnrageReactTargets.
        /// </summary>
        private HashSet<AIReactionTarget> enrageReactTargets;

        /// <summary>
        /// Reused as the out target of TryGetSleepTask in AllowedSenseType and CanHear.
        /// </summary>
        private AISleepTask sleepTask;
        /// <summary>
        /// Eye transform: the component's own transform until Start finds the config's sight origin
        /// bone on the model.
        /// </summary>
        private Transform viewTr;
        private AIEntity self;
        private PlayerEntity player;
        /// <summary>
        /// Last player visibility terms rounded to two decimals, written whenever
        /// CalculateVisibility runs for the player.
        /// </summary>
        private VisibilityInfo playerVisibility;
        private AIDetectLevel playerDetect;
        /// <summary>
        /// Last record from sampling the player. AllyInformFoundPlayer assigns this same object as
        /// the ally's playerInfo.
        /// </summary>
        private AIDetectInfo playerInfo;

        #endregion

        #region Properties

        public bool HasSensedPlayer => hasSensedPlayer;
        public bool HasSensedCombat => sensedCombat;
        public bool HasFoundBody => foundBody;
        public bool HasLostContact => hasLostContact;
        /// <summary>
        /// True while the reaction delay is holding back a detection.
        /// </summary>
        public bool InReactionDelay => reactionDelay.IsDelayed;
        public bool IsSurprised => surpriseTimer > 0f;
        public bool WasSurprised => wasSurprised;
        public bool HasFoundScent => hasFoundScent;
        public bool CanSmellDuringCombat => config.CanSmellInCombat;
        public bool WasAttacked => wasAttacked;
        public bool IgnoreLures => ignoreLures;
        public float SurpriseTime => surpriseTimer;
        public float HearDelay => hearDelay;
        public float CloseDistanceSq => closeDistanceRangeSq;
        public AIAlertLevel AlertLevel => alertLevel;
        public int DetectedContactCount => detectedObjList.Count;
        public Vector3 ViewOriginPosition => selfViewPosition;

        /// <summary>
        /// Lazy-creation markers. Each turns true once its collections exist and nothing here
        /// resets it, so readers check them before touching the sound queue, the modifier list or
        /// the detection store.
        /// </summary>
        private bool HasSoundQueue { get; set; }
        private bool HasCachedSenseModifiers { get; set; }
        private bool HasCachedDetectionInfo { get; set; }

        /// <summary>
        /// Looked up on every call, so a difficulty change applies to the next sight or hearing
        /// calculation.
        /// </summary>
        private DifficultyPreset DifficultyPreset => GameManager.DifficultySettings.GetDifficultyPreset();
        private AIManager AIManager => GameManager.AIManager;
        /// <summary>
        /// Zero until the first modifier is added, so callers can loop without touching the unset
        /// list.
        /// </summary>
        private int SenseModifierCount => HasCachedSenseModifiers ? senseModifiers.Count : 0;

        #endregion
        #region Save
        /// <summary>
        /// Reported through SaveVersion with every save of this component.
        /// </summary>
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public bool DontGoAlert { get => dontGoAlert; set => dontGoAlert = value; }

        public SaveVersion SaveVersion => saveVersion;
        /// <summary>
        /// Saves only active AI that differ from a fresh start: an alert level above None, sensory
        /// blocks, a changed override, sensed combat, a found body, a current most-detected contact
        /// or a changed lure setting.
        /// </summary>
        public bool ShouldSave => self.IsActive && ((alertLevel != AIAlertLevel.None) || (sensoryBlockFlags != AISensoryTypeFlags.None) || activeOverrideProficiency != overrideProficiency || sensedCombat || foundBody || mostDetectedContact || (ignoreLures != startIgnoreLures));
        public string LoadID => loadId;
        public SaveComponentFlags SaveFlags { get => SaveComponentFlags.None; }

        #endregion

        /// <summary>
        /// Packs the persistent state into a boxed StateData; enums are stored as integers and the
        /// reaction delay supplies its own save object.
        /// </summary>
        public object SaveData() {
            StateData stateData = new StateData {
                alertLevel = (int)alertLevel,
                sensedCombat = sensedCombat,
                overrideProficiency = (int)activeOverrideProficiency,
                foundBody = foundBody,
                lostContact = hasLostContact,
                ignoreLures = ignoreLures,
                blockFlags = (int)sensoryBlockFlags,
                reactionDelay = reactionDelay.SaveData(),
            };

            // The most-detected record is written only when contact is current, the object still
            // exists, the save manager has an id for it and a record is held; otherwise both
            // fields keep their defaults.
            if (mostDetectedContact && mostDetectedObj && SaveLoadManager.TryGetGameObjectSaveId(mostDetectedObj, out SaveObjectId saveId) && TryGetDetection(mostDetectedObj, out AIDetectInfo detectInfo)) {
                stateData.mostDetectedId = saveId;
                stateData.mostDetectedInfo = detectInfo.SaveData();
            }

            return stateData;
        }

        /// <summary>
        /// Restores state written by SaveData. The unboxing cast expects a StateData and throws for
        /// any other type.
        /// </summary>
        public void LoadData(object dataIn) {
            // Emptying the store first leaves only the saved most-detected record after a load; it
            // also clears sensedCombat, foundBody and hasFoundScent before the saved values are
            // applied.
            ClearDetection();
            StateData stateData = (StateData)dataIn;

            alertLevel = (AIAlertLevel)stateData.alertLevel;
            sensedCombat = stateData.sensedCombat;
            foundBody = stateData.foundBody;
            hasLostContact = stateData.lostContact;
            ignoreLures = stateData.ignoreLures;
            sensoryBlockFlags = (AISensoryTypeFlags)stateData.blockFlags;
            activeOverrideProficiency = (AISenseProficiency)stateData.overrideProficiency;

            reactionDelay.LoadData(stateData.reactionDelay);

            // When the saved id resolves, the saved record is rebuilt for that object;
            // mostDetectedObj is written through the out parameter either way.
            if (SaveLoadManager.TryFindGameObject(stateData.mostDetectedId, out mostDetectedObj)) {
                AIDetectInfo newdetectInfo = new AIDetectInfo(mostDetectedObj);
                newdetectInfo.LoadData(stateData.mostDetectedInfo);
                // SetDetection adds the rebuilt record only if its loaded level is above None.
                SetDetection(mostDetectedObj, newdetectInfo);
            }
        }

#pragma warning disable CS8632
        /// <summary>
        /// Plain fields for the save system. Enums are held as integers, and reactionDelay and
        /// mostDetectedInfo hold whatever the reaction delay's and the record's SaveData returned.
        /// </summary>
        private struct StateData {
            public int alertLevel;
            public bool sensedCombat;
            public bool foundBody;
            public bool lostContact;
            public bool ignoreLures;
            public int blockFlags;
            public int overrideProficiency;
            public object reactionDelay;
            public SaveObjectId mostDetectedId;
            public object mostDetectedInfo;
        }
#pragma warning restore CS8632

        #region Combat Knowledge

        /// <summary>
        /// Copies an owner AI's knowledge of its current combat target into this AI as a High
        /// hearing at the owner's last known position, with contact time now. Returns false without
        /// change if the owner is missing, is not an AI passing the Targeting and Combat component
        /// check, has no target, or holds no record of that target.
        /// </summary>
        public bool TryInheritCombatTargetDetection(GameObject owner) {
            if (!owner) {
                return false;
            }

            if (!owner.TryFindEntity(out EntityBehaviour ownerEntity) || !(ownerEntity is AIEntity ownerAI) || !ownerAI.HasComponent(AIComponentFlags.Targeting | AIComponentFlags.Combat) || !ownerAI.Combat.HasTarget) {
                return false;
            }

            GameObject target = ownerAI.Combat.Target;
            if (ownerAI.Sense.TryGetDetection(target, out AIDetectInfo detection)) {
                AIDetectParams inheritParams = AIDetectParams.Default;
                inheritParams.target = target;
                inheritParams.source = owner;
                inheritParams.hearLevel = AIDetectLevel.High;
                inheritParams.heardPosition = detection.lastPosition;
                inheritParams.contactTime = Time.time;

                // The report goes through the normal merge, then SetDetection replaces or adds the
                // record for the target.
                detection = ProcessDetection(detection, inheritParams);
                SetDetection(target, detection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes a target known as if it had struck directly: a first-hand, direct-contact High
        /// hearing at the target's current position, then asks targeting to pick a target. A
        /// missing target does nothing.
        /// </summary>
        public void CreateCombatTargetDetection(GameObject target) {
            if (!target) {
                return;
            }

            // GetOrCreateDetection already stores an empty record for the target, so the later
            // SetDetection replaces it in place.
            AIDetectInfo detection = GetOrCreateDetection(target);
            AIDetectParams combatParams = AIDetectParams.Default;
            combatParams.target = target;
            combatParams.source = self.gameObject;
            combatParams.hearLevel = AIDetectLevel.High;
            combatParams.heardPosition = target.transform.position;
            combatParams.contactTime = Time.time;
            combatParams.hitFlags = AISenseHitFlags.Direct;
            combatParams.senseFlags = AIDetectSenseFlags.Heard | AIDetectSenseFlags.FirstHand | AIDetectSenseFlags.DirectContact;

            detection = ProcessDetection(detection, combatParams);
            SetDetection(target, detection);

            // SeekTarget runs after storing, so targeting sees the new High record.
            if (self.HasComponent(AIComponentFlags.Targeting)) {
                self.Targeting.SeekTarget();
            }
        }

        /// <summary>
        /// Like CreateCombatTargetDetection but sets sight, hearing and smell all to the given
        /// level at the target's position. With level None, ProcessDetection finds no sense above
        /// None and the record's level is not raised.
        /// </summary>
        public void CreateFreeKnowledgeDetection(GameObject target, AIDetectLevel level) {
            if (!target) {
                return;
            }

            AIDetectInfo detection = GetOrCreateDetection(target);
            AIDetectParams knowledgeParams = AIDetectParams.Default;
            knowledgeParams.target = target;
            knowledgeParams.source = self.gameObject;
            knowledgeParams.sightLevel = level;
            knowledgeParams.smellLevel = level;
            knowledgeParams.hearLevel = level;
            knowledgeParams.sightPosition = target.transform.position;
            knowledgeParams.smellPosition = target.transform.position;
            knowledgeParams.heardPosition = target.transform.position;
            knowledgeParams.contactTime = Time.time;
            knowledgeParams.hitFlags = AISenseHitFlags.Direct;
            knowledgeParams.senseFlags = AIDetectSenseFlags.Seen | AIDetectSenseFlags.Heard | AIDetectSenseFlags.Smelled | AIDetectSenseFlags.FirstHand | AIDetectSenseFlags.DirectContact;

            detection = ProcessDetection(detection, knowledgeParams);
            SetDetection(target, detection);

            if (self.HasComponent(AIComponentFlags.Targeting)) {
                self.Targeting.SeekTarget();
            }
        }

        #endregion

        #region Perceptions

        /// <summary>
        /// Creates the detection store. Writers call it lazily; readers return empty results until
        /// it exists.
        /// </summary>
        private void CreateDetectionData() {
            currentDetection = new AIDetectInfo(gameObject);
            detectedObjList = new List<GameObject>();
            detectedDict = new Dictionary<GameObject, AIDetectInfo>();
            HasCachedDetectionInfo = true;
        }

        /// <summary>
        /// Null when no record exists, including before any record was ever created.
        /// </summary>
        public AIDetectInfo GetDetection(GameObject target) {
            return TryGetDetection(target, out AIDetectInfo senseInfo) ? senseInfo : null;
        }

        /// <summary>
        /// Returns the stored record, creating and storing one if needed; only for a null target is
        /// a fresh, unstored record returned.
        /// </summary>
        public AIDetectInfo GetOrCreateDetection(GameObject target) {
            return TryGetOrCreateDetection(target, out AIDetectInfo senseInfo) ? senseInfo : new AIDetectInfo(target);
        }

        public bool TryGetDetection(GameObject target, out AIDetectInfo detection) {
            if (HasCachedDetectionInfo) {
                return detectedDict.TryGetValue(target, out detection);
            }
            else {
                detection = null;
                return false;
            }
        }

        /// <summary>
        /// Fails only for a null target. Otherwise it ensures the store exists and adds a new empty
        /// record to both collections when the target has none, so a true result always means a
        /// stored record.
        /// </summary>
        public bool TryGetOrCreateDetection(GameObject target, out AIDetectInfo detection) {
            if (target == null) {
                detection = null;
                return false;
            }

            if (!HasCachedDetectionInfo) {
                CreateDetectionData();
            }

            if (!detectedDict.TryGetValue(target, out detection)) {
                detection = new AIDetectInfo(target);
                detectedDict.Add(target, detection);
                detectedObjList.Add(target);
            }

            return true;
        }

        /// <summary>
        /// Hands out the component's own list rather than a new one, so a caller that adds or
        /// removes entries changes the store and leaves the dictionary out of step.
        /// </summary>
        public int GetDetectedObjects(out List<GameObject> detectedObjList) {
            if (HasCachedDetectionInfo) {
                detectedObjList = this.detectedObjList;
                return detectedObjList.Count;
            }

            detectedObjList = null;
            return 0;
        }

        public int GetDetectedAICount(AIDetectSortFlags sortFlags) {
            return GetDetectedAICount(sortFlags, -1f);
        }

        /// <summary>
        /// Counts stored targets that the AI manager knows as AI and that pass both sort checks. A
        /// contactTimeMax of exactly -1 disables the recency limit.
        /// </summary>
        public int GetDetectedAICount(AIDetectSortFlags sortFlags, float contactTimeMax) {
            int count = 0;

            if (!HasCachedDetectionInfo) {
                return count;
            }

            int detectedCount = detectedObjList.Count;
            for (int i = 0; i < detectedCount; i++) {
                GameObject target = detectedObjList[i];

                if (AIManager.IsObjAI(target, out AIEntity ai) && detectedDict.TryGetValue(target, out AIDetectInfo detection) && IsValidSortTarget(detection, sortFlags, contactTimeMax) && IsValidSortTarget(ai, sortFlags)) {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Same filter as GetDetectedAICount, but appends matches to detectedAI without clearing it
        /// first; the return value counts only the entries added in this call.
        /// </summary>
        public int GetDetectedAI(AIDetectSortFlags sortFlags, float contactTimeMax, List<AIEntity> detectedAI) {
            int count = 0;

            if (!HasCachedDetectionInfo) {
                return count;
            }

            int detectedCount = detectedObjList.Count;
            for (int i = 0; i < detectedCount; i++) {
                GameObject target = detectedObjList[i];

                if (AIManager.IsObjAI(target, out AIEntity ai) && detectedDict.TryGetValue(target, out AIDetectInfo detection) && IsValidSortTarget(detection, sortFlags, contactTimeMax) && IsValidSortTarget(ai, sortFlags)) {
                    detectedAI.Add(ai);
                    count++;
                }
            }

            return count;
        }

        private AIDetectInfo CreateDetection(GameObject target) {
            if (!HasCachedDetectionInfo) {
                CreateDetectionData();
            }

            AIDetectInfo detection = new AIDetectInfo(target);
            detectedDict.Add(target, detection);
            detectedObjList.Add(target);

            return detection;
        }

        /// <summary>
        /// Stores a record. An existing entry is replaced even at level None, but a target without
        /// an entry is added only when the level is above None.
        /// </summary>
        private void SetDetection(GameObject target, AIDetectInfo detection) {
            if (!HasCachedDetectionInfo) {
                CreateDetectionData();
            }

            if (detectedDict.ContainsKey(target)) {
                detectedDict[target] = detection;
                return;
            }

            if (detection.level > AIDetectLevel.None) {
                detectedDict.Add(target, detection);
                detectedObjList.Add(target);
            }
        }

        private bool TryForget(GameObject target, AIDetectInfo detection) {
            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {
                    bool canForget = alertLevel <= AIAlertLevel.None && detection.TimeSinceContact > forgetTime && !detection.LOS;

                    if (self.HasComponent(AIComponentFlags.Think)) {
                        if (self.Think.IsSearching) {
                            return false;
                        }

                        if (self.Think.IsStalking) {
                            return false;
                        }

                        if (self.Think.IsLured) {
                            return false;
                        }
                    }

                    if (canForget) {
                        ClearDetection(target);
                    }

                    return canForget;
                }
            }

            return false;
        }

        private void TryForgetAll() {
            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {

                    for (int i = detectedObjList.Count - 1; i >= 0; i--) {
                        GameObject target = detectedObjList[i];

                        AIDetectInfo detection = detectedDict[target];
                        TryForget(target, detection);
                    }

                    if (sensedCombat && detectedObjList.Count <= 0) {
                        SetSensedCombat(false);
                        foundBody = false;
                        hasFoundScent = false;
                    }
                }
            }
        }

        /// <summary>
        /// Removes one target from both collections; a target not in the store is ignored.
        /// </summary>
        public void ClearDetection(GameObject target) {
            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {
                    if (target == null || detectedDict.ContainsKey(target)) {
                        detectedDict.Remove(target);
                        detectedObjList.Remove(target);
                    }
                }
            }
        }

        /// <summary>
        /// Drops records of targets the AI manager reports as hidden; the loop runs backwards
        /// because entries are removed during it.
        /// </summary>
        public void ClearDetectionOfHiddenAgents() {
            if (!HasCachedDetectionInfo) {
                return;
            }

            for (int i = detectedObjList.Count - 1; i >= 0; i--) {
                GameObject detected = detectedObjList[i];

                if (GameManager.AIManager.IsHidden(detected) && detectedDict.ContainsKey(detected)) {
                    detectedDict.Remove(detected);
                    detectedObjList.Remove(detected);
                }
            }
        }

        /// <summary>
        /// Empties the store through the single-target overload, walking backwards so removals
        /// don't shift unvisited entries, then clears the combat, body and scent flags even when
        /// nothing was stored.
        /// </summary>
        public void ClearDetection() {
            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {

                    for (int i = detectedObjList.Count - 1; i >= 0; i--) {
                        GameObject target = detectedObjList[i];

                        ClearDetection(target);
                    }
                }
            }

            sensedCombat = false;
            foundBody = false;
            hasFoundScent = false;
        }

        /// <summary>
        /// Appends targets that pass IsValidSortTarget to targets and returns how many were added.
        /// Destroyed objects compare equal to null under Unity's equality and are removed from the
        /// list as they are met.
        /// </summary>
        public int GetDetected(AIDetectSortFlags flags, float contactTimeMax, ref List<GameObject> targets) {
            int count = 0;

            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {

                    for (int i = detectedObjList.Count - 1; i >= 0; i--) {
                        GameObject target = detectedObjList[i];

                        if (target == null) {
                            detectedObjList.RemoveAt(i);
                            continue;
                        }

                        AIDetectInfo detection = detectedDict[target];

                        if (IsValidSortTarget(detection, flags, contactTimeMax)) {
                            targets.Add(target);
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Finds the single best record: the highest level, with ties going to the more recent
        /// contact. A contactTimeMax of zero or less disables the recency filter.
        /// </summary>
        public bool TryGetMostDetected(AIDetectSortFlags sortFlags, float contactTimeMax, out AIDetectInfo detection) {
            bool found = false;
            AIDetectInfo mostDetection = null;

            if (HasCachedDetectionInfo) {
                int detectedCount = detectedObjList.Count;
                if (detectedCount > 0) {

                    for (int i = 0; i < detectedCount; i++) {
                        GameObject target = detectedObjList[i];

                        if (target == null) {
                            continue;
                        }

                        if (!detectedDict.TryGetValue(target, out detection)) {
                            continue;
                        }

                        // Example with contactTimeMax 90: a record last contacted 95 seconds ago
                        // is skipped.
                        if (contactTimeMax > 0f && detection.TimeSinceContact > contactTimeMax) {
                            continue;
                        }

                        // Checked before the remaining filters, so a record weaker than the
                        // current best is rejected early. At equal level and equal
                        // TimeSinceContact the later record in the list replaces the earlier one.
                        if (found && ((detection.level < mostDetection.level) || (detection.level == mostDetection.level && detection.TimeSinceContact > mostDetection.TimeSinceContact))) {
                            continue;
                        }

                        if (sortFlags.HasSortFlags(AIDetectSortFlags.FirstHand) && !detection.WasFirstHand) {
                            continue;
                        }

                        if (sortFlags.HasSortFlags(AIDetectSortFlags.Reactors) && !target.TryGetComponent<AIReactionTarget>(out _)) {
                            continue;
                        }

                        // Only targets whose entity is not this AI can become the result; objects
                        // without an entity, such as scent sources, never do.
                        if (target.TryFindEntity(out EntityBehaviour entity) && entity != self) {
                            EntityGroupFlags entityGroupFlags = entity.EntityGroupFlags;

                            // The switch matches the group flags value exactly, so an entity in
                            // any other group, or in several groups at once, skips both group
                            // checks.
                            switch (entityGroupFlags) {
                                case EntityGroupFlags.Players:
                                    if (!sortFlags.HasSortFlags(AIDetectSortFlags.Players)) {
                                        continue;
                                    }

                                    break;
                                case EntityGroupFlags.AI:
                                    if (!sortFlags.HasSortFlags(AIDetectSortFlags.AI)) {
                                        continue;
                                    }

                                    break;
                            }

                            // Relations other than Allied and Enemy pass this filter whatever the
                            // sort flags are.
                            AIRelationType relation = self.GetRelationship(entity);

                            switch (relation) {
                                case AIRelationType.Allied:
                                    if (!sortFlags.HasSortFlags(AIDetectSortFlags.Allied)) {
                                        continue;
                                    }

                                    break;
                                case AIRelationType.Enemy:
                                    if (!sortFlags.HasSortFlags(AIDetectSortFlags.Enemy)) {
                                        continue;
                                    }

                                    break;
                            }

                            // Alive only excludes entities whose Health component reports dead;
                            // entities without one pass.
                            if (sortFlags.HasSortFlags(AIDetectSortFlags.Alive) && entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health)) {
                                if (health.IsDead) {
                                    continue;
                                }
                            }

                            mostDetection = detection;
                            found = true;
                        }
                    }
                }
            }

            detection = mostDetection;
            return found;
        }

        /// <summary>
        /// Picks the record that should drive alerting, honoring sort flags, a recency limit and
        /// excluded factions, with level-specific tie rules below. Returns null when nothing
        /// qualifies or the store is empty.
        /// </summary>
        public AIDetectInfo GetMostDetected(AIDetectSortFlags flags, float contactTimeMax, AIFaction[] factionsToExclude) {
            AIDetectInfo mostDetection = null;

            if (HasCachedDetectionInfo) {
                if (detectedObjList.Count > 0) {

                    int detectedCount = detectedObjList.Count;
                    for (int i = 0; i < detectedCount; i++) {
                        GameObject target = detectedObjList[i];

                        if (target == null) {
                            continue;
                        }

                        bool targetIsPlayer = target == player.gameObject;
                        // A record about this AI itself skips all of the filtering in this block.
                        if (target != self.gameObject) {
                            // canAlert requires the Targeting component and a hostile stance, so
                            // an AI without Targeting never passes the Alerting or Enemy filters.
                            bool canAlert = self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.IsHostileTowards(target);

                            // Other AI are excluded when they lack Health or are not alive, and
                            // when their faction appears in factionsToExclude; a null array
                            // disables the faction check.
                            if (!targetIsPlayer && target.TryGetComponent(out AIEntity otherAI)) {
                                if (!otherAI.HasComponent(AIComponentFlags.Health) || !otherAI.Health.IsAlive) {
                                    continue;
                                }

                                if (factionsToExclude != null) {
                                    bool invalidFaction = false;
                                    AIFaction otherFaction = otherAI.Faction;

                                    for (int f = 0; f < factionsToExclude.Length; f++) {
                                        if (factionsToExclude[f] == otherFaction) {
                                            invalidFaction = true;
                                            break;
                                        }
                                    }

                                    if (invalidFaction) {
                                        continue;
                                    }
                                }
                            }

                            // && binds tighter than ||, so the target is skipped when any
                            // requested condition fails: Alerting or Enemy without canAlert, or
                            // Reactors without an AIReactionTarget component.
                            if ((flags & AIDetectSortFlags.Alerting) != 0 && !canAlert || (flags & AIDetectSortFlags.Enemy) != 0 && !canAlert || (flags & AIDetectSortFlags.Reactors) != 0 && !target.TryGetComponent<AIReactionTarget>(out _)) {
                                continue;
                            }
                        }

                        AIDetectInfo detection = detectedDict[target];

                        // Here only exactly -1 means no recency limit.
                        if (contactTimeMax != -1f && detection.TimeSinceContact > contactTimeMax) {
                            continue;
                        }

                        if ((flags & AIDetectSortFlags.FirstHand) != 0 && !detection.WasFirstHand) {
                            continue;
                        }

                        // Compare the level to the most detection
                        if (mostDetection == null || detection.level > mostDetection.level) {
                            mostDetection = detection;
                            continue;
                        }

                        if (mostDetection.level == detection.level) {
                            // At equal High level the player's record displaces a non-player one;
                            // otherwise the first High record found stays.
                            if (mostDetection.level == AIDetectLevel.High) {
                                if (mostDetection.target != player.gameObject && detection.target == player.gameObject) {
                                    mostDetection = detection;
                                }
                            }
                            else if (mostDetection.level == AIDetectLevel.Moderate) {
                                // At equal Moderate level the more recently contacted record wins
                                // at once; ties at Low or None keep the earlier record.
                                if (detection.TimeSinceContact < mostDetection.TimeSinceContact) {
                                    mostDetection = detection;
                                    continue;
                                }

                                float distancemostSq = (detection.lastPosition - tr.position).sqrMagnitude;
                                float distanceSq = (mostDetection.lastPosition - tr.position).sqrMagnitude;

                                if (distancemostSq < distanceSq) {
                                    mostDetection = detection;
                                }
                            }
                        }
                    }
                }
            }

            return mostDetection;
        }

        public AIDetectInfo GetMostDetected(AIDetectSortFlags flags, float contactTimeMax) {
            return GetMostDetected(flags, contactTimeMax, null);
        }

        /// <summary>
        /// Record-level filter for the counting and listing methods: rejects this AI's own record,
        /// stale contact unless contactTimeMax is -1, records never first-hand when FirstHand is
        /// asked, and targets without an AIReactionTarget when Reactors is asked.
        /// </summary>
        private bool IsValidSortTarget(AIDetectInfo detection, AIDetectSortFlags sortFlags, float contactTimeMax) {
            GameObject target = detection.target;

            if (target == self.gameObject) {
                return false;
            }

            if (contactTimeMax != -1f && detection.TimeSinceContact > contactTimeMax) {
                return false;
            }

            if ((sortFlags & AIDetectSortFlags.FirstHand) != 0 && !detection.WasFirstHand) {
                return false;
            }

            if ((sortFlags & AIDetectSortFlags.Reactors) != 0 && !target.TryGetComponent<AIReactionTarget>(out _)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Entity-level filter. Alive and Dead only reject entities that have a Health component.
        /// Allied and Enemy each require that exact relation, so asking for both rejects every
        /// entity.
        /// </summary>
        private bool IsValidSortTarget(EntityBehaviour entity, AIDetectSortFlags sortFlags) {
            if ((sortFlags & AIDetectSortFlags.Alive) != 0 || (sortFlags & AIDetectSortFlags.Dead) != 0) {
                if (entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health)) {
                    if ((sortFlags & AIDetectSortFlags.Alive) != 0 && health.IsDead) {
                        return false;
                    }

                    if ((sortFlags & AIDetectSortFlags.Dead) != 0 && health.IsAlive) {
                        return false;
                    }
                }
            }

            if ((sortFlags & AIDetectSortFlags.Allied) != 0 || (sortFlags & AIDetectSortFlags.Enemy) != 0) {
                // For AI targets the Targeting component's relation is used when this AI has one;
                // players, other entities and AI without Targeting use the entity relation.
                AIRelationType relationship = self.HasComponent(AIComponentFlags.Targeting) && entity is AIEntity ai ? self.Targeting.GetRelationship(ai) : self.GetRelationship(entity);
                if ((sortFlags & AIDetectSortFlags.Allied) != 0 && relationship != AIRelationType.Allied) {
                    return false;
                }

                if ((sortFlags & AIDetectSortFlags.Enemy) != 0 && relationship != AIRelationType.Enemy) {
                    return false;
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Caches references and builds per-instance state: the player, the reaction delay, neutral
        /// modifiers of 1, the config's sense modifiers and the save registration. The eye
        /// transform is refined later in Start.
        /// </summary>
        protected override void OnEntityInitialize() {
            self = entityBehaviour as AIEntity;
            viewTr = tr;
            player = GameManager.Player;
            detectParams = default;
            currentScent = default;
            activeOverrideProficiency = overrideProficiency;
            ignoreLures = startIgnoreLures;
            reactionDelay = config.GetReactionDelay();
            senseModifierData = new AISenseModifiers(1f);
            senseModifierData.soundType = 0;
            // Three neutral entries in proficiencyOrder order, overwritten each OnUpdate by the
            // config's proficiency modifiers.
            proficiencyMods = new AISenseModifiers[] { new AISenseModifiers(1f), new AISenseModifiers(1f), new AISenseModifiers(1f) };
            sightCastHit = default;

            // Each config modifier goes through AddSenseModifier, which creates the list on first
            // use and recomputes senseModifierData after every add.
            int senseModCount = config.SenseModifierCount;
            if (senseModCount > 0) {
                for (int i = 0; i < senseModCount; i++) {
                    AddSenseModifier(config.GetSenseModifier(i));
                }
            }

            enrageReactTargets = new HashSet<AIReactionTarget>();

            // This registration pairs with RemoveSaveObject in OnPreDestroy.
            SaveLoadManager.AddSaveComponent(self, this);
        }

        public override PropertyName GetComponentId() {
            return componentId;
        }

        /// <summary>
        /// Moves the eye to the sight origin bone when the model has it, shows the starting alert
        /// state on the model, notes enrage targets and pulls in the AI manager's global modifiers.
        /// </summary>
        private void Start() {
            if (config) {
                if (self.Model.TryGetBone(config.SightOriginBone, out Transform view)) {
                    viewTr = view.transform;
                }
            }

            if (self.Model) {
                self.Model.SetAlertState(GetShowAlertLevel());
            }

            if (self.Combat && self.Combat.HasEnrageTargets()) {
                hasEnrageTargets = true;
            }

            // Global modifiers already in the list are skipped by AddSenseModifier, so a config
            // shared with the AI's own config counts once.
            AddGlobalModifiers();
        }

        /// <summary>
        /// Main sense tick. Order matters: timers and the reaction delay advance, the eye pose and
        /// sight modifiers are refreshed, then the player and other AI are sampled and queued
        /// sounds, reaction targets and scents processed, and finally UpdateAlertness reads the
        /// updated store.
        /// </summary>
        protected override void OnUpdate(float deltaTime) {
            if (senseCombatCooldownTimer > 0f) {
                senseCombatCooldownTimer -= deltaTime;
            }

            if (surpriseTimer > 0f) {
                surpriseTimer -= deltaTime;
            }

            if (informCooldownTimer > 0f) {
                informCooldownTimer -= deltaTime;
            }

            if (freeKnowledgeTimer > 0f) {
                freeKnowledgeTimer -= deltaTime;
            }

            if (warnCombatCooldownTimer > 0f) {
                warnCombatCooldownTimer -= deltaTime;
            }

            reactionDelay.Update(deltaTime);

            // Interval bookkeeping below uses the game manager's clock, while records are stamped
            // with Time.time.
            float time = GameManager.CurrentTime;

            // Update Transforms

            Transform ownerTr = self.Transform;
            // Cached once per tick so every sightline and cone test this tick uses the same pose.
            selfOriginForward = ownerTr.forward;
            selfOriginUp = ownerTr.up;
            selfViewPosition = viewTr.position;
            selfViewForward = viewTr.forward;
            selfViewRight = viewTr.right;

            // Update Sense Cache

            int proficiencyCount = proficiencyTypeCount;
            // Proficiency modifiers are recomputed only for senses that are on; each entry is
            // cleared before the config writes into it.
            for (int i = 0; i < proficiencyCount; i++) {
                var proficiency = GetSenseProficiency(proficiencyOrder[i]);

                if (proficiency != AISenseProficiency.None) {
                    proficiencyMods[i].Clear();
                    proficiencyMods[i] = config.GetProficiencyModifier(proficiencyOrder[i], proficiency, proficiencyMods[i]);
                }
            }

            // alertMod is rebuilt from scratch: cleared, set for the current alert level,
            // multiplied by each sense modifier config, then scaled by difficulty. Horizontal and
            // vertical range share the range scale; only the horizontal angle takes the angle
            // scale.
            alertMod.Clear();
            alertMod = config.ApplyAlertModifiers(alertLevel, alertMod);

            if (HasCachedSenseModifiers && senseModifiers.Count > 0) {
                foreach (AISenseModifierConfig modifierConfig in senseModifiers) {
                    alertMod *= modifierConfig;
                }
            }

            float angleModifier = GetSightAngleModifier();
            float rangeModifier = GetSightRangeModifier();

            alertMod.angleXZ *= angleModifier;
            alertMod.rangeXZ *= rangeModifier;
            alertMod.rangeY *= rangeModifier;

            // Senses

            AIDetectInfo detection = UpdateDetection(player, true);
            lastPlayerUpdateTime = time;

            // The player was sampled just above on this tick. Other AI are sampled together at
            // most every AIUpdateTime seconds, and only when some AI besides this one is active.
            if (time - lastAIUpdateTime >= AIUpdateTime) {
                ReadOnlyCollection<AIEntity> activeAI = AIManager.GetActiveAI();
                int activeAICount = activeAI.Count;
                if (activeAICount > 1) {
                    for (int i = 0; i < activeAICount; i++) {
                        if (activeAI[i] != self) {
                            detection = UpdateDetection(activeAI[i], true);
                        }
                    }
                }

                lastAIUpdateTime = time;
            }

            // The queue exists only after OnHear has accepted a first sound.
            if (HasSoundQueue) {
                ProcessSoundQueue();
            }

            if (time - lastSusObjUpdateTime >= susObjUpdateTime) {
                ProcessReactTargets();

                lastSusObjUpdateTime = time;
            }

            // An AI whose smell proficiency is None never runs the scent pass, so it gains no
            // scent records this way.
            if (GetSmellProficiency() != AISenseProficiency.None && time - lastScentUpdateTime >= scentUpdateTime) {
                TrySmellScents();

                lastScentUpdateTime = time;
            }

            // Alertness is recomputed last so it reflects every record touched this tick.
            UpdateAlertness();
        }

        protected override bool ShouldSleep() {
            return self.IsDummy;
        }

        /// <summary>
        /// Derives alertLevel from the strongest alerting record contacted within senseCombatTime
        /// seconds, raised to the manager's global level when lower unless a High level is being
        /// held, then updates the model's shown alert state. Does nothing while dontGoAlert is set.
        /// </summary>
        public void UpdateAlertness() {
            if (dontGoAlert) {
                return;
            }

            bool hasBestDetection = false;

            AIAlertLevel globalAlertLevel = AIManager.GlobalAlertLevel;
            AIAlertLevel localAlertLevel = alertLevel;
            AIDetectInfo bestTarget = GetMostDetected(AIDetectSortFlags.Alerting, senseCombatTime);

            hasBestDetection = bestTarget != null;

            float timeSinceContact = hasBestDetection ? bestTarget.TimeSinceContact : 0f;

            // Once the stored level is at least 3 as an integer, any qualifying record holds it at
            // High instead of letting it fall to the record's level; only losing every alerting
            // record lets it drop.
            if (hasBestDetection && (int)localAlertLevel >= 3) {
                alertLevel = AIAlertLevel.High;
                mostDetectedObj = bestTarget.target;
            }
            else {
                if (hasBestDetection) {
                    // The record's detect level is cast by integer value into the alert level.
                    alertLevel = (AIAlertLevel)bestTarget.level;
                    mostDetectedObj = bestTarget.target;
                }
                else {
                    // With no qualifying record every episode flag resets together: surprise,
                    // combat, attacked, found body, lost contact and heard sound.
                    alertLevel = AIAlertLevel.None;
                    mostDetectedObj = null;
                    wasSurprised = false;
                    SetSensedCombat(false);
                    wasAttacked = false;
                    foundBody = false;
                    hasLostContact = false;
                    hasHeardSound = false;
                }

                if (alertLevel < globalAlertLevel) {
                    alertLevel = globalAlertLevel;
                }
            }

            // Contact counts as current when the best record was contacted this tick or still has
            // line of sight.
            if (hasBestDetection && (timeSinceContact <= 0f || bestTarget.LOS)) {
                mostDetectedContact = true;
            }
            else {
                mostDetectedContact = false;
            }


            // OnAlertLevel fires only on a change, after mostDetectedContact is settled.
            if (alertLevel != localAlertLevel) {
                self.OnAlertLevel(alertLevel);
            }

            // The shown level comes from targeting and think state, not alertLevel: a held target
            // shows High, an alert-worthy activity Moderate, a sleeping AI that cannot see None,
            // and anything else Low.
            AIAlertLevel showAlertLevel = alertLevel;
            if (HasDetectedTarget()) {
                showAlertLevel = AIAlertLevel.High;
            }
            else if (HasAlertTarget()) {
                showAlertLevel = AIAlertLevel.Moderate;
            }
            else if (self.IsAsleep && !AllowedSenseType(AISensoryTypeFlags.Sight)) {
                showAlertLevel = AIAlertLevel.None;
            }
            else {
                showAlertLevel = AIAlertLevel.Low;
            }

            self.Model.SetAlertState(showAlertLevel);

            // Crossing from Low or below to above Low cancels conversations in the think task
            // tree.
            if ((int)localAlertLevel <= (int)AIAlertLevel.Low && (int)alertLevel > (int)AIAlertLevel.Low && self.HasComponent(AIComponentFlags.Think)) {
                self.Think.TaskTree.CancelConversations();
            }
        }

        /// <summary>
        /// Same display rule as UpdateAlertness without the asleep case; Start uses it before any
        /// sensing.
        /// </summary>
        public AIAlertLevel GetShowAlertLevel() {
            AIAlertLevel showAlertLevel = AIAlertLevel.None;
            if (HasDetectedTarget()) {
                showAlertLevel = AIAlertLevel.High;
            }
            else if (HasAlertTarget()) {
                showAlertLevel = AIAlertLevel.Moderate;
            }
            else {
                showAlertLevel = AIAlertLevel.Low;
            }

            return showAlertLevel;
        }

        /// <summary>
        /// Reasons to show Moderate. A scanning sentry never counts; searching, stalking, being
        /// lured, holding a sentry target, warning or chasing a hidden target do, as do the
        /// attacked, lost-contact and found-scent flags.
        /// </summary>
        private bool HasAlertTarget() {
            if (self.HasComponent(AIComponentFlags.Think)) {
                if (self.Think.IsSentryScanning) {
                    return false;
                }

                if (self.Think.InSearchState || self.Think.IsStalking || self.Think.IsLured || self.Think.HasSentryTarget || self.Think.IsWarning) {
                    return true;
                }

                if (self.Think.TryGetChaseTask(out AIChaseTask chase) && chase.TargetIsHidden) {
                    return true;
                }
            }

            if (wasAttacked || hasLostContact || hasFoundScent) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A sentry reports only its sentry detection; other AI count as detected while targeting
        /// holds a target.
        /// </summary>
        private bool HasDetectedTarget() {
            if (self.HasComponent(AIComponentFlags.Think)) {
                if (self.Think.IsASentry) {
                    return self.Think.HasSentryDetected;
                }
            }

            if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget) {
                return true;
            }

            return false;
        }

        private EntitySoundCue GetBroadcastCue(AIAlertLevel level) {
            switch (level) {
                case AIAlertLevel.None:
                    return AISoundCues.Vocal_Broadcast_AlertZero;
                case AIAlertLevel.Low:
                    return AISoundCues.Vocal_Broadcast_AlertOne;
                case AIAlertLevel.Moderate:
                    return AISoundCues.Vocal_Broadcast_AlertTwo;
                case AIAlertLevel.High:
                    return AISoundCues.Vocal_Broadcast_AlertThree;
                default:
                    return EntitySoundCue.None;
            }
        }

        /// <summary>
        /// Highest while alert, after sensed combat, after a found body or while hasHeardSound is
        /// set; Lowest otherwise.
        /// </summary>
        public AIPriority GetPriority() {
            if (alertLevel > AIAlertLevel.None) {
                return AIPriority.Highest;
            }
            else if (sensedCombat) {
                return AIPriority.Highest;
            }
            else if (foundBody) {
                return AIPriority.Highest;
            }
            else if (hasHeardSound) {
                return AIPriority.Highest;
            }

            return AIPriority.Lowest;
        }

        #region Hindrances

        /// <summary>
        /// A player detection surprises only when alerting is allowed, no surprise is running or
        /// has happened, no target is held, the alert level is below Low as an integer and this
        /// report reaches High. A target already in both line of sight and view for over half a
        /// second does not surprise.
        /// </summary>
        public bool ShouldSurprise(AIDetectInfo detection, AIDetectLevel bestLevel) {
            if (DontGoAlert) {
                return false;
            }

            if (surpriseTimer > 0f || wasSurprised) {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget) {
                return false;
            }

            if ((int)alertLevel >= (int)AIDetectLevel.Low || (int)bestLevel < (int)AIDetectLevel.High) {
                return false;
            }

            if (detection.LOSTime > 0.5f && detection.FOVTime > 0.5f) {
                return false;
            }

            return true;
        }

        public void SurpriseReact(AIDetectInfo detection, AIDetectLevel bestLevel) {
            SurpriseReact(detection, bestLevel, 0);
        }

        /// <summary>
        /// alertModifier shifts the detect level before the config picks the surprise time.
        /// wasSurprised then blocks further surprises until UpdateAlertness loses every record or a
        /// hit clears it.
        /// </summary>
        public void SurpriseReact(AIDetectInfo detection, AIDetectLevel bestLevel, int alertModifier) {
            AIDetectLevel level = bestLevel + alertModifier;

            surpriseTimer = config.GetSurpriseTime(level);
            wasSurprised = true;
        }

        /// <summary>
        /// A sleeping AI senses only what its sleep task allows and the block flags are not
        /// consulted; an awake AI senses anything not blocked.
        /// </summary>
        public bool AllowedSenseType(AISensoryTypeFlags senseType) {
            bool allow = false;

            if (self.IsAsleep) {
                allow = false;

                // The found sleep task is kept in sleepTask as a side effect.
                if (self.HasComponent(AIComponentFlags.Think) && self.Think.TryGetSleepTask(out sleepTask) && sleepTask.AllowSenseType(senseType)) {
                    allow = true;
                }
            }
            else {
                if (HasSensoryBlockFlags(senseType)) {
                    allow = false;
                }
                else {
                    allow = true;
                }
            }

            return allow;
        }

        /// <summary>
        /// Every bit of senseTypeFlags must be blocked, either all by the component's own flags or
        /// all by the union of the modifiers' flags. Sight blocked here and Sound blocked by a
        /// modifier do not count as both blocked.
        /// </summary>
        public bool HasSensoryBlockFlags(AISensoryTypeFlags senseTypeFlags) {
            if ((sensoryBlockFlags & senseTypeFlags) == senseTypeFlags) {
                return true;
            }

            AISensoryTypeFlags gearBlockFlags = GetSenseModifierBlockFlags();
            if (gearBlockFlags != AISensoryTypeFlags.None && (gearBlockFlags & senseTypeFlags) == senseTypeFlags) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Blocks are ORed into the existing set, and RemoveSensoryBlockFlags clears only the given
        /// bits, so blocks added for different senses stay independent.
        /// </summary>
        public void AddSensoryBlockFlags(AISensoryTypeFlags senseTypeFlags) {
            sensoryBlockFlags |= senseTypeFlags;
        }

        public void RemoveSensoryBlockFlags(AISensoryTypeFlags senseTypeFlags) {
            sensoryBlockFlags &= ~senseTypeFlags;
        }

        public void ClearSensoryBlockFlags() {
            sensoryBlockFlags = AISensoryTypeFlags.None;
        }

        #endregion

        #region AISenseModifierConfig

        /// <summary>
        /// Maps a sense to its effective proficiency; any other sense type gives None.
        /// </summary>
        public AISenseProficiency GetSenseProficiency(AISensoryTypes senseType) {
            switch (senseType) {
                default: return AISenseProficiency.None;
                case AISensoryTypes.Sight:
                    return GetSightProficiency();
                case AISensoryTypes.Sound:
                    return GetHearProficiency();
                case AISensoryTypes.Smell:
                    return GetSmellProficiency();
            }
        }

        /// <summary>
        /// Reads the cached modifier for a sense by its proficiencyOrder index; other types give a
        /// default value.
        /// </summary>
        public AISenseModifiers GetSenseProficiencyModifier(AISensoryTypes senseType) {
            switch (senseType) {
                default: return default;
                case AISensoryTypes.Sight:
                    return proficiencyMods[0];
                case AISensoryTypes.Sound:
                    return proficiencyMods[1];
                case AISensoryTypes.Smell:
                    return proficiencyMods[2];
            }
        }

        /// <summary>
        /// Adds a modifier once; a config already present is ignored, so senseModifierData never
        /// multiplies it in twice.
        /// </summary>
        public void AddSenseModifier(AISenseModifierConfig senseModifier) {
            if (!HasCachedSenseModifiers) {
                senseModifiers = new List<AISenseModifierConfig>();
                HasCachedSenseModifiers = true;
            }

            if (!senseModifiers.Contains(senseModifier)) {
                senseModifiers.Add(senseModifier);

                CalculateSenseModifierData();
            }
        }

        /// <summary>
        /// Union of the block flags of all current modifiers, or None when there are none.
        /// </summary>
        private AISensoryTypeFlags GetSenseModifierBlockFlags() {
            int count = SenseModifierCount;
            if (count > 0) {
                AISensoryTypeFlags typeFlags = AISensoryTypeFlags.None;
                for (int i = 0; i < count; i++) {
                    typeFlags |= senseModifiers[i].SensoryBlockFlags;
                }

                return typeFlags;
            }

            return AISensoryTypeFlags.None;
        }

        private void AddGlobalModifiers() {
            List<AISenseModifierConfig> globalModifiers = AIManager.GlobalModifiers;
            int count = globalModifiers.Count;

            for (int i = 0; i < count; i++) {
                AddSenseModifier(globalModifiers[i]);
            }
        }

        /// <summary>
        /// Removing the last modifier resets the product; CalculateSenseModifierData then rebuilds
        /// it from whatever remains.
        /// </summary>
        public void RemoveSenseModifier(AISenseModifierConfig senseModifier) {
            if (!HasCachedSenseModifiers) {
                return;
            }

            senseModifiers.Remove(senseModifier);
            if (senseModifiers.Count <= 0) {
                senseModifierData.Clear();
            }

            CalculateSenseModifierData();
        }

        public void ClearSenseModifiers() {
            if (!HasCachedSenseModifiers) {
                return;
            }

            senseModifiers.Clear();

            CalculateSenseModifierData();
        }

        /// <summary>
        /// Recomputes senseModifierData as the product of all modifiers, starting from the cleared
        /// value, stores it and returns it. Before the list exists it returns the current value
        /// unchanged.
        /// </summary>
        private AISenseModifiers CalculateSenseModifierData() {
            if (!HasCachedSenseModifiers) {
                return senseModifierData;
            }

            senseModifierData.Clear();

            int count = senseModifiers.Count;
            if (count > 0) {
                for (int i = 0; i < count; i++) {
                    senseModifierData *= senseModifiers[i];
                }
            }

            return senseModifierData;
        }

        #endregion

        // The ideal method of determining whether the target is within sense range
        public bool WithinSenseRange(Vector3 point) {
            // Distance uses the full 3D offset from the entity position, and the height difference
            // is checked on its own; both must be under 100.
            float distanceSq = Vector3.SqrMagnitude(point - self.Position);

            float distanceY = Mathf.Abs(point.y - self.Position.y);

            return distanceSq < senseRangeXZMax * senseRangeXZMax && distanceY < senseRangeYMax;
        }

        #region Detection

        private AIDetectInfo UpdateDetection(PlayerEntity player, bool inUpdate) {
            return UpdateDetection(player.gameObject, player, EntityTypes.Player, inUpdate);
        }

        private AIDetectInfo UpdateDetection(AIEntity ai, bool inUpdate) {
            return UpdateDetection(ai.gameObject, ai, EntityTypes.AI, inUpdate);
        }

        private AIDetectInfo UpdateDetection(GameObject target, bool inUpdate) {
            EntityBehaviour entity = null;
            EntityTypes entityType = EntityTypes.None;

            if (target.TryFindEntity(out entity)) {
                entityType = entity.EntityType;
            }

            return UpdateDetection(target, entity, entityType, inUpdate);
        }

        /// <summary>
        /// Samples one target through sight and smell. Ignored targets (alerting off, dead or
        /// neutral AI, a player in a non-hostile territory) and targets out of range have their
        /// record cleared and give null. Otherwise it fills the params, senses, merges, stores and
        /// may add betrayal value.
        /// </summary>
        private AIDetectInfo UpdateDetection(GameObject target, EntityBehaviour entity, EntityTypes entityType, bool inUpdate) {
            bool ignore = false;
            AITerritory territory = null;
            ActorEntity betrayer = null;
            bool checkBetrayal = false;
            AIRelationType relation = AIRelationType.None;

            if (DontGoAlert) {
                ignore = true;
            }

            if (entityType == EntityTypes.AI && entity is AIEntity targetAI) {
                relation = self.GetRelationship(targetAI);

                // Precedence makes this a dead AI or a neutral relation.
                if (targetAI.HasComponent(AIComponentFlags.Health) && targetAI.Health.IsDead || relation == AIRelationType.Neutral) {
                    ignore = true;
                }

                // An AI inside a territory that checks betrayal for this AI's faction is
                // remembered for UpdateSenseBetrayal after the merge.
                if (targetAI.HasAIModel && targetAI.Model.TryGetTerritory(out territory) && territory.ShouldCheckBetrayal(self.Faction, entityType)) {
                    checkBetrayal = true;
                    betrayer = targetAI;
                }
            }
            else if (entityType == EntityTypes.Player && entity is PlayerEntity targetPlayer && targetPlayer.HasModel && targetPlayer.Model.TryGetTerritory(out territory)) {
                // A player-non-hostile territory makes the player ignored; otherwise the territory
                // may mark the player for betrayal tracking with the current relation.
                if (territory.PlayerNonHostile) {
                    ignore = true;
                }
                else if (territory.ShouldCheckBetrayal(self.Faction, entityType)) {
                    checkBetrayal = true;
                    relation = self.GetRelationship(targetPlayer);
                    betrayer = targetPlayer;
                }
            }

            if (ignore) {
                ClearDetection(target);
                return null;
            }

            AimTarget aimTarget;
            Vector3 targetPoint;
            // Precedence is (an entity whose model provides the config's sight aim target) or (an
            // AimTarget component on the target); with neither, the transform position is used.
            if (entityType != EntityTypes.None && entity.HasModel && entity.Model.TryGetAimTarget(config.SightTarget, out aimTarget) || target.TryGetComponent(out aimTarget)) {
                targetPoint = aimTarget.TargetPoint;
            }
            else {
                targetPoint = target.transform.position;
            }

            float distanceSq = Vector3.SqrMagnitude(targetPoint - selfViewPosition);
            float height = targetPoint.y - selfViewPosition.y;
            float time = Time.time;

            // The height check uses the signed difference, so it only rejects targets more than
            // 100 units above the eye; the squared-distance check bounds every direction. A player
            // flagged noTarget is also cleared.
            if (entityType == EntityTypes.Player && player.noTarget || height > senseRangeYMax || distanceSq > senseRangeXZMax * senseRangeXZMax) {
                ClearDetection(target);
                return null;
            }

            if (!TryGetOrCreateDetection(target, out AIDetectInfo detection)) {
                return null;
            }

            // The source recorded by the last merge is kept, so a record last fed by an ally
            // report still names that source; a fresh record uses the target itself.
            GameObject source = detection.source ? detection.source : target;
            // Seconds since this record was last sampled, used to grow the line-of-sight and view
            // timers and betrayal value; the record is stamped before sensing.
            float timeSinceLastUpdate = time - detection.updateTime;
            detection.updateTime = time;

            AIDetectParams senseParams = AIDetectParams.Default;
            senseParams.inUpdate = inUpdate;
            senseParams.target = target;
            senseParams.source = source;
            senseParams.aimTarget = aimTarget;
            senseParams.entity = entity;
            senseParams.entityType = entityType;
            senseParams.distanceSq = distanceSq;
            senseParams.height = height;
            senseParams.viewPosition = selfViewPosition;
            senseParams.targetPosition = targetPoint;
            senseParams.sightPosition = targetPoint;
            senseParams.heardPosition = targetPoint;
            senseParams.smellPosition = targetPoint;
            senseParams.contactTime = time;
            senseParams.LOSTime = detection.LOSTime;
            senseParams.FOVTime = detection.FOVTime;

            // The previous pass's flags are set aside so GetSightLevel can tell whether line of
            // sight and view continue, then cleared for this pass.
            AIDetectSenseFlags lastUpdateFlags = detection.updateFlags;
            detection.ClearUpdateFlags();

            // Sight fills its level, cone, visibility terms and timers; smell only checks whether
            // the target itself carries a scent this AI can smell. Hearing is not sampled here, as
            // sounds arrive through the queue.
            senseParams = GetSightLevel(lastUpdateFlags, timeSinceLastUpdate, detection, senseParams);
            senseParams.smellLevel = GetSmellLevel(source);

            // Perceptual values go onto the record before the merge, so they are kept even when no
            // sense level results.
            detection.LOSTime = senseParams.LOSTime;
            detection.FOVTime = senseParams.FOVTime;
            detection.sightCone = senseParams.sightCone;
            detection.visibility = senseParams.visibility;
            detection.motion = senseParams.motion;
            detection.exposure = senseParams.exposure;
            detection.light = senseParams.light;

            detection = ProcessDetection(detection, senseParams);

            // Only periodic samples overwrite updateFlags, which the next pass reads as the
            // previous state.
            if (inUpdate) {
                detection.updateFlags = detection.senseFlags;
            }

            SetDetection(target, detection);

            if (entityType == EntityTypes.Player) {
                hasSensedPlayer = detection.level > AIDetectLevel.None;
                playerDetect = detection.level;
                playerInfo = detection;
            }

            // Betrayal runs on the stored record after the merge, so it sees this pass's levels
            // and flags.
            if (checkBetrayal) {
                UpdateSenseBetrayal(ref detection, betrayer, relation, timeSinceLastUpdate, territory);
            }

            return detection;
        }

        /// <summary>
        /// Merges one sense report into a record: derives sense flags, ranks the senses, may notice
        /// an ally's combat or inform allies, applies reaction delay and hint positions, may
        /// trigger surprise, then raises, refreshes or decays the level. Returns the record it was
        /// given.
        /// </summary>
        private AIDetectInfo ProcessDetection(AIDetectInfo detection, AIDetectParams detectParams) {
            GameObject target = detection.target;
            GameObject source = detectParams.source;
            EntityTypes entityType = detectParams.entityType;
            bool isPlayer = entityType == EntityTypes.Player;
            bool firstHand = detectParams.FirstHand;
            float time = Time.time;
            float contactTime = detectParams.contactTime;
            AIDetectLevel bestLevel = AIDetectLevel.None;
            AIDetectLevel sightLevel = detectParams.sightLevel;
            AIDetectLevel hearLevel = detectParams.hearLevel;
            AIDetectLevel smellLevel = detectParams.smellLevel;
            Vector3 bestPosition = detection.lastPosition;
            AISenseHitFlags hitFlags = detectParams.hitFlags;
            AIDetectSenseFlags senseFlags = detectParams.senseFlags;

            detection.source = source;
            detection.processLevel = AIDetectLevel.None;
            detection.sightLevel = sightLevel;
            detection.hearLevel = hearLevel;
            detection.smellLevel = smellLevel;
            // Flags from the previous report are cleared; the new set is stored only if non-empty.
            detection.ClearSenseFlags();

            if (sightLevel > AIDetectLevel.None || hearLevel > AIDetectLevel.None || smellLevel > AIDetectLevel.None) {
                if (sightLevel > AIDetectLevel.None) {
                    senseFlags |= AIDetectSenseFlags.Seen;

                    // Sight counts as direct contact only when the source is the target itself,
                    // not something standing for it such as a corpse.
                    if (target == source) {
                        senseFlags |= AIDetectSenseFlags.DirectContact;
                    }
                }

                if (hearLevel > AIDetectLevel.None) {
                    senseFlags |= AIDetectSenseFlags.Heard;
                }

                if (smellLevel > AIDetectLevel.None) {
                    senseFlags |= AIDetectSenseFlags.Smelled;
                }

                // Sight wins when it is at least hearing, else hearing when at least smell, else
                // smell. Example: sight Moderate, hearing High, smell None gives hearing High at
                // the heard position. Sight is compared with hearing only, so sight Low beats
                // smell High when hearing is None.
                if (sightLevel > AIDetectLevel.None && sightLevel >= hearLevel) {
                    bestLevel = sightLevel;
                    bestPosition = detectParams.sightPosition;
                }
                else if (hearLevel > AIDetectLevel.None && hearLevel >= smellLevel) {
                    bestLevel = hearLevel;
                    bestPosition = detectParams.heardPosition;
                }
                else if (smellLevel > AIDetectLevel.None) {
                    bestLevel = smellLevel;
                    bestPosition = detectParams.smellPosition;
                }
            }

            // Only reports about allied AI go further: noticing the ally's combat comes first;
            // otherwise a seen ally able to take informs is warned while this AI holds a target,
            // or told about the player.
            if (!isPlayer && entityType == EntityTypes.AI && AIManager.TryGetAI(target, out AIEntity otherAI)) {
                AIRelationType relation = self.GetRelationship(otherAI);

                if (relation == AIRelationType.Allied) {
                    if (CanSenseCombat(ref detection, otherAI, relation, bestLevel, bestPosition, senseFlags)) {
                        SetSensedCombat(true);
                        senseFlags |= AIDetectSenseFlags.SenseCombat;
                        senseCombatCooldownTimer = senseCombatCooldown;
                    }
                    else if (senseFlags.HasFlag(AIDetectSenseFlags.Seen) && otherAI.HasComponent(AIComponentFlags.Sense) && otherAI.Sense.informCooldownTimer <= 0f) {
                        if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget) {
                            WarnAlly(otherAI);
                        }
                        else {
                            AllyInformFoundPlayer(otherAI);
                        }
                    }
                }
            }

            if (senseFlags != 0) {
                detection.senseFlags = senseFlags;
                detection.AddSenseFlagsToMemory();
            }

            if (hitFlags != 0) {
                detection.hitFlags = hitFlags;
            }

            // Reaction delay applies only to first-hand player reports that carry some level, and
            // only while allowDelay is on.
            if (allowDelay && firstHand && isPlayer && bestLevel > AIDetectLevel.None) {
                bestLevel = DelayDetection(detection, bestLevel, bestPosition);
            }

            // Any level refreshes contact. First-hand reports stamp now, others keep the report's
            // own contact time, so relayed knowledge stays as old as it was. Real contact also
            // discards hint positions.
            if (bestLevel > AIDetectLevel.None) {
                contactTime = firstHand ? time : detectParams.contactTime;

                detection.contactTime = contactTime;
                detection.processLevel = bestLevel;
                detection.contactLevel = bestLevel;
                detection.lastRealPosition = bestPosition;
                detection.lastPosition = bestPosition;

                if (detection.HasHintPositions) {
                    detection.ClearHintPositions();
                }
            }
            else if (detectParams.inUpdate && ShouldCreateHintPosition(detection, detectParams, time)) {
                // With no level this pass, a periodic sample may add a hint: the target's true
                // position every 1.5 seconds, up to hintPositionCountMax. lastPosition then
                // follows the target while ShouldCreateHintPosition keeps agreeing.
                if (detection.hintPositionCountMax <= 0) {
                    detection.SetHintPositionCountMax(hintPositionCountMax);
                }

                Vector3 hintPosition = detection.target.transform.position;
                detection.TryAddHintPosition(hintPosition);
                detection.lastPosition = hintPosition;
                detection.hintPositionTime = time;
            }

            // Surprise is judged on the level left after any delay.
            if (isPlayer && config.CanBeSurprised && ShouldSurprise(detection, bestLevel)) {
                SurpriseReact(detection, bestLevel);
            }

            // A record already at High only has its time refreshed by a new report. A report at or
            // above the current level raises it, tracks the peak and refreshes the time. With no
            // report, the level drops one step each time its alert cooldown elapses.
            if (bestLevel > AIDetectLevel.None && detection.level >= AIDetectLevel.High) {
                detection.time = time;
            }
            else if (bestLevel > AIDetectLevel.None && bestLevel >= detection.level) {
                detection.level = bestLevel;

                if (detection.level > detection.peak) {
                    detection.peak = detection.level;
                }

                detection.time = time;
            }
            else if (detection.level > AIDetectLevel.None) {
                // Leftover time carries over: with a cooldown of 4 and 5 seconds elapsed the level
                // drops once and time is set 1 second back, so with a next cooldown of 4 the next
                // drop comes 3 seconds later.
                float alertCooldown = config.GetAlertCooldown((int)detection.level);
                float elapsed = time - detection.time;

                if (elapsed >= alertCooldown) {
                    detection.DecreaseDetection();
                    detection.time = time - (elapsed - alertCooldown);
                }
            }

            return detection;
        }

        /// <summary>
        /// Warns an ally without a target, at most once per warnCombatCooldown, by having it take
        /// an inform from this AI and queueing the warning line aimed at it. Needs a sound
        /// component that has the cue.
        /// </summary>
        public bool WarnAlly(AIEntity ally) {
            if (self.HasComponent(AIComponentFlags.Sound) && warnCombatCooldownTimer <= 0f && self.Sounds.HasSoundCue(AISoundCues.Vocal_Combat_WarnAlly) && ally.HasComponent(AIComponentFlags.Targeting) && !ally.Targeting.HasTarget) {
                warnCombatCooldownTimer = warnCombatCooldown;
                ally.Sense.InformFrom(self);
                self.Sounds.AddToSoundQueue(AISoundCues.Vocal_Combat_WarnAlly, EntitySoundChannels.Vocal, 0f, ally.gameObject);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tells an idle ally about the player when this AI has a sound component with the cue, its
        /// command cooldown is clear, it has seen the player and the ally has not sensed the
        /// player. The ally's playerInfo becomes this AI's player record.
        /// </summary>
        public bool AllyInformFoundPlayer(AIEntity ally) {
            if (self.HasComponent(AIComponentFlags.Sound) && commandCooldownTimer <= 0f && self.Sounds.HasSoundCue(AISoundCues.Vocal_Inform_FoundPlayer) && ally.HasComponent(AIComponentFlags.Targeting) && !ally.Targeting.HasTarget && self.Sense.playerInfo != null && self.Sense.playerInfo.WasSeen && !ally.Sense.HasSensedPlayer) {
                commandCooldownTimer = commandCooldown;
                ally.Sense.InformFrom(self);
                ally.Sense.playerInfo = self.Sense.playerInfo;
                self.Sounds.AddToSoundQueue(AISoundCues.Vocal_Inform_FoundPlayer, EntitySoundChannels.Vocal, 0f, ally.gameObject);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies an operation only to a target already in the store; unknown targets are ignored.
        /// </summary>
        public void ApplyDetectionOperation(AIDetectOperation operation) {
            GameObject target = operation.target;

            if (TryGetDetection(target, out AIDetectInfo detection)) {
                detection.ApplyOperation(operation);
            }
        }

        /// <summary>
        /// Removes sense flags from every stored record, and from their remembered flags too when
        /// includeMemory is set.
        /// </summary>
        public void ClearSenseFlags(AIDetectSenseFlags senseFlags, bool includeMemory) {
            if (HasCachedDetectionInfo) {
                int count = detectedObjList.Count;
                if (count > 0) {
                    for (int i = 0; i < count; i++) {
                        if (TryGetDetection(detectedObjList[i], out AIDetectInfo detection)) {
                            detection.RemoveSenseFlags(senseFlags);

                            if (includeMemory) {
                                detection.RemoveMemoryFlags(senseFlags);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the remembered flags, leaving the current sense flags on each record.
        /// </summary>
        public void ClearMemoryFlags(AIDetectSenseFlags senseFlags) {
            if (HasCachedDetectionInfo) {
                int count = detectedObjList.Count;
                if (count > 0) {
                    for (int i = 0; i < count; i++) {
                        if (TryGetDetection(detectedObjList[i], out AIDetectInfo detection)) {
                            detection.RemoveMemoryFlags(senseFlags);
                        }
                    }
                }
            }
        }

        private bool HasCondition(AISenseCondition[] conditions, AIDetectInfo detection) {
            foreach (AISenseCondition condition in conditions) {
                if (HasCondition(condition, detection)) {
                    return true;
                }
            }

            return false;
        }

        private bool HasCondition(AISenseCondition condition, AIDetectInfo detection) {
            AISensoryTypeFlags senseFlags = condition.SenseFlags;
            AIDetectLevel detectLevel = condition.DetectLevel;

            if (senseFlags.HasFlag(AISensoryTypeFlags.Sight) && detection.sightLevel >= detectLevel) {
                return true;
            }

            if (senseFlags.HasFlag(AISensoryTypeFlags.Sound) && detection.hearLevel >= detectLevel) {
                return true;
            }

            if (senseFlags.HasFlag(AISensoryTypeFlags.Smell) && detection.smellLevel >= detectLevel) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Read by the proficiency getters from their next call; None disables the override.
        /// </summary>
        public void SetProficiencyOverride(AISenseProficiency proficiency) {
            activeOverrideProficiency = proficiency;
        }

        /// <summary>
        /// Same ranking as ProcessDetection: sight if at least hearing, else hearing if at least
        /// smell, else smell, else None.
        /// </summary>
        public AISensoryTypes GetSensoryType(AIDetectInfo detection) {
            AISensoryTypes sensoryType = AISensoryTypes.None;
            AIDetectLevel sightLevel = detection.sightLevel;
            AIDetectLevel hearLevel = detection.hearLevel;
            AIDetectLevel smellLevel = detection.smellLevel;

            if (sightLevel > AIDetectLevel.None && sightLevel >= hearLevel) {
                sensoryType = AISensoryTypes.Sight;
            }
            else if (hearLevel > AIDetectLevel.None && hearLevel >= smellLevel) {
                sensoryType = AISensoryTypes.Sound;
            }
            else if (smellLevel > AIDetectLevel.None) {
                sensoryType = AISensoryTypes.Smell;
            }

            return sensoryType;
        }

        public EntitySoundCue GetAlertCue(AIDetectInfo detection) {
            return GetAlertCue(detection, 0);
        }

        public EntitySoundCue GetAlertCue(AIDetectInfo detection, int levelModifier) {
            // Uses the current alert level as the base level.
            return GetAlertCue(detection, (int)alertLevel, levelModifier);
        }

        /// <summary>
        /// The cue of the sense that detected the target, at level plus levelModifier held to
        /// None..High.
        /// </summary>
        public EntitySoundCue GetAlertCue(AIDetectInfo detection, int level, int levelModifier) {
            return GetAlertCue(GetSensoryType(detection), level + levelModifier);
        }

        /// <summary>
        /// Smell has its own cues only at Low and Moderate; other senses without cues of their own
        /// use the plain cues at None and High and the sight cues between.
        /// </summary>
        public EntitySoundCue GetAlertCue(AISensoryTypes sensoryType, int level) {
            AIDetectLevel detectLevel = (AIDetectLevel)Mathf.Clamp(level, (int)AIDetectLevel.None, (int)AIDetectLevel.High);

            switch (sensoryType) {
                case AISensoryTypes.Sight:
                    return GetSightAlertCue(detectLevel);
                case AISensoryTypes.Sound:
                    return GetHearAlertCue(detectLevel);
                case AISensoryTypes.Smell when detectLevel == AIDetectLevel.Low:
                    return AISoundCues.Vocal_AlertOne_Smell;
                case AISensoryTypes.Smell when detectLevel == AIDetectLevel.Moderate:
                    return AISoundCues.Vocal_AlertTwo_Smell;
            }

            switch (detectLevel) {
                case AIDetectLevel.None:
                    return AISoundCues.Vocal_AlertZero;
                case AIDetectLevel.High:
                    return AISoundCues.Vocal_AlertThree;
                default:
                    return GetSightAlertCue(detectLevel);
            }
        }

        /// <summary>
        /// Decides whether to add a hint. The interval stamp is written once 1.5 seconds have
        /// passed, before the other checks, so a refused attempt still waits a full interval. Hints
        /// need this AI's current target when it has targeting, a remembered sighting, sight not
        /// blocked for an AI that has sight, positive memory, and player visibility that would
        /// still read at least Low.
        /// </summary>
        public bool ShouldCreateHintPosition(AIDetectInfo detection, AIDetectParams detectParams, float time) {
            if (time - detection.hintPositionTime < hintPositionInterval) {
                return false;
            }

            detection.hintPositionTime = time;

            if (detection.hintPositionCountMax > 0 && detection.hintPositionCount >= detection.hintPositionCountMax) {
                return false;
            }

            if (self.HasComponent(AIComponentFlags.Targeting)) {
                if (!self.Targeting.HasTarget || self.Targeting.GetTarget() != detection.target) {
                    return false;
                }
            }

            if (!detection.HasMemoryFlags(AIDetectSenseFlags.Seen)) {
                return false;
            }

            if (GetSightProficiency() > AISenseProficiency.None && HasSensoryBlockFlags(AISensoryTypeFlags.Sight)) {
                return false;
            }

            if (senseModifierData.memory <= 0f) {
                return false;
            }

            if (detectParams.entityType == EntityTypes.Player && detectParams.entity.HasModel) {
                VisibilityInfo visibility = detectParams.entity.Model.GetVisibility();

                if (config.GetSightLevel(visibility.value) < AIDetectLevel.Low) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Leaves Low or lower levels, levels not above the record's current one, and reports after
        /// sensed combat or a found body untouched; otherwise the reaction delay returns a level
        /// based on squared distance to the reported position.
        /// </summary>
        private AIDetectLevel DelayDetection(AIDetectInfo detection, AIDetectLevel level, Vector3 position) {
            if (level <= AIDetectLevel.Low || level <= detection.level || sensedCombat || foundBody) {
                return level;
            }

            float distanceSq = Vector3.SqrMagnitude(self.Position - position);
            level = reactionDelay.GetDelayLevel(level, distanceSq);

            return level;
        }

        public void SetIgnoreLures(bool ignore) {
            ignoreLures = ignore;
        }

        #endregion

        #region Sight

        /// <summary>
        /// Same aim-target lookup as UpdateDetection: the model's sight aim target, else an
        /// AimTarget component.
        /// </summary>
        public bool TryGetSightAimTarget(EntityBehaviour target, out AimTarget aimTarget) {
            bool found = false;

            if (target.HasModel && target.Model.TryGetAimTarget(config.SightTarget, out aimTarget) || target.TryGetComponent(out aimTarget)) {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Sets sightLevel and the sight bookkeeping in the params. LOS and view timers reset to
        /// zero and grow only while the previous periodic pass had the same flag: LOSTime 0.3 with
        /// 0.1 seconds since the last sample gives 0.4.
        /// </summary>
        private AIDetectParams GetSightLevel(AIDetectSenseFlags lastUpdateFlags, float timeSinceLastUpdate, AIDetectInfo detection, AIDetectParams detectParams) {
            detectParams.sightLevel = AIDetectLevel.None;

            // Without allowed sight or a proficiency above None, the timers come back as they were
            // passed in.
            if (!AllowedSenseType(AISensoryTypeFlags.Sight) || GetSightProficiency() <= AISenseProficiency.None) {
                return detectParams;
            }

            EntityTypes entityType = detectParams.entityType;
            bool hasSightline = false;
            float lastLOSTime = detectParams.LOSTime;
            float lastFOVTime = detectParams.FOVTime;

            detectParams.LOSTime = 0f;
            detectParams.FOVTime = 0f;

            // The first ray goes toward the target's aim point or position, with allies not
            // blocking.
            hasSightline = CastSightline(detectParams, true);

            if (!hasSightline) {
                // A player hidden from that ray can still be seen through the camera position,
                // which marks leaning if the player leans, or through a carried object not
                // attached to the viewmodel when the first sight-blocking collider toward it
                // belongs to that object.
                if (entityType == EntityTypes.Player) {
                    PlayerEntity targetPlayer = detectParams.entity as PlayerEntity;
                    Vector3 cameraPosition = targetPlayer.mainCameraTr.position;

                    hasSightline = CastSightline(cameraPosition, true);
                    detectParams.isLeaning = hasSightline && targetPlayer.Mobility.IsLeaning;

                    if (!hasSightline && !targetPlayer.noTarget && targetPlayer.Interact.TryGetCarryPhysics(out PhysicsBehaviour carried) && carried.CarryConfig.AttachType != PlayerAttachmentTypes.Viewmodel && !CastSightline(carried.Position, out GameObject blocker) && blocker && blocker.TryFindEntity(out EntityBehaviour blockerEntity)) {
                        hasSightline = blockerEntity.gameObject == carried.gameObject;
                    }
                }

                // Non-players without a clear ray, and players with no path above, get no sight.
                if (entityType != EntityTypes.Player || !hasSightline) {
                    return detectParams;
                }
            }

            // Line of sight is flagged before the cone test, so a target behind the AI still
            // builds LOSTime without being seen.
            detectParams.senseFlags |= AIDetectSenseFlags.LOS;

            if ((lastUpdateFlags & AIDetectSenseFlags.LOS) != 0) {
                detectParams.LOSTime = lastLOSTime + timeSinceLastUpdate;
            }

            AISenseModifiers proficiencyMod = GetSenseProficiencyModifier(AISensoryTypes.Sight);

            // The config chooses the cone the target falls in from the cached pose, proficiency
            // and alert modifiers, with the origin vectors passed by reference; outside every cone
            // the report has LOS but no sight level.
            if (!config.FindSightCone(ref detectParams, alertLevel, ref selfOriginUp, ref selfOriginForward, selfViewPosition, selfViewForward, selfViewRight, proficiencyMod, alertMod, SenseModifierCount, senseModifiers, debugSightDirection, out AISightConeConfig sightCone)) {
                return detectParams;
            }

            // Inside a cone the sighting is first-hand and in view.
            detectParams.senseFlags |= AIDetectSenseFlags.FirstHand;
            detectParams.senseFlags |= AIDetectSenseFlags.FOV;

            if ((lastUpdateFlags & AIDetectSenseFlags.FOV) != 0) {
                detectParams.FOVTime = lastFOVTime + timeSinceLastUpdate;
            }

            detectParams.sightCone = sightCone;
            detectParams = CalculateVisibility(detectParams, sightCone, alertMod, detection);
            // The final sight level is the config's reading of the clamped visibility.
            detectParams.sightLevel = config.GetSightLevel(detectParams.visibility);

            return detectParams;
        }

        /// <summary>
        /// The override applies only when both it and the base sight proficiency are above None;
        /// the hearing and smell getters use the same rule.
        /// </summary>
        private AISenseProficiency GetSightProficiency() {
            if (activeOverrideProficiency > AISenseProficiency.None && sightProficiency > AISenseProficiency.None) {
                return activeOverrideProficiency;
            }

            return sightProficiency;
        }

        public void SetSightProficiency(AISenseProficiency proficiency) {
            sightProficiency = proficiency;
        }

        private float GetSightAngleModifier() {
            return DifficultyPreset.AISightAngleMod;
        }

        private float GetSightRangeModifier() {
            return DifficultyPreset.AISightRangeMod;
        }

        public EntitySoundCue GetSightAlertCue(AIDetectLevel level) {
            switch (level) {
                case AIDetectLevel.None:
                    return AISoundCues.Vocal_AlertZero_Sight;
                case AIDetectLevel.Low:
                    return AISoundCues.Vocal_AlertOne_Sight;
                case AIDetectLevel.Moderate:
                    return AISoundCues.Vocal_AlertTwo_Sight;
                case AIDetectLevel.High:
                    return AISoundCues.Vocal_AlertThree;
                default:
                    return EntitySoundCue.None;
            }
        }

        /// <summary>
        /// Chooses the most specific ray test: an aim target, then an entity, then a plain object,
        /// then the bare point.
        /// </summary>
        public bool CastSightline(AIDetectParams detectParams, bool ignoreAllies) {
            if (detectParams.aimTarget) {
                return CastSightline(detectParams.aimTarget, ignoreAllies);
            }

            if (detectParams.entity) {
                return CastSightline(detectParams.targetPosition, detectParams.entity, ignoreAllies);
            }

            if (detectParams.target) {
                return CastSightline(detectParams.targetPosition, detectParams.target, ignoreAllies);
            }

            return CastSightline(detectParams.targetPosition, ignoreAllies);
        }

        /// <summary>
        /// Casts from the target point toward the eye over the exact distance on the sight-block
        /// layers, ignoring triggers. Any hit blocks except this AI's own colliders on the AI layer
        /// and, with ignoreAllies, allied entities. Hits come from a shared buffer, so only as many
        /// as it holds are examined.
        /// </summary>
        public bool CastSightline(Vector3 targetPoint, bool ignoreAllies) {
            Vector3 direction = selfViewPosition - targetPoint;
            float distance = direction.magnitude;
            direction /= distance;

            int hitCount = UnityEngine.Physics.RaycastNonAlloc(targetPoint, direction, ReusableArrayHolder.RaycastHits, distance, config.SightBlockLayer, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) {
                GameObject hitObj = ReusableArrayHolder.RaycastHits[i].collider.gameObject;

                bool ignoreHit = hitObj.TryFindEntity(out EntityBehaviour hitEntity)
                    && (LayerHelper.Contains(LayerHelper.AI, hitObj) && hitEntity == self
                    || ignoreAllies && self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.GetRelationship(hitEntity.gameObject) == AIRelationType.Allied);

                if (!ignoreHit) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// As above, but a hit on the target object itself also does not block.
        /// </summary>
        public bool CastSightline(Vector3 targetPoint, GameObject target, bool ignoreAllies) {
            Vector3 direction = selfViewPosition - targetPoint;
            float distance = direction.magnitude;
            direction /= distance;

            int hitCount = UnityEngine.Physics.RaycastNonAlloc(targetPoint, direction, ReusableArrayHolder.RaycastHits, distance, config.SightBlockLayer, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) {
                GameObject hitObj = ReusableArrayHolder.RaycastHits[i].collider.gameObject;

                bool ignoreHit = hitObj.TryFindEntity(out EntityBehaviour hitEntity)
                    && (LayerHelper.Contains(LayerHelper.AI, hitObj) && hitEntity == self
                    || ignoreAllies && self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.GetRelationship(hitEntity.gameObject) == AIRelationType.Allied);

                if (!ignoreHit && hitObj != target) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Entity variant: this AI and allies are passed over only when the hit is on the AI layer,
        /// and any collider belonging to the target entity never blocks.
        /// </summary>
        public bool CastSightline(Vector3 targetPoint, EntityBehaviour entity, bool ignoreAllies) {
            Vector3 direction = selfViewPosition - targetPoint;
            float distance = direction.magnitude;
            direction /= distance;

            int hitCount = UnityEngine.Physics.RaycastNonAlloc(targetPoint, direction, ReusableArrayHolder.RaycastHits, distance, config.SightBlockLayer, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) {
                GameObject hitObj = ReusableArrayHolder.RaycastHits[i].collider.gameObject;

                bool ignoreHit = hitObj.TryFindEntity(out EntityBehaviour hitEntity)
                    && (LayerHelper.Contains(LayerHelper.AI, hitObj) && (hitEntity == self || ignoreAllies && self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.GetRelationship(hitEntity.gameObject) == AIRelationType.Allied)
                    || hitEntity == entity);

                if (!ignoreHit) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Aim-target variant: a collider on the owning entity's object, allied entities and the
        /// aim target's listed ignore colliders do not block. The first check compares the hit
        /// collider's own object with the owner object.
        /// </summary>
        public bool CastSightline(AimTarget aimTarget, bool ignoreAllies) {
            Vector3 direction = selfViewPosition - aimTarget.TargetPoint;
            float distance = direction.magnitude;
            direction /= distance;

            GameObject targetObj = null;
            if (aimTarget.TryGetEntityOwner(out EntityBehaviour owner)) {
                targetObj = owner.gameObject;
            }
            else {
                targetObj = aimTarget.gameObject;
            }

            int hitCount = UnityEngine.Physics.RaycastNonAlloc(aimTarget.TargetPoint, direction, ReusableArrayHolder.RaycastHits, distance, config.SightBlockLayer, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) {
                RaycastHit hit = ReusableArrayHolder.RaycastHits[i];

                if (hit.collider.gameObject == targetObj) {
                    continue;
                }

                if (ignoreAllies && self.HasComponent(AIComponentFlags.Targeting) && hit.collider.gameObject.TryFindEntity(out EntityBehaviour hitEntity) && self.Targeting.GetRelationship(hitEntity.gameObject) == AIRelationType.Allied) {
                    continue;
                }

                bool ignored = false;
                foreach (Collider ignoreCollider in aimTarget.IgnoreColliders) {
                    if (hit.collider == ignoreCollider) {
                        ignored = true;
                        break;
                    }
                }

                if (!ignored) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Eye-outward test: the ray runs the full 100-unit LOSDistanceMax rather than stopping at
        /// the point, so the first sight-blocking collider in that direction within 100 units is
        /// returned. The hit is kept in sightCastHit.
        /// </summary>
        public bool CastSightline(Vector3 targetPoint, out GameObject blockingObject) {
            Vector3 direction = (targetPoint - selfViewPosition).normalized;

            if (UnityEngine.Physics.Raycast(selfViewPosition, direction, out sightCastHit, LOSDistanceMax, config.SightBlockLayer)) {
                blockingObject = sightCastHit.collider.gameObject;
                return false;
            }

            blockingObject = null;
            return true;
        }

        /// <summary>
        /// Same eye-outward test on caller-chosen layers.
        /// </summary>
        public bool CastSightline(Vector3 targetPoint, out GameObject blockingObject, LayerMask blockLayers) {
            Vector3 direction = (targetPoint - selfViewPosition).normalized;

            if (UnityEngine.Physics.Raycast(selfViewPosition, direction, out sightCastHit, LOSDistanceMax, blockLayers)) {
                blockingObject = sightCastHit.collider.gameObject;
                return false;
            }

            blockingObject = null;
            return true;
        }

        /// <summary>
        /// Returns the T component on the first collider hit, or null when nothing is hit or the
        /// collider lacks one.
        /// </summary>
        public T GetSightlineBlocker<T>(Vector3 targetPoint, LayerMask blockLayers) where T : MonoBehaviour {
            T blocker = default;
            Vector3 direction = (targetPoint - selfViewPosition).normalized;

            if (UnityEngine.Physics.Raycast(selfViewPosition, direction, out sightCastHit, LOSDistanceMax, blockLayers)) {
                blocker = sightCastHit.collider.GetComponent<T>();
            }

            return blocker;
        }

        /// <summary>
        /// Visibility is (light + exposure + motion) × heightMod × cone acuity × modifier acuity,
        /// clamped to 0..1. Example: light 0.3, exposure 0.2, motion 0.1 and heightMod 0.75 with
        /// both acuities at 1 give 0.6 × 0.75 = 0.45.
        /// </summary>
        private AIDetectParams CalculateVisibility(AIDetectParams detectParams, AISightConeConfig sightCone, AISenseModifiers senseMod, AIDetectInfo detection) {
            GameObject target = detectParams.target;
            EntityTypes entityType = detectParams.entityType;
            bool darkVision = (sightCone.coneType & AISightConeTypes.DarkVision) != 0;
            float height = detectParams.height;
            float heightMod = 1f;
            // Leaning scales light and exposure but not motion.
            float leanMod = detectParams.isLeaning ? leanExposureMod : 1f;
            float visibility = 0f;
            float light = 0f;
            float exposure = 0f;
            float motion = 0f;

            if (target.TryFindEntity(out EntityBehaviour entity) && entity.Model) {
                VisibilityInfo visibilityInfo = entity.Model.GetVisibility();
                // Dark-vision cones treat the target as fully lit before the reader and modifier
                // factors apply; targets without an entity model contribute zero on all three
                // terms.
                light = darkVision ? 1f : visibilityInfo.lighting;
                exposure = visibilityInfo.exposure;
                motion = visibilityInfo.motion;
            }

            light *= config.SightReader.LightModifier * leanMod * senseMod.lighting;
            exposure *= config.SightReader.ExposureModifier * leanMod * senseMod.exposure;
            motion *= config.SightReader.MotionModifier * senseMod.motion;

            // Above the eye by more than rangeStart the factor eases toward the penalty, below by
            // more than rangeStart toward the advantage, reaching them at rangeEnd. Example:
            // rangeStart 2, rangeEnd 6 and height 4 give t 0.5, and a penalty of 0.5 gives 0.75.
            if (config.SightReader.AllowHeightFactor) {
                if (sightCone.heightPenalty != 1f || sightCone.heightAdvantage != 1f) {
                    float rangeStart = config.SightReader.HeightFactorRangeStart;
                    float rangeEnd = config.SightReader.HeightFactorRangeEnd;

                    if (height > rangeStart) {
                        if (height >= rangeEnd) {
                            heightMod = sightCone.heightPenalty;
                        }
                        else {
                            float t = Mathf.Lerp(0f, 1f, (height - rangeStart) / (rangeEnd - rangeStart));
                            heightMod = Mathf.Lerp(1f, sightCone.heightPenalty, t);
                        }
                    }
                    else if (height < -rangeStart) {
                        if (height < -rangeEnd) {
                            heightMod = sightCone.heightAdvantage;
                        }
                        else {
                            float t = Mathf.Lerp(0f, 1f, (-height - rangeStart) / (rangeEnd - rangeStart));
                            heightMod = Mathf.Lerp(1f, sightCone.heightAdvantage, t);
                        }
                    }
                }
            }

            visibility = light + exposure + motion;
            visibility *= heightMod;
            visibility *= sightCone.acuity * senseMod.acuity;
            visibility = Mathf.Clamp(visibility, 0f, 1f);

            detectParams.light = light;
            detectParams.exposure = exposure;
            detectParams.motion = motion;
            detectParams.visibility = visibility;

            if (entityType == EntityTypes.Player) {
                playerVisibility.lighting = MathHelper.Round(light, 2);
                playerVisibility.exposure = MathHelper.Round(exposure, 2);
                playerVisibility.motion = MathHelper.Round(motion, 2);
                playerVisibility.value = MathHelper.Round(visibility, 2);
            }

            return detectParams;
        }

        #endregion

        #region Hearing

        private void CreateSoundQueue() {
            soundQueue = new Queue<AIQueuedSound>();
            heardSoundSourceHash = new HashSet<SoundSource>();
            heardSoundSourceList = new List<SoundSource>();
            HasSoundQueue = true;
        }

        /// <summary>
        /// Processes sounds in arrival order once the game clock is hearDelay past a sound's stamp,
        /// stopping at the first one still waiting. Then forgets looping sources that stopped
        /// playing so they can be queued again.
        /// </summary>
        private void ProcessSoundQueue() {
            if (soundQueue.Count > 0) {
                float time = GameManager.CurrentTime;

                while (soundQueue.Count > 0) {
                    AIQueuedSound queuedSound = soundQueue.Peek();

                    if (time - queuedSound.time < hearDelay) {
                        break;
                    }

                    ProcessSound(queuedSound, time);
                    soundQueue.Dequeue();
                }
            }

            int heardCount = heardSoundSourceList.Count;
            if (heardCount > 0) {
                for (int i = heardCount - 1; i >= 0; i--) {
                    SoundSource soundSource = heardSoundSourceList[i];

                    if (!soundSource.IsPlaying) {
                        heardSoundSourceList.RemoveAt(i);
                        heardSoundSourceHash.Remove(soundSource);
                        heardCount--;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a queued sound into a hearing. Allied sounds point at the ally's target and are
        /// second-hand; enemy sounds point at their owner, or at the holder of a weapon that owns them.
        /// </summary>
        private void ProcessSound(AIQueuedSound queuedSound, float time) {
            if (DontGoAlert) {
                return;
            }

            GameObject instigator = queuedSound.instigator;
            GameObject owner = queuedSound.owner;
            // The owner is used as source when present and different from the instigator.
            GameObject source = owner && owner != instigator ? owner : instigator;
            AISoundFlags soundFlags = queuedSound.soundFlags;
            bool firstHand = true;
            bool directContact = false;
            bool isCombat = (soundFlags & AISoundFlags.Combat) != 0;
            bool canBetray = true;
            Vector3 position = queuedSound.position;

            // A weapon stands for its wielder. For an AI owner, relation decides: an allied AI
            // points the report at its own target and makes it second-hand; enemy and other
            // non-neutral relations point at the source; a neutral one leaves the instigator as it
            // was.
            if (owner && owner.TryFindEntity(out EntityBehaviour ownerEntity)) {
                if (ownerEntity is WeaponEntity weapon && weapon.Owner) {
                    source = weapon.Owner.gameObject;
                    ownerEntity = weapon.Owner;
                }

                if (ownerEntity is AIEntity ownerAI) {
                    AIRelationType relation = self.Targeting.GetRelationship(ownerAI);

                    if (relation != AIRelationType.Neutral) {
                        if (relation == AIRelationType.Allied) {
                            if (ownerAI.HasComponent(AIComponentFlags.Targeting) && ownerAI.Targeting.HasTarget) {
                                instigator = ownerAI.Targeting.GetTarget();

                                // During combat, a player that the ally treats as a betrayer
                                // becomes an inherited betrayer here too.
                                if (instigator && (soundFlags & AISoundFlags.Combat) != 0) {
                                    if (instigator.TryFindEntity(out ActorEntity actor) && actor is PlayerEntity && ownerAI.Targeting.IsBetrayer(actor)) {
                                        self.Targeting.AddBetrayer(actor, false, AIBetrayalTypeFlags.Inherited);
                                    }

                                    // The ally's last position for its target is used only when
                                    // this AI sees the ally and the ally sees its target.
                                    if (self.Targeting.IsHostileTowards(instigator) && TryGetDetection(ownerAI.gameObject, out AIDetectInfo allyDetection) && allyDetection.LOS && ownerAI.Sense.TryGetDetection(instigator, out AIDetectInfo allyTargetDetection) && allyTargetDetection.LOS) {
                                        position = allyTargetDetection.lastPosition;
                                    }
                                }
                            }

                            if ((soundFlags & AISoundFlags.Inform) != 0) {
                                InformFrom(ownerAI);
                            }

                            firstHand = false;
                        }
                        else if (relation == AIRelationType.Enemy) {
                            instigator = source;
                        }
                        else if (relation != AIRelationType.None) {
                            instigator = source;
                        }
                    }

                    // Any sound whose owner resolves to an AI, whatever the relation, cannot make
                    // the player a betrayer.
                    canBetray = false;
                }
            }

            // A betrayal-flagged sound from a player makes a temporary betrayer only while this AI
            // is at no alert and not yet hostile to that player.
            if (canBetray && (soundFlags & AISoundFlags.Betrayal) != 0 && alertLevel == AIAlertLevel.None && instigator && instigator.TryFindEntity(out PlayerEntity instigatorPlayer) && !self.Targeting.IsHostileTowards(instigator)) {
                self.Targeting.AddTemporaryBetrayer(instigatorPlayer, AIBetrayalTypeFlags.Sound);
            }

            if (isCombat) {
                SetSensedCombat(true);
            }

            // Direct contact means the sound came from the one the report points at.
            if (source == instigator) {
                directContact = true;
            }

            if (!TryGetOrCreateDetection(instigator, out AIDetectInfo detection)) {
                return;
            }

            AIDetectParams soundParams = AIDetectParams.Default;
            soundParams.target = instigator;
            soundParams.source = source;
            soundParams.heardPosition = position;
            // The level indexes soundTypeLevels; a queued level of 2 becomes a Moderate hearing at
            // the sound's position.
            soundParams.hearLevel = soundTypeLevels[queuedSound.soundLevel];

            if (firstHand) {
                soundParams.senseFlags |= AIDetectSenseFlags.FirstHand;
            }

            if (directContact) {
                soundParams.senseFlags |= AIDetectSenseFlags.DirectContact;
            }

            if (isCombat) {
                soundParams.senseFlags |= AIDetectSenseFlags.SenseCombat;
            }

            soundParams.contactTime = time;

            detection = ProcessDetection(detection, soundParams);
            SetDetection(instigator, detection);
        }

        private void UpdateHeardSources() {
            int heardCount = heardSoundSourceList.Count;
            if (heardCount > 0) {
                for (int i = heardCount - 1; i >= 0; i--) {
                    SoundSource soundSource = heardSoundSourceList[i];

                    if (!soundSource.IsPlaying) {
                        heardSoundSourceList.RemoveAt(i);
                        heardSoundSourceHash.Remove(soundSource);
                        heardCount--;
                    }
                }
            }
        }

        private AISenseProficiency GetHearProficiency() {
            if (activeOverrideProficiency > AISenseProficiency.None && hearingProficiency > AISenseProficiency.None) {
                return activeOverrideProficiency;
            }

            return hearingProficiency;
        }

        public void SetHearProficiency(AISenseProficiency proficiency) {
            hearingProficiency = proficiency;
        }

        /// <summary>
        /// Hearing range scale: difficulty, times proficiency range per axis (x horizontal, y
        /// vertical), times the proficiency and modifier sound ranges. Example: difficulty 1.2,
        /// rangeXZ 1, rangeY 0.5 and sound ranges 1 give (1.2, 0.6).
        /// </summary>
        private Vector2 GetHearRangeModifier() {
            Vector2 rangeModifier = Vector2.one;
            rangeModifier *= DifficultyPreset.AIHearRangeMod;

            AISenseModifiers proficiencyMod = GetSenseProficiencyModifier(AISensoryTypes.Sound);
            rangeModifier.x *= proficiencyMod.rangeXZ;
            rangeModifier.y *= proficiencyMod.rangeY;
            rangeModifier *= proficiencyMod.soundRange;
            rangeModifier *= senseModifierData.soundRange;

            return rangeModifier;
        }

        /// <summary>
        /// Starts at levelMax and uses the config's distance curve only when levelMin is above zero
        /// and differs from it; then adds levelMod and the modifiers' soundType and clamps to
        /// levelMin..levelMax. Example: min 1, max 3, curve 2 and soundType -1 give 1.
        /// </summary>
        private int GetSoundLevel(int levelMin, int levelMax, int levelMod, float distance, float height, Vector2 rangeMod) {
            int soundLevel = levelMax;

            if (levelMin > 0 && levelMin != levelMax) {
                soundLevel = config.CalculateSoundLevel(levelMin, levelMax, distance, height, rangeMod);
            }

            soundLevel += levelMod;
            soundLevel += senseModifierData.soundType;
            soundLevel = Mathf.Clamp(soundLevel, levelMin, levelMax);

            return soundLevel;
        }

        /// <summary>
        /// Modifiers can lower the maximum but never raise it: max 3 with soundType +1 stays 3,
        /// with -1 becomes 2.
        /// </summary>
        private int GetSoundLevelMax(int levelMax, int levelMod) {
            return Mathf.Min(levelMax + levelMod + senseModifierData.soundType, levelMax);
        }

        public EntitySoundCue GetHearAlertCue(AIDetectLevel level) {
            switch (level) {
                case AIDetectLevel.None:
                    return AISoundCues.Vocal_AlertZero_Hear;
                case AIDetectLevel.Low:
                    return AISoundCues.Vocal_AlertOne_Hear;
                case AIDetectLevel.Moderate:
                    return AISoundCues.Vocal_AlertTwo_Hear;
                case AIDetectLevel.High:
                    return AISoundCues.Vocal_AlertThree;
                default:
                    return EntitySoundCue.None;
            }
        }

        /// <summary>
        /// Pre-check for a sound: the AI must be active and able to hear, the sound must carry an
        /// AI level or flags of a type the config hears, and unless it propagates globally it must
        /// be within the horizontal and vertical range for its capped level. A sleep task's hear
        /// range limit caps both axes.
        /// </summary>
        public bool CanHear(SoundInfo soundInfo) {
            if (!self.IsActive) {
                return false;
            }

            if (GetHearProficiency() <= AISenseProficiency.None || soundInfo.AILevelMax == 0 && soundInfo.AIFlags == 0) {
                return false;
            }

            if (!config.CanHearType(soundInfo.AILevelMax)) {
                return false;
            }

            if (soundInfo.source.Propagation.@global) {
                return true;
            }

            float distance = soundInfo.distance;
            float height = soundInfo.height;
            int levelMax = GetSoundLevelMax(soundInfo.AILevelMax, 0);
            Vector2 hearRange = config.GetHearingRange(levelMax) * GetHearRangeModifier();

            if (self.AIMode == AIModes.Asleep && self.Think.TryGetSleepTask(out sleepTask) && sleepTask.HearRangeMax != -1f) {
                if (hearRange.x >= sleepTask.HearRangeMax) {
                    hearRange.x = sleepTask.HearRangeMax;
                }

                if (hearRange.y >= sleepTask.HearRangeMax) {
                    hearRange.y = sleepTask.HearRangeMax;
                }
            }

            return distance <= hearRange.x && height <= hearRange.y;
        }

        /// <summary>
        /// Validates and queues a sound for ProcessSound. The level is fixed now from distance and
        /// height. Sounds from this AI or its weapon, a noTarget player, neutral non-player AI and
        /// flagless allied sounds are dropped, and a looping source is queued once until it stops.
        /// </summary>
        public void OnHear(SoundInfo soundInfo) {
            if (!AllowedSenseType(AISensoryTypeFlags.Sound) || GetHearProficiency() <= AISenseProficiency.None) {
                return;
            }

            SoundSource soundSource = soundInfo.source;
            GameObject owner = soundInfo.owner;
            GameObject instigator = soundInfo.instigator;
            AIEntity ownerAI = null;
            bool isAI = false;
            EntityBehaviour ownerEntity = null;

            if (owner && owner.TryFindEntity(out ownerEntity)) {
                isAI = ownerEntity.EntityType == EntityTypes.AI;

                if (isAI) {
                    ownerAI = (AIEntity)ownerEntity;
                }
            }

            bool isPlayer = instigator == player.gameObject;
            Vector2 rangeModifier = GetHearRangeModifier();
            int soundLevel = GetSoundLevel(soundInfo.AILevelMin, soundInfo.AILevelMax, 0, soundInfo.distance, soundInfo.height, rangeModifier);
            AISoundFlags soundFlags = soundInfo.AIFlags;
            AIRelationType relation = isAI ? self.Targeting.GetRelationship(ownerAI) : AIRelationType.Neutral;

            if (owner == self.gameObject) {
                return;
            }

            if (soundLevel == 0 && soundFlags == 0) {
                return;
            }

            if (!instigator || instigator == self.gameObject) {
                return;
            }

            if (ownerEntity != null && ownerEntity is WeaponEntity weapon && weapon.Owner == self) {
                return;
            }

            if (isPlayer && player.noTarget) {
                return;
            }

            if (isAI) {
                if (relation == AIRelationType.Neutral && !isPlayer) {
                    return;
                }

                if (relation == AIRelationType.Allied && soundFlags == 0) {
                    return;
                }
            }

            if (!HasSoundQueue) {
                CreateSoundQueue();
            }

            bool isLooping = soundSource.IsLooping;
            if (isLooping && heardSoundSourceHash.Contains(soundSource)) {
                return;
            }

            if (!HasSoundQueue) {
                CreateSoundQueue();
            }

            AIQueuedSound queuedSound = ReusableArrayHolder.AIQueuedSound[0];
            queuedSound.owner = owner;
            queuedSound.instigator = instigator;
            queuedSound.soundLevel = soundLevel;
            queuedSound.soundFlags = soundFlags;
            queuedSound.volume = soundInfo.volume;
            queuedSound.distance = soundInfo.distance;
            queuedSound.position = soundInfo.OriginPosition;
            // Stamped with Time.time; ProcessSoundQueue holds it until hearDelay has passed.
            queuedSound.time = Time.time;
            soundQueue.Enqueue(queuedSound);

            if (isLooping) {
                heardSoundSourceHash.Add(soundSource);
                heardSoundSourceList.Add(soundSource);
            }

            // Logging only; neither branch changes sensing.
            if (hearing.logEvents) {
                Console.Log(string.Format("'{0}' heard '{1}' of type '{2}' from '{3}' at distance '{4}' and volume '{5}'.", self.name, soundInfo.asset.name, soundInfo.AILevelMax, instigator.name, soundInfo.distance, soundInfo.volume));
            }

            if (debugMode) {
                Debug.Log(string.Format("'{0}' heard '{1}' of type '{2}' from '{3}' at distance '{4}' and volume '{5}'.", self.name, soundInfo.asset.name, (AISoundType)soundLevel, instigator.name, soundInfo.distance, soundInfo.volume));
            }
        }

        private void OnHearCombat(AIEntity otherAI, GameObject instigator) {
            if (!self.Health.IsAlive) {
                return;
            }

            if (instigator != null && TryGetOrCreateDetection(instigator, out AIDetectInfo detection)) {
                SetSensedCombat(true);

                AIDetectParams combatParams = AIDetectParams.Default;
                combatParams.target = instigator;
                combatParams.hearLevel = AIDetectLevel.High;
                combatParams.heardPosition = detection.lastPosition;
                combatParams.senseFlags |= AIDetectSenseFlags.SenseCombat;
                combatParams.contactTime = Time.time;

                detection = ProcessDetection(detection, combatParams);
                SetDetection(instigator, detection);
            }
        }

        #endregion

        #region Smell

        /// <summary>
        /// Smells every scent source the AI can reach, only while awake, with smell allowed and,
        /// when holding a target, only if the config allows smelling in combat. Each accepted scent
        /// updates a record keyed on the scent object, marks this AI as an investigator and may set
        /// hasFoundScent.
        /// </summary>
        private void TrySmellScents() {
            if (!AllowedSenseType(AISensoryTypeFlags.Smell)) {
                return;
            }

            if (self.AIMode != AIModes.Awake) {
                return;
            }

            if (GetSmellProficiency() <= AISenseProficiency.None) {
                return;
            }

            if (!config.CanSmellInCombat && self.Targeting.HasTarget) {
                return;
            }

            int smelledCount = 0;

            if (AIManager.ScentSources.Count > 0) {
                float time = Time.time;

                foreach (AIScentSource scentSource in AIManager.ScentSources) {
                    if (CanSmell(scentSource)) {
                        GameObject scentObj = scentSource.gameObject;
                        AIDetectInfo detection = GetOrCreateDetection(scentObj);

                        // The shared detectParams field is cleared and refilled per scent; since
                        // target and source are both the scent object, every smell is first-hand.
                        detectParams.Clear();
                        detectParams.source = scentSource.gameObject;
                        detectParams.target = scentObj;
                        detectParams.smellPosition = scentSource.Position;
                        detectParams.smellLevel = scentSource.SenseLevel;
                        detectParams.contactTime = time;

                        if (scentSource.gameObject == scentObj) {
                            detectParams.senseFlags |= AIDetectSenseFlags.FirstHand;
                        }

                        detection = ProcessDetection(detection, detectParams);
                        SetDetection(scentObj, detection);

                        if (!scentSource.HasInvestigated(self)) {
                            scentSource.AddInvestigator(self);
                        }

                        if (player && scentSource.Instigator == player.gameObject) {
                            hasFoundScent = true;
                        }

                        currentScent.instigator = scentObj;
                        currentScent.level = scentSource.SenseLevel;
                        currentScent.position = scentSource.Position;
                        currentScent.time = time;

                        smelledCount++;
                    }
                }
            }

            // hasFoundScent drops once a pass smells nothing; a pass that smells only non-player
            // scents leaves it as it was.
            if (hasFoundScent && smelledCount <= 0) {
                hasFoundScent = false;
            }
        }

        /// <summary>
        /// A scent is smelled when the proficiency, as an integer, is at least the scent's level
        /// and the distance from the eye is within both the scent's own range and the AI's range
        /// for that level times the proficiency's horizontal range. Example: 8 × 1.5 = 12, so
        /// squared distances up to 144 pass.
        /// </summary>
        public bool CanSmell(AIScentSource source) {
            if (!source.HasScent) {
                return false;
            }

            if ((int)GetSmellProficiency() >= (int)source.SenseLevel) {
                float distanceSq = Vector3.SqrMagnitude(source.Position - selfViewPosition);
                AISenseModifiers proficiencyMod = GetSenseProficiencyModifier(AISensoryTypes.Smell);
                float smellRange = config.GetSmellRange(source.SenseLevel, self.IsAsleep) * proficiencyMod.rangeXZ;
                float smellRangeSq = smellRange * smellRange;

                if (distanceSq <= source.SenseRangeSq && smellRangeSq >= distanceSq) {
                    return true;
                }
            }

            return false;
        }

        private AISenseProficiency GetSmellProficiency() {
            if (activeOverrideProficiency > AISenseProficiency.None && smellProficiency > AISenseProficiency.None) {
                return activeOverrideProficiency;
            }

            return smellProficiency;
        }

        /// <summary>
        /// During periodic sampling only a target that carries its own smellable scent yields a
        /// smell level.
        /// </summary>
        private AIDetectLevel GetSmellLevel(GameObject target) {
            AIDetectLevel smellLevel = AIDetectLevel.None;

            if (GetSmellProficiency() > AISenseProficiency.None && target.TryGetComponent(out AIScentSource scentSource) && CanSmell(scentSource)) {
                smellLevel = scentSource.SenseLevel;
            }

            return smellLevel;
        }

        #endregion

        #region Reactions

        /// <summary>
        /// A target prompts a reaction only when active, willing to react to this AI, holding a
        /// reaction for it, not yet investigated by it, and within its detect range when one is
        /// set; -1 means unlimited.
        /// </summary>
        private bool ShouldReact(AIReactionTarget target, out AIReactCondition reaction) {
            if (DontGoAlert) {
                reaction = null;
                return false;
            }

            if (target.gameObject.activeSelf && target.ShouldReact(self) && target.TryGetReaction(self, out reaction) && !target.HasInvestigated(self)) {
                if (target.DetectRangeMax != -1f && Vector3.SqrMagnitude(target.Position - self.Position) > target.DetectRangeMaxSq) {
                    reaction = null;
                    return false;
                }

                return true;
            }

            reaction = null;
            return false;
        }

        /// <summary>
        /// Walks every reaction target in the manager. A target that prompts a reaction is sampled
        /// by sight and must have been seen. With a target held, a corpse dead under
        /// allyDeathReactTimeMax seconds prompts ReactAllyDeath; otherwise the reaction becomes a
        /// first-hand hearing about its instigator or the current search target, may add player
        /// betrayal and may mark a found body. Returns whether any target was seen.
        /// </summary>
        private bool ProcessReactTargets() {
            bool found = false;
            HashSet<AIReactionTarget> reactionTargets = AIManager.GetReactionTargets();
            bool hasTarget = self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget;
            GameObject detectTarget = null;
            AIReactionTarget reactTarget = null;

            if (reactionTargets.Count > 0) {
                foreach (AIReactionTarget target in reactionTargets) {
                    if (ShouldReact(target, out AIReactCondition reaction)) {
                        AIDetectInfo detection = UpdateDetection(target.gameObject, true);

                        if (detection == null || !detection.WasSeen) {
                            continue;
                        }

                        reactTarget = target;
                        found = true;

                        if (hasTarget) {
                            if (reactTarget.TryGetComponent(out AICorpse corpse) && corpse.TimeSinceDeath < allyDeathReactTimeMax) {
                                ReactAllyDeath(corpse.Instigator);
                            }
                        }
                        else if (TryGetOrCreateDetection(reactTarget.gameObject, out _)) {
                            // The report points at whoever caused the reaction target when it
                            // names one, else at the object itself.
                            detectTarget = reactTarget.Instigator ? reactTarget.Instigator : reactTarget.gameObject;

                            AIAlertLevel reactLevel = AIAlertLevel.Low;
                            if (reactTarget.TryGetReaction(self, out reaction)) {
                                reactLevel = reaction.AlertLevel;
                            }

                            if (self.HasComponent(AIComponentFlags.Think) && self.Think.TryGetSearchTask(out AISearchTask searchTask) && searchTask.InSearchState) {
                                detectTarget = searchTask.SearchTarget;
                            }

                            AIDetectParams reactParams = AIDetectParams.Default;
                            reactParams.target = detectTarget;
                            reactParams.source = reactTarget.gameObject;
                            reactParams.senseFlags |= AIDetectSenseFlags.FirstHand;
                            // The reaction's alert level is cast by integer into a hearing level.
                            reactParams.hearLevel = (AIDetectLevel)reactLevel;
                            reactParams.heardPosition = reactTarget.Position;
                            reactParams.contactTime = Time.time;

                            AIDetectInfo targetDetection = GetOrCreateDetection(detectTarget);
                            targetDetection = ProcessDetection(targetDetection, reactParams);
                            SetDetection(detectTarget, targetDetection);

                            // Betrayal is recorded against the player when the reaction target
                            // causes betrayal for the instigator's entity type and this AI regards
                            // the instigator as neutral or allied.
                            if (detectTarget.TryFindEntity(out EntityBehaviour targetEntity) && reactTarget.ShouldCauseBetrayal(targetEntity.EntityType) && (self.GetRelationship(targetEntity) & (AIRelationType.Neutral | AIRelationType.Allied)) != 0) {
                                if (reactTarget.IsTemporaryBetrayal) {
                                    self.Targeting.AddTemporaryBetrayer(player, AIBetrayalTypeFlags.ReactTarget);
                                }
                                else {
                                    self.Targeting.AddBetrayer(player, AIBetrayalTypeFlags.ReactTarget);
                                }
                            }

                            if (reactTarget.TryGetComponent(out AICorpse _)) {
                                OnFoundBody(detectTarget);
                            }
                        }

                        // Each seen reaction target is marked investigated, so ShouldReact passes
                        // it over for this AI afterwards.
                        reactTarget.AddInvestigator(self);
                    }

                    // Enrage tracking covers every reaction target each pass, not only those seen.
                    if (hasEnrageTargets) {
                        UpdateEnrageReactTargets(target);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Returns a new array, so callers can't change the tracked set through it.
        /// </summary>
        public bool TryGetEnrageReactTargets(out AIReactionTarget[] enrageTargets) {
            if (enrageReactTargets != null && enrageReactTargets.Count > 0) {
                enrageTargets = new AIReactionTarget[enrageReactTargets.Count];
                enrageReactTargets.CopyTo(enrageTargets);
                return true;
            }

            enrageTargets = null;
            return false;
        }

        public int GetEnrageReactTargetCount() {
            if (enrageReactTargets != null) {
                return enrageReactTargets.Count;
            }

            return 0;
        }

        /// <summary>
        /// Keeps the set equal to the targets currently passing CheckEnrageReact.
        /// </summary>
        private void UpdateEnrageReactTargets(AIReactionTarget target) {
            if (CheckEnrageReact(target)) {
                if (!enrageReactTargets.Contains(target)) {
                    enrageReactTargets.Add(target);
                }
            }
            else if (enrageReactTargets.Contains(target)) {
                enrageReactTargets.Remove(target);
            }
        }

        /// <summary>
        /// Enrage reactions count regardless of investigation or sight, limited only by the detect
        /// range when set.
        /// </summary>
        private bool CheckEnrageReact(AIReactionTarget target) {
            if (target.TryGetReaction(self, out AIReactCondition reaction) && reaction.Reaction == AIReactionFlags.Enrage) {
                if (target.DetectRangeMax != -1f && Vector3.SqrMagnitude(target.Position - self.Position) > target.DetectRangeMaxSq) {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// For an allied betrayer in a betrayal-checking territory, adds BetrayalSpeed × seconds
        /// since the last sample whenever the config judges this pass as betrayal. Example: speed
        /// 0.5 over 0.1 seconds adds 0.05.
        /// </summary>
        private void UpdateSenseBetrayal(ref AIDetectInfo detection, ActorEntity betrayer, AIRelationType relation, float timeSinceLastUpdate, AITerritory territory) {
            if (relation == AIRelationType.Allied && config.IsTerritoryBetrayal(detection.updateFlags, detection.level, detection.sightLevel) && self.HasComponent(AIComponentFlags.Targeting)) {
                float betrayalValue = territory.BetrayalSpeed * timeSinceLastUpdate;
                self.Targeting.AddBetrayalValue(betrayer, betrayalValue, AIBetrayalTypeFlags.Area);
            }
        }

        #endregion

        #region Combat

        /// <summary>
        /// Lets a seen ally's fight spread. Needs the cooldown clear, some level and line of sight
        /// in this report. If the living ally targets something this AI is hostile to and sees it,
        /// this AI takes a first-hand High hearing at the ally's last position when it holds no
        /// target or the ally's knowledge is stronger or fresher.
        /// </summary>
        private bool CanSenseCombat(ref AIDetectInfo detection, AIEntity ai, AIRelationType relation, AIDetectLevel bestLevel, Vector3 bestPosition, AIDetectSenseFlags senseFlags) {
            if (senseCombatCooldownTimer > 0f || bestLevel <= AIDetectLevel.None || !senseFlags.HasFlag(AIDetectSenseFlags.LOS)) {
                return false;
            }

            if (ai != self && relation == AIRelationType.Allied) {
                if (!ai.HasComponent(AIComponentFlags.Health) || ai.Health.IsAlive) {
                    if (ai.HasComponent(AIComponentFlags.Targeting) && ai.Targeting.HasTarget) {
                        GameObject allyTarget = ai.Targeting.GetTarget();

                        if (allyTarget && allyTarget.TryFindEntity(out ActorEntity actor) && actor is PlayerEntity && ai.Targeting.IsBetrayer(actor)) {
                            self.Targeting.AddBetrayer(actor, AIBetrayalTypeFlags.Inherited);
                        }

                        // Both stores gain a record for the ally's target if missing, the ally's
                        // store included.
                        if (allyTarget && self.Targeting.IsHostileTowards(allyTarget) && ai.Sense.TryGetOrCreateDetection(allyTarget, out AIDetectInfo allyDetection) && TryGetOrCreateDetection(allyTarget, out AIDetectInfo targetDetection)) {
                            if (!allyDetection.LOS) {
                                return false;
                            }

                            if (!self.Targeting.HasTarget || allyDetection.sightLevel > targetDetection.sightLevel || allyDetection.hearLevel > targetDetection.hearLevel || allyDetection.TimeSinceContact < targetDetection.TimeSinceContact) {
                                AIDetectParams combatParams = AIDetectParams.Default;
                                combatParams.target = allyTarget;
                                combatParams.source = allyDetection.source;
                                combatParams.hearLevel = AIDetectLevel.High;
                                combatParams.heardPosition = allyDetection.lastPosition;
                                combatParams.senseFlags |= AIDetectSenseFlags.FirstHand;
                                combatParams.contactTime = Time.time;

                                targetDetection = ProcessDetection(targetDetection, combatParams);
                                SetDetection(allyTarget, targetDetection);
                                SetSensedCombat(true);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public void SetSensedCombat(bool sensedCombat) {
            this.sensedCombat = sensedCombat;
        }

        /// <summary>
        /// Feeds caller-built params through ProcessDetection and stores the result; a null target
        /// is ignored.
        /// </summary>
        public void AddDetectionKnowledge(GameObject target, AIDetectParams detectParams) {
            if (TryGetOrCreateDetection(target, out AIDetectInfo detection)) {
                detection = ProcessDetection(detection, detectParams);
                SetDetection(target, detection);
            }
        }

        private float GetFreeKnowledgeTime() {
            if (sensoryBlockFlags != AISensoryTypeFlags.None) {
                return 0f;
            }

            if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget) {
                return freeKnowledgeTime;
            }

            return 0f;
        }

        private float GetFreeKnowledgeTime(Vector3 lastPosition, Vector3 lastRealPosition) {
            if (sensoryBlockFlags != AISensoryTypeFlags.None) {
                return 0f;
            }

            if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget && Vector3.SqrMagnitude(lastPosition - lastRealPosition) < freeKnowledgeRangeSq) {
                return freeKnowledgeTime;
            }

            return 0f;
        }

        /// <summary>
        /// Replaces the free knowledge timer rather than adding to it.
        /// </summary>
        public void AddFreeKnowledgeTime(float time) {
            freeKnowledgeTimer = time;
        }

        /// <summary>
        /// Takes the informant's strongest enemy record contacted in the last 12 seconds, if
        /// fresher than this AI's own, as a hearing at the informant's last position that keeps its
        /// contact time. A found-body or sensed-combat informant raises it to High and passes those
        /// flags on. The cooldown starts only when something was applied.
        /// </summary>
        public void InformFrom(AIEntity informant) {
            if (informCooldownTimer > 0f) {
                return;
            }

            if (informant == self) {
                return;
            }

            AIDetectInfo informDetection = informant.Sense.GetMostDetected(AIDetectSortFlags.Enemy, informContactTimeMax);

            if (informDetection != null && TryGetOrCreateDetection(informDetection.target, out AIDetectInfo detection)) {
                GameObject target = informDetection.target;
                GameObject source = informDetection.source;

                if (informDetection.TimeSinceContact < detection.TimeSinceContact) {
                    AIDetectParams informParams = AIDetectParams.Default;
                    informParams.target = target;
                    informParams.source = source;
                    informParams.hearLevel = informant.Sense.HasFoundBody || informant.Sense.HasSensedCombat ? AIDetectLevel.High : informDetection.level;
                    informParams.heardPosition = informDetection.lastPosition;
                    informParams.contactTime = informDetection.contactTime;

                    if (informant.Sense.HasSensedCombat) {
                        SetSensedCombat(true);
                    }

                    if (informant.Sense.HasFoundBody) {
                        foundBody = true;
                    }

                    // The reaction target behind the informant's knowledge counts as investigated
                    // by this AI too.
                    if (source && source.TryGetComponent(out AIReactionTarget reactTarget)) {
                        reactTarget.AddInvestigator(self);
                    }

                    detection = ProcessDetection(detection, informParams);
                    SetDetection(target, detection);

                    informCooldownTimer = informCooldown;

                    if (inform.logInform) {
                        Console.Log("'" + self.name + "' is recieving inform info from '" + informant.name + "' about '" + target.name + "'.");
                    }
                }
            }
        }

        /// <summary>
        /// Only for deaths caused by a player this AI is hostile to: applies the ally-death morale
        /// change and, once the AI has held its target over 5 seconds, clears queued speech and
        /// plays the ally-death line.
        /// </summary>
        public void ReactAllyDeath(GameObject instigator) {
            if (!self.Targeting.IsHostileTowards(instigator)) {
                return;
            }

            if (instigator.TryFindPlayer(out PlayerEntity _)) {
                if (self.HasComponent(AIComponentFlags.Combat)) {
                    self.Combat.ModifyMoraleAmount(AIMoraleFlags.AllyDeath);
                }

                if (self.HasComponent(AIComponentFlags.Sound) && self.Targeting.TargetTotalTime > senseAllyDeathDelay) {
                    self.Sounds.ClearSoundQueue();
                    self.Sounds.PlaySoundCue(AISoundCues.Vocal_Combat_AllyDeath, EntitySoundChannels.Vocal, instigator);
                }
            }
        }

        /// <summary>
        /// Upgrades an indirect hit to Direct when the instigator is known: a player in line of
        /// sight needs lighting above zero, otherwise a record at Moderate or higher is enough.
        /// With sight blocked the flags stay as given.
        /// </summary>
        public AISenseHitFlags TryGetDirectHitFlags(GameObject instigator, AISenseHitFlags hitFlags) {
            if (hitFlags != AISenseHitFlags.Direct) {
                if (GetSightProficiency() > AISenseProficiency.None && HasSensoryBlockFlags(AISensoryTypeFlags.Sight)) {
                    return hitFlags;
                }

                if (instigator.TryFindEntity(out EntityBehaviour entity) && TryGetDetection(instigator, out AIDetectInfo detection)) {
                    if (detection.LOS && entity.EntityType == EntityTypes.Player && entity.Model) {
                        if (entity.Model.GetVisibility().lighting <= 0f) {
                            return hitFlags;
                        }

                        hitFlags = AISenseHitFlags.Direct;
                    }
                    else if (detection.level >= AIDetectLevel.Moderate) {
                        hitFlags = AISenseHitFlags.Direct;
                    }
                }
            }

            return hitFlags;
        }

        public void OnSenseHit(GameObject source, GameObject instigator) {
            OnSenseHit(source, instigator, AISenseHitFlags.Direct);
        }

        /// <summary>
        /// Turns a hit into a combat report. After the guards it marks combat and attack, builds
        /// levels by hit kind, merges and stores, recomputes alertness at once, grants free
        /// knowledge on direct hits, asks targeting to seek, and faces the instigator when allowed.
        /// </summary>
        public void OnSenseHit(GameObject source, GameObject instigator, AISenseHitFlags hitFlags) {
            if (hitFlags == 0) {
                return;
            }

            if (ignoreOnHit) {
                return;
            }

            if (self.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && health.IsDead) {
                return;
            }

            if (source == self.gameObject) {
                return;
            }

            if (instigator == null || instigator == self.gameObject) {
                return;
            }

            // An inactive AI is woken by damage; if it can't be, the hit is ignored.
            if (!self.IsActive && !self.TryActivate(AIActivateFlags.Damage)) {
                return;
            }

            bool isPlayer = instigator == player.gameObject;
            // Clearing wasSurprised lets ShouldSurprise fire again later.
            wasSurprised = false;

            if (isPlayer && player.noTarget) {
                return;
            }

            Vector3 hitPosition = source.transform.position;
            AIDetectInfo detection = GetOrCreateDetection(instigator);

            SetSensedCombat(true);
            wasAttacked = true;

            bool isDirect = hitFlags == AISenseHitFlags.Direct;
            AIDetectLevel sightLevel, hearLevel;

            // Direct: sight and hearing High at the instigator's position. Indirect: hearing only,
            // at the source's position. Any other flag mix: both High at the source's position.
            switch (hitFlags) {
                case AISenseHitFlags.Direct:
                    hitPosition = instigator.transform.position;
                    sightLevel = AIDetectLevel.High;
                    hearLevel = AIDetectLevel.High;
                    break;
                case AISenseHitFlags.Indirect:
                    sightLevel = AIDetectLevel.None;
                    hearLevel = AIDetectLevel.High;
                    break;
                default:
                    sightLevel = AIDetectLevel.High;
                    hearLevel = AIDetectLevel.High;
                    break;
            }

            AIDetectParams hitParams = AIDetectParams.Default;
            hitParams.target = instigator;
            hitParams.source = source;

            if (isDirect) {
                hitParams.senseFlags |= AIDetectSenseFlags.FirstHand;
            }

            hitParams.sightLevel = sightLevel;
            hitParams.sightPosition = hitPosition;
            hitParams.hearLevel = hearLevel;
            hitParams.heardPosition = hitPosition;
            hitParams.hitFlags = hitFlags;
            hitParams.contactTime = Time.time;
            hitParams.senseFlags |= AIDetectSenseFlags.Attacked;

            detection = ProcessDetection(detection, hitParams);
            SetDetection(instigator, detection);

            UpdateAlertness();

            bool canFace = AllowedSenseType(AISensoryTypeFlags.Sight);
            if (self.HasComponent(AIComponentFlags.Mobility) && !self.Mobility.AllowFacing) {
                canFace = false;
            }

            if (hitFlags == AISenseHitFlags.Direct) {
                AddFreeKnowledgeTime(freeKnowledgeTime);
            }

            // Facing is skipped when a target is already held, so an engaged AI keeps facing its
            // target.
            if (self.HasComponent(AIComponentFlags.Targeting)) {
                if (self.Targeting.HasTarget) {
                    canFace = false;
                }

                self.Targeting.SeekTarget();
            }

            if (isDirect && canFace && self.HasComponent(AIComponentFlags.Mobility)) {
                self.Mobility.SetFaceTarget(hitPosition);
            }
        }

        #endregion

        #region Touch

        /// <summary>
        /// Handles contact from the player, an AI or a reaction target. Ignored when dead, already
        /// targeting, touch is off in the config, or the toucher is allied; a sightline from the
        /// aim point is also required.
        /// </summary>
        public void OnSenseTouch(GameObject source) {
            if (!self.Health.IsAlive || self.Targeting.HasTarget || !config.CanSenseTouch) {
                return;
            }

            GameObject target = source;
            AIReactionTarget reactTarget = null;
            AIEntity otherAI = null;
            bool isPlayer = source == player.gameObject;
            bool isAI = source.TryGetComponent(out otherAI);
            Vector3 aimPoint = AimHandler.GetAimTarget(source);
            AIRelationType relation = AIRelationType.Neutral;

            if (isPlayer) {
                if (player.noTarget) {
                    return;
                }

                relation = self.GetRelationship(player);
            }
            else if (isAI) {
                target = otherAI.gameObject;
                relation = self.GetRelationship(otherAI);
            }
            else if (source.TryGetComponent(out reactTarget) && reactTarget.Instigator) {
                target = reactTarget.Instigator;

                if (target.TryFindEntity(out EntityBehaviour instigatorEntity)) {
                    relation = self.GetRelationship(instigatorEntity);
                }
            }

            if (relation == AIRelationType.Allied) {
                return;
            }

            if (!CastSightline(aimPoint, true)) {
                return;
            }

            AIDetectParams touchParams = AIDetectParams.Default;
            touchParams.target = target;
            // Non-actors get no sight level, so their report rests on the hearing at the aim
            // point.
            touchParams.sightLevel = isAI || isPlayer ? AIDetectLevel.High : AIDetectLevel.None;
            touchParams.sightPosition = isAI || isPlayer ? aimPoint : Vector3.zero;
            touchParams.hearLevel = AIDetectLevel.High;
            touchParams.heardPosition = aimPoint;

            // Only the player's touch is first-hand and direct, and it is typed as Player so
            // reaction delay and surprise can apply.
            if (isPlayer) {
                touchParams.senseFlags |= AIDetectSenseFlags.FirstHand | AIDetectSenseFlags.DirectContact;
                touchParams.contactTime = Time.time;
                touchParams.entityType = EntityTypes.Player;
            }

            AIDetectInfo detection = GetOrCreateDetection(target);
            detection = ProcessDetection(detection, touchParams);
            SetDetection(target, detection);

            // A touched corpse that still prompts a reaction counts as a found body.
            if (reactTarget && ShouldReact(reactTarget, out _)) {
                if (reactTarget.IsCorpse) {
                    OnFoundBody(target);
                }

                reactTarget.AddInvestigator(self);
            }

            UpdateAlertness();

            if (isPlayer) {
                if (self.HasComponent(AIComponentFlags.Targeting)) {
                    self.Targeting.SeekTarget();
                }

                if (self.HasComponent(AIComponentFlags.Mobility)) {
                    self.Mobility.SetFaceTarget(aimPoint);
                }
            }
        }

        /// <summary>
        /// Walking into a corpse that still prompts a reaction, while holding no target, reports
        /// its instigator as a first-hand High hearing at the corpse, marks the body found and
        /// investigated and recomputes alertness.
        /// </summary>
        private void OnTouchCorpse(EntityCorpse corpse) {
            if (corpse.TryGetComponent(out AIReactionTarget reactTarget) && ShouldReact(reactTarget, out _) && !self.Targeting.HasTarget) {
                GameObject instigator = reactTarget.Instigator;

                AIDetectParams corpseParams = AIDetectParams.Default;
                corpseParams.target = instigator;
                corpseParams.source = reactTarget.gameObject;
                corpseParams.senseFlags |= AIDetectSenseFlags.FirstHand;
                corpseParams.hearLevel = AIDetectLevel.High;
                corpseParams.heardPosition = reactTarget.Position;

                AIDetectInfo detection = GetOrCreateDetection(instigator);
                detection = ProcessDetection(detection, corpseParams);
                SetDetection(instigator, detection);

                OnFoundBody(instigator);
                reactTarget.AddInvestigator(self);
                UpdateAlertness();
            }
        }

        /// <summary>
        /// foundBody is cleared again by ClearFlags, ClearDetection and UpdateAlertness losing
        /// every record.
        /// </summary>
        public void OnFoundBody(GameObject instigator) {
            if (!foundBody) {
                foundBody = true;
            }
        }

        public void SetLostContact(bool lostContact) {
            hasLostContact = lostContact;
        }

        /// <summary>
        /// Resets the combat, body and lost-contact flags; stored records are kept.
        /// </summary>
        public void ClearFlags() {
            SetSensedCombat(false);
            foundBody = false;
            hasLostContact = false;
        }

        /// <summary>
        /// Trigger contact with a corpse entity goes to OnTouchCorpse unless this AI is dead.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            if (self.HasComponent(AIComponentFlags.Health) && self.Health.IsDead) {
                return;
            }

            if (other.TryFindEntity(out EntityBehaviour entity) && entity is EntityCorpse corpse) {
                OnTouchCorpse(corpse);
            }
        }

        #endregion

        /// <summary>
        /// Unregisters from the save system before destruction.
        /// </summary>
        protected override void OnPreDestroy() {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        /// <summary>
        /// Inspector groups; of these, only hearing.logEvents and inform.logInform are read in this
        /// component.
        /// </summary>
        [System.Serializable]
        public class SightSettings {
            public bool debugMode;
            public SightCones cones;

            [System.Serializable]
            public class SightCones {
                public bool showNearRangeDirect;
                public bool showMidRangeDirect;
                public bool showFarRangeDirect;
                public bool showPeriphery;
            }
        }

        [System.Serializable]
        public class HearSettings {
            public bool logEvents;
            public HearSpheres spheres;

            [System.Serializable]
            public class HearSpheres {
                public bool showMinor;
                public bool showModerate;
                public bool showMajor;
                public bool showCombat;
                public bool showInform;
            }
        }

        [System.Serializable]
        public class InformSettings {
            public bool logInform;
            public bool enabled = true;
        }
    }
}
