/*
 * Runs the shared alert state of a group of flying critters and tells each critter's
 * AICritterFlyMobility where to fly. It follows AICritterGroup add and remove events to keep a
 * list of the critters that can move and their per-critter path entries. Each update,
 * GetNextAlertness turns the sense component's most-detected target and a countdown timer into
 * None, Low or High, and SetAlertnessState applies the change: High sends critters along flee
 * paths with takeoff sound and feathers and may loop them on circling paths, while None returns
 * airborne critters along the flee path in inverted form. Each change then updates ambient sound
 * cues, the head-alert animation blend and eating for every group entity. The timer, the alertness
 * and the instigator are saved while the timer runs.
 */
using System;
using System.Collections.Generic;
using Elnevel;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.AI
{
    public class AICritterFlyThink : GameLoopComponent, ISaveComponent
    {
        [SerializeField]
        private AICritterFlyThinkConfig config;

        [Header("Behaviour")]
        // Make critters eat when on the ground
        [SerializeField]
        private bool eatOnIdle;

        [Header("Pathing")]
        [SerializeField]
        private bool alignFleePathsToThreat = true;

        [SerializeField]
        private PathEntry[] pathEntries;

        /// <summary>
        /// Group members that have an AICritterFlyMobility, with no duplicates; members without one
        /// still get the sound, blend and eating updates through critterGroup.Entities.
        /// </summary>
        private List<AICritterFlyMobility> mobilityList;
        /// <summary>
        /// Holds only the members that matched a path entry; lookups for the others fail, and
        /// path-based behaviour skips them.
        /// </summary>
        private Dictionary<AICritterFlyMobility, PathEntry> pathData;

        private AICritterGroup critterGroup;
        private AICritterSenseAlarm sense;
        /// <summary>
        /// The most recently most-detected target. It sets flee facing, sound instigators and bark
        /// targets, and is saved through its save id.
        /// </summary>
        private EntityBehaviour instigator;
        
        private AlertnessLevel currentAlertness;
        /// <summary>
        /// Set once any member has a circling path, and not cleared when that member leaves.
        /// </summary>
        private bool HasCirclingPaths { get; set; }

        // Whether the group is grounded
        private bool IsGrounded { get; set; }

        /// <summary>
        /// Eating needs the eatOnIdle option, a grounded group and no alertness.
        /// </summary>
        private bool ShouldEat => eatOnIdle && IsGrounded && currentAlertness == AlertnessLevel.None;


        // Timing
        private float timer;

        private const float alertBlendTimerDuration = 1.0f;
        private const string featherFallFXId = "fx_feathers_takeoff";

        /// <summary>
        /// The integer values double as the alert blend target in SetAlertBlend: 0, 1 and 2.
        /// </summary>
        private enum AlertnessLevel
        {
            None = 0,
            Low = 1,
            High = 2,
        }


        #region Save
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        private struct StateData
        {
            public float timer;
            public int alertnessState;
            public SaveObjectId instigatorId;
        }

        private const string loadId = "ai_critter_fly_think";

        /// <summary>
        /// A calm group with an expired timer writes no state.
        /// </summary>
        public bool ShouldSave => timer > 0;
        public string LoadID => loadId;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        /// <summary>
        /// instigatorId keeps its default when there is no instigator or it has no save id.
        /// </summary>
        public object SaveData()
        {
            StateData state = new StateData();
            state.timer = timer;
            state.alertnessState = (int)currentAlertness;

            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator.gameObject, out SaveObjectId instigatorId))
            {
                state.instigatorId = instigatorId;
            }
            return state;
        }

        /// <summary>
        /// The alertness is restored with instant set. The blend therefore snaps, and in High only
        /// critters without a goal get a new flee path, so flights that were already restored are
        /// kept.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                StateData state = (StateData)dataIn;

                timer = state.timer;
                
                // Load critter instigator
                if (SaveLoadManager.TryFindGameObject(state.instigatorId, out GameObject instigatorGameObject)
                    && instigatorGameObject.TryGetComponent<EntityBehaviour>(out EntityBehaviour instigatorEntity))
                {
                    instigator = instigatorEntity;
                }
                SetAlertnessState((AlertnessLevel)state.alertnessState, true);
            }
        }
        #endregion

        #region Entity
        [Serializable]
        private class PathEntry
        {
            public AIEntityLink link;
            public AICritterFlightPath fleePath;
            public AICritterFlightPath circlingPath;
        }
        #endregion

        /// <summary>
        /// Either component may be missing; critterGroup and sense are checked before use in the
        /// update path.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            sense = GetComponent<AICritterSenseAlarm>();
            critterGroup = GetComponent<AICritterGroup>();

            // Save
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        /// <summary>
        /// The collections are created here, and the group events are unsubscribed again in
        /// OnPreDestroy.
        /// </summary>
        private void Start()
        {
            mobilityList = new List<AICritterFlyMobility>();
            pathData = new Dictionary<AICritterFlyMobility, PathEntry>();

            if (critterGroup)
            {
                critterGroup.OnEntityAdded += OnGroupEntityAdded;
                critterGroup.OnEntityRemoved += OnGroupEntityRemoved;
            }
        }

        /// <summary>
        /// Only members with a mobility component that are not already listed are added. The
        /// current alertness is then reapplied instantly across the whole group, so a newcomer
        /// matches the others.
        /// </summary>
        private void AddThinkEntity(AIEntity ai)
        {
            if (ai.TryGetComponent<AICritterFlyMobility>(out AICritterFlyMobility critterMobility)
                && !mobilityList.Contains(critterMobility))
            {
                mobilityList.Add(critterMobility);

                // Critter path data
                for (int i = 0; i < pathEntries.Length; i++)
                {
                    PathEntry p = pathEntries[i];

                    if (p.link.HasEntity && (critterMobility.AIEntity == pathEntries[i].link.AIEntity))
                    {
                        pathData.Add(critterMobility, p);

                        // Circling path found, enable circling feature
                        if (p.circlingPath != null)
                        {
                            HasCirclingPaths = true;
                        }
                    }
                }

                // Setup blend timer
                if (ai.HasAIModel)
                {
                    // Alert head-blend changes on this model take alertBlendTimerDuration, which
                    // is one second.
                    ai.Model.SetBlendTimerDuration(AIModel.ANIM_BLEND_ALERT_ID, alertBlendTimerDuration);
                }


                // Update critter state
                OnAlertnessChanged(currentAlertness, true, config.CanFly);
            }
        }

        private void RemoveThinkEntity(AIEntity ai)
        {
            if (ai.TryGetComponent(out AICritterFlyMobility critterMobility)
                && mobilityList.Contains(critterMobility))
            {
                mobilityList.Remove(critterMobility);
                
                if (pathData.ContainsKey(critterMobility))
                {
                    pathData.Remove(critterMobility);
                }
            }
        }

        private bool TryGetPathData(AICritterFlyMobility mobility, out PathEntry pathEntry)
        {
            return pathData.TryGetValue(mobility, out pathEntry);
        }

        /// <summary>
        /// The group is grounded only if every listed critter is grounded. It is also grounded with
        /// an empty list, or when the config cannot fly, since then no critter's state is checked.
        /// </summary>
        private bool CheckGroupGrounding()
        {
            bool isGrounded = true;

            for (int i = 0; i < mobilityList.Count; i++)
            {
                AICritterFlyMobility mobility = mobilityList[i];
                
                if (config.CanFly && !mobility.IsGrounded)
                {
                    isGrounded = false;
                    break;
                }
            }
            return isGrounded;
        }

        /// <summary>
        /// Stays awake while any critter is listed; OnGroupEntityAdded wakes it when one joins.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (mobilityList.Count > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Alertness is settled first, so UpdateState and ShouldUpdateState both see the new level.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Check if alertness timer has expired
            AlertnessLevel newAlertness = GetNextAlertness(currentAlertness, deltaTime);
            if (newAlertness != currentAlertness)
            {
                SetAlertnessState(newAlertness, instant: false);
            }

            if (ShouldUpdateState())
            {
                UpdateState();
            }
        }

        /// <summary>
        /// The level is held while the timer runs, and when the timer ends it falls to None. A High
        /// detection always restarts the timer at HighAlertnessDuration. A Low detection starts Low
        /// only once the timer has run out, so it neither cuts short a High period nor extends a
        /// Low one. Example: in High with 0.01 s left and a 0.02 s step, High is kept this frame
        /// and the timer becomes -0.01. On the next frame the level becomes None, or Low for
        /// LowAlertnessDuration if a low detection is still present.
        /// </summary>
        private AlertnessLevel GetNextAlertness(AlertnessLevel alertness, float deltaTime)
        {
            // Keep alertness of None if not reset by other means
            AlertnessLevel newAlertness = AlertnessLevel.None;

            // Keep the current alertness while the timer runs
            if (timer > 0)
            {
                timer -= deltaTime;
                newAlertness = alertness;
            }

            // Critters are multi-leveled alert: low level detection or high level detection for more aggressive responses (flee vs. circle)
            if (sense && sense.HasActiveSenseTarget && sense.TryGetMostDetected(out AICritterSenseAlarm.DetectionInfo detection))
            {
                // Updated on every detection, even when the level does not change.
                instigator = detection.target;

                // Alertness level determined by detection level
                if (detection.detectLevel == AICritterSenseAlarmDetectLevel.High)
                {
                    // if high   -> High alert
                    timer = config.HighAlertnessDuration;
                    newAlertness = AlertnessLevel.High;
                }
                else if (timer <= 0)
                {
                    // if low    -> Low alert
                    timer = config.LowAlertnessDuration;
                    newAlertness = AlertnessLevel.Low;
                }
            }

            return newAlertness;
        }

        /// <summary>
        /// In None the grounding check repeats until the group lands; then OnGrounded runs, and
        /// ShouldUpdateState stops further checks. In High, any member with no goal, or on the last
        /// segment of a Stop path, starts its circling path; critters on Loop or PingPong paths are
        /// left alone, since IsNearGoal is false for them.
        /// </summary>
        private void UpdateState()
        {
            switch (currentAlertness)
            {
                case AlertnessLevel.None:
                    {
                        // Check when to fall down down
                        IsGrounded = CheckGroupGrounding();
                        if (IsGrounded)
                        {
                            OnGrounded();
                        }
                        break;
                    }
                case AlertnessLevel.High:
                    {
                        // If all critters are close to their goal look for better gauge of new position (Periodically circle around while high alert, this way it flies again after every few circles)
                        for (int i = 0; i < mobilityList.Count; i++)
                        {
                            AICritterFlyMobility mobility = mobilityList[i];
                            if (config.CanFly && config.EnableCircling)
                            {
                                if (!mobility.HasGoal || mobility.IsNearGoal())
                                {
                                    if (TryGetPathData(mobility, out PathEntry pathEntry))
                                    {
                                        if (pathEntry.circlingPath != null)
                                        {
                                            mobility.MoveAlongPath(pathEntry.circlingPath.GetPathParameters());
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Only two cases need per-frame work: circling during High, and waiting for the group to
        /// land during None.
        /// </summary>
        private bool ShouldUpdateState()
        {
            if (currentAlertness == AlertnessLevel.High && HasCirclingPaths)
            {
                return true;
            }
            if (currentAlertness == AlertnessLevel.None && !IsGrounded)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restarts the timer so that GetNextAlertness keeps High for the full duration instead of
        /// letting it fall to None.
        /// </summary>
        public void OnHighAlertness()
        {
            timer = config.HighAlertnessDuration;
            SetAlertnessState(AlertnessLevel.High, instant: false);
        }
        #region Alertness level
        /// <summary>
        /// The field is set first because each helper passes currentAlertness on to
        /// OnAlertnessChanged.
        /// </summary>
        private void SetAlertnessState(AlertnessLevel newState, bool instant)
        {
            currentAlertness = newState;
            switch (newState)
            {
                case AlertnessLevel.None:
                    SetNoAlertness(instant);
                    break;
                case AlertnessLevel.Low:
                    SetLowAlertness(instant);
                    break;
                case AlertnessLevel.High:
                    SetHighAlertness(instant);
                    break;
            }
        }

        /// <summary>
        /// Only critters that are in the air and have a valid flee path are moved; grounded ones
        /// stay put.
        /// </summary>
        private void SetNoAlertness(bool instant)
        {
            // If flying, settle down
            for (int i = 0; i < mobilityList.Count; i++)
            {
                AICritterFlyMobility mobility = mobilityList[i];

                if (config.CanFly && !mobility.IsGrounded)
                {
                    if (TryGetPathData(mobility, out PathEntry pathEntry))
                    {
                        if (pathEntry.fleePath != null)
                        {
                            AICritterFlightPath path = pathEntry.fleePath;
                            if (path)
                            {
                                AICritterFlightPathParameters pathParams = path.GetPathParameters();
                                if (pathParams.HasValidPath)
                                {
                                    // Path must be inverted!
                                    pathParams.inverted = true;

                                    mobility.MoveAlongPath(pathParams);
                                }
                            }
                        }
                    }
                }
            }
            OnAlertnessChanged(currentAlertness, instant, config.CanFly);
        }
        private void SetLowAlertness(bool instant)
        {
            OnAlertnessChanged(currentAlertness, instant, config.CanFly);
            
        }

        /// <summary>
        /// SetFacing is called before GetPathParameters, so the parameters are read after the path
        /// has been turned toward the threat.
        /// </summary>
        private void SetHighAlertness(bool instant)
        {
            // Move towards higher grounds
            for (int i = 0; i < mobilityList.Count; i++)
            {
                AICritterFlyMobility mobility = mobilityList[i];

                if (config.CanFly && TryGetPathData(mobility, out PathEntry pathEntry))
                {
                    if (pathEntry.fleePath != null)
                    {
                        AICritterFlightPath path = pathEntry.fleePath;
                        if (path)
                        {
                            if (alignFleePathsToThreat && instigator)
                            {
                                path.SetFacing(instigator.transform.position);
                            }

                            AICritterFlightPathParameters pathParams = path.GetPathParameters();
                            if (pathParams.HasValidPath)
                            {
                                // With instant set (loading, or a member joining), critters that
                                // already have a goal keep their current path.
                                if (!instant || !mobility.HasGoal)
                                {
                                    // This branch tests the group's IsGrounded from the last
                                    // grouping check, not the member's own state. An airborne
                                    // group flies each critter straight to the flee path's end
                                    // point; a grounded group follows the whole flee path.
                                    if (!IsGrounded)
                                    {
                                        // If still on the ground, don't fly down the path directly
                                        Vector3 flightLevelPosition = pathParams.GetEndPointPosition();
                                        mobility.MoveTo(flightLevelPosition);
                                    }
                                    else
                                    {
                                        mobility.MoveAlongPath(pathParams);
                                    }
                                }

                                // The takeoff cry and feathers play for each critter on the ground
                                // that has a valid flee path, even with instant set.
                                if (mobility.IsGrounded)
                                {
                                    AIEntity ai = mobility.AIEntity;
                                    // Vocal-takeoff: startled pigeon cry
                                    if (ai.HasComponent(AIComponentFlags.Sound))
                                    {
                                        ai.Sounds.PlaySoundCue("vocal_takeoff", EntitySoundChannels.Vocal, soundChannelIndex: 0, instigator: instigator ? instigator.gameObject : null);
                                    }

                                    // Takeoff: feathers
                                    if (ai.HasModel && ai.Model.TryGetFX(featherFallFXId, out VFX.VFXSystem fx))
                                    {
                                        fx.Play();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            OnAlertnessChanged(currentAlertness, instant, config.CanFly);
        }

        /// <summary>
        /// Grounding is checked again first because ShouldEat at the end depends on IsGrounded.
        /// Every group entity with sound gets an ambient cue: Idle for None, Alerted for Low,
        /// Combat for High. A bark instigator is set only in High when the config cannot fly and
        /// the instigator was detected first-hand.
        /// </summary>
        private void OnAlertnessChanged(AlertnessLevel level, bool instant, bool canFly)
        {
            IsGrounded = CheckGroupGrounding();

            if (critterGroup)
            {
                List<AIEntity> groupEntities = critterGroup.Entities;

                for (int i = 0; i < groupEntities.Count; i++)
                {
                    AIEntity ai = groupEntities[i];

                    EntitySoundCue newAmbientCue = AISoundCues.Ambient_Idle;
                    bool hasSound = ai.HasComponent(EntityComponentFlags.Sound);

                    switch (level)
                    {
                        case AlertnessLevel.None:
                            if (hasSound)
                            {
                                // Clear any bark instigator
                                ai.Sounds.SetBarkInstigator(null);

                                // Unmute and restore previous override
                                if (config.UseLowAlertnessOverride)
                                {
                                    ai.Sounds.ResetAmbientOverride();
                                }
                            }
                            break;
                        case AlertnessLevel.Low:
                            if (hasSound)
                            {
                                // Clear any bark instigator
                                ai.Sounds.SetBarkInstigator(null);

                                // Save current override
                                if (config.UseLowAlertnessOverride)
                                {
                                    ai.Sounds.SetAmbientOverride(config.LowAlertnessBarkOverride);
                                }
                                newAmbientCue = AISoundCues.Ambient_Alerted;
                            }
                            break;
                        case AlertnessLevel.High:
                            if (hasSound)
                            {
                                ai.Sounds.SetAmbientOverride(config.HighAlertnessBarkOverride);

                                // sense is used here without a null check, so a group that cannot
                                // fly and has an instigator relies on the sense component being
                                // present.
                                if (!canFly && instigator && sense.TryGetDetection(instigator, out AICritterSenseAlarm.DetectionInfo detectInfo)
                                    && detectInfo.detectFlags.HasFlag(AICritterSenseAlarmDetectFlags.FirstHand))
                                {
                                    ai.Sounds.SetBarkInstigator(instigator.gameObject);
                                }


                                newAmbientCue = AISoundCues.Ambient_Combat;
                            }

                            break;
                    }

                    if (hasSound)
                    {
                        ai.Sounds.UnmuteChannel(EntitySoundChannels.Ambient);
                        ai.Sounds.SetSoundCue(newAmbientCue, EntitySoundChannels.Ambient);
                        ai.Sounds.PlayChannel(EntitySoundChannels.Ambient);
                    }
                }
            }
            // The blend and the eating state are applied to every group entity after the sound
            // updates.
            SetAlertBlend(level, instant);
            SetEating(ShouldEat);
        }

        private void OnGrounded()
        {
            if (ShouldEat)
            {
                SetEating(eating: true);
            }
        }

        /// <summary>
        /// The level's integer value is the blend target, so None, Low and High drive the alert
        /// blend to 0, 1 and 2.
        /// </summary>
        private void SetAlertBlend(AlertnessLevel level, bool instant)
        {
            float value = (int)level;
            if (critterGroup)
            {
                // Adjust head alert levels
                List<AIEntity> groupEntities = critterGroup.Entities;
                for (int i = 0; i < groupEntities.Count; i++)
                {
                    AIEntity ai = groupEntities[i];
                    if (ai.HasAIModel)
                    {
                        if (instant)
                        {
                            ai.Model.SetBlendTimerValue(AIModel.ANIM_BLEND_ALERT_ID, value);
                        }
                        else
                        {
                            ai.Model.StartBlendTimer(AIModel.ANIM_BLEND_ALERT_ID, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the Eat animation bool on every group entity that has a model, whether or not it
        /// has a mobility component.
        /// </summary>
        private void SetEating(bool eating)
        {
            if (critterGroup)
            {
                List<AIEntity> groupEntities = critterGroup.Entities;

                for (int i = 0; i < groupEntities.Count; i++)
                {
                    AIEntity ai = groupEntities[i];
                    if (ai.HasAIModel)
                    {
                        // Play eat animation
                        int eatAnimationID = ai.Model.GetAnimationID(AIModel.Animations.Eat);
                        ai.Model.SetAnimationBool(eatAnimationID, eating);
                    }
                }
            }
        }

        #endregion

        #region Event listeners
        /// <summary>
        /// Wake makes the next update pick up the new member even if the component was asleep with
        /// an empty list.
        /// </summary>
        public void OnGroupEntityAdded(AIEntity ai)
        {
            AddThinkEntity(ai);
            Wake();
        }

        public void OnGroupEntityRemoved(AIEntity ai)
        {
            RemoveThinkEntity(ai);
        }
        #endregion

        /// <summary>
        /// Unsubscribes the handlers that Start added to the group events.
        /// </summary>
        protected override void OnPreDestroy()
        {
            base.OnPreDestroy();

            if (critterGroup)
            {
                critterGroup.OnEntityAdded -= OnGroupEntityAdded;
                critterGroup.OnEntityRemoved -= OnGroupEntityRemoved;
            }
        }
    }
}
