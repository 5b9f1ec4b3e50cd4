/*
 * Gives a critter group a shared alarm that records which hostile entities it has seen, heard or
 * been touched by. A runtime trigger sphere feeds entities entering and leaving into the tracked
 * set. Each update re-checks tracked entities for line of sight and ages out detected ones,
 * keeping one DetectionInfo per target with its flags, level and time. Hearing arrives through
 * OnHear, and touch or damage through OnSenseContact and OnSenseHit, the latter fed by the group.
 * TryGetMostDetected lets callers, including other alarms, pick the strongest detection.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Entity.Weapons;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI
{
    public class AICritterSenseAlarm : GameLoopComponent
    {
        /// <summary>
        /// This is a value type: UpdateDetectionInfo copies an entry out of the dictionary, edits
        /// it and writes it back, so edits made only to a copy are lost.
        /// </summary>
        public struct DetectionInfo
        {
            public EntityBehaviour target;
            public float detectionTime;
            public AICritterSenseAlarmDetectFlags detectFlags;
            public AICritterSenseAlarmDetectLevel detectLevel;
        }
        
        [SerializeField] private AICritterSenseAlarmConfig config;
        [Header("Components")]
        [SerializeField] private Transform senseAnchor;
        
        [Header("Parameters")]
        [SerializeField] private bool useLowDetection = true;
        /// <summary>
        /// This radius also sets the tracking cutoff, even when the trigger uses the high radius.
        /// </summary>
        [SerializeField] private float lowDetectionRadius = 10;
        [SerializeField] private float highDetectionRadius = 5;
        
        private SphereCollider trackingTrigger;
        private AICritterGroup critterGroup;
        
        private float cutoffDetectionRadiusSq;
        private float highDetectionRadiusSq;
        
        /// <summary>
        /// Per-update scratch set of entities already handled in the tracked pass, so the detected
        /// pass does not update them a second time.
        /// </summary>
        private HashSet<EntityBehaviour> detectionUpdateHashSet;
        
        /// <summary>
        /// The list and the set hold the same entities: the list gives index-based iteration and
        /// the set gives fast membership checks. AddTrackedEntity and RemoveTrackedEntity keep the
        /// two in step.
        /// </summary>
        private List<EntityBehaviour> trackedObjects;
        private HashSet<EntityBehaviour> trackedHashSet;
        
        /// <summary>
        /// Paired the same way: detectedObjects fixes the iteration order, while detectionData
        /// holds the info for each target.
        /// </summary>
        private List<EntityBehaviour> detectedObjects;
        private Dictionary<EntityBehaviour, DetectionInfo> detectionData;

        /// <summary>
        /// Heard and Touched detections have no ongoing check, so they expire after
        /// discreteDetectionDuration seconds instead.
        /// </summary>
        private const AICritterSenseAlarmDetectFlags discreteSenseFlags = AICritterSenseAlarmDetectFlags.Heard | AICritterSenseAlarmDetectFlags.Touched;
        private const float discreteDetectionDuration = 5f;
        private const float trackCullOffset = 30f;

        public bool HasActiveSenseTarget => detectedObjects.Count > 0;
        
        private AIManager AIManager => GameManager.AIManager;
        
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (senseAnchor == null)
            {
                senseAnchor = transform;
            }

            critterGroup = GetComponent<AICritterGroup>();

            // The group events keep listeners assigned as members change and turn member damage
            // into touch detections. Without a group, no entity passes IsAlarmTarget.
            if (critterGroup)
            {
                critterGroup.OnGroupModified += OnGroupModified;
                critterGroup.OnEntityTakeDamage += OnSenseHit;
            }

            // The trigger is added at runtime on this object, so OnTriggerEnter and OnTriggerExit
            // below receive its contacts.
            trackingTrigger = gameObject.AddComponent<SphereCollider>();
            trackingTrigger.isTrigger = true;
            
            // A collider's center is in local space, hence the conversion from the anchor's world
            // position.
            trackingTrigger.center = transform.InverseTransformPoint(senseAnchor.position);
            trackingTrigger.radius = useLowDetection ? lowDetectionRadius : highDetectionRadius;
            
            // Worked example: lowDetectionRadius 10 gives 10 * 10 + 30 = 130, a cutoff distance of
            // about 11.4 units, just outside a 10-unit trigger.
            cutoffDetectionRadiusSq = lowDetectionRadius * lowDetectionRadius + trackCullOffset;
            highDetectionRadiusSq = highDetectionRadius * highDetectionRadius;

            trackedObjects = new List<EntityBehaviour>();
            trackedHashSet = new HashSet<EntityBehaviour>();

            detectedObjects = new List<EntityBehaviour>();
            detectionData = new Dictionary<EntityBehaviour, DetectionInfo>();
            detectionUpdateHashSet = new HashSet<EntityBehaviour>(3);
        }

        private void SetSenseContactListeners()
        {
            // Runs on each group change, so every current member that carries a listener routes
            // its contacts to this alarm.
            if (critterGroup && critterGroup.HasEntities)
            {
                var entities = critterGroup.Entities;
                
                for (int i = 0; i < entities.Count; i++)
                {
                    if (entities[i].TryGetComponent(out AICritterSenseAlarmListener senseListener))
                    {
                        senseListener.SetOwner(this);
                    }
                }
            }
        }
        
        /// <summary>
        /// The component sleeps only when nothing is tracked and nothing is detected.
        /// OnTriggerEnter and OnHear call Wake to resume updates.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (trackedHashSet.Count > 0)
            {
                return false;
            }
            
            if (detectedObjects.Count > 0)
            {
                return false;
            }

            return true;
        }
        
        protected override void OnUpdate(float deltaTime)
        {
            if (trackedObjects.Count > 0)
            {
                // Iterates backwards because UpdateDetection can remove the current entry from
                // trackedObjects when it leaves range.
                for (int i = trackedObjects.Count - 1; i >= 0; i--)
                {
                    detectionUpdateHashSet.Add(trackedObjects[i]);
                    UpdateDetection(trackedObjects[i]);
                }
            }
            
            if (detectedObjects.Count > 0)
            {
                // Covers detections of entities that are no longer tracked, such as heard or
                // touched ones, so they can still expire.
                for (int i = detectedObjects.Count - 1; i >= 0; i--)
                {
                    if (!detectionUpdateHashSet.Contains(detectedObjects[i]))
                    {
                        UpdateDetection(detectedObjects[i]);
                    }
                }
            
                detectionUpdateHashSet.Clear();   
            }
        }

        /// <summary>
        /// Returns a copy of the stored info, so changes to it do not affect the alarm.
        /// </summary>
        public bool TryGetDetection(EntityBehaviour target, out DetectionInfo detection)
        {
            if (detectionData.ContainsKey(target))
            {
                detection = detectionData[target];
                return true;
            }

            detection = default;
            return false;
        }
        
        public bool TryGetMostDetected(out DetectionInfo detection)
        {
            return TryGetMostDetected(out detection, AICritterSenseAlarmDetectFlags.Everything);
        }
        
        public bool TryGetMostDetected(out DetectionInfo detection, AICritterSenseAlarmDetectFlags requiredFlag)
        {
            detection = default;
            
            if (detectedObjects.Count > 0)
            {
                AICritterSenseAlarmDetectLevel highestLevel = AICritterSenseAlarmDetectLevel.None;
                EntityBehaviour mostDetected = null;
                
                for (int i = 0; i < detectedObjects.Count; i++)
                {
                    detection = detectionData[detectedObjects[i]];

                    // An entry qualifies if it shares any bit with requiredFlag, not all of them.
                    // Everything therefore accepts any entry that carries a flag.
                    if ((detection.detectFlags & requiredFlag) == 0)
                    {
                        continue;
                    }
                    
                    // The comparison is strict and starts from None. The first entry at the top
                    // level wins ties, and entries at level None are never chosen. Example: levels
                    // Low, High, High pick the first High.
                    if (detection.detectLevel > highestLevel)
                    {
                        highestLevel = detection.detectLevel;
                        mostDetected = detectedObjects[i];
                    }
                }

                if (mostDetected != null)
                {
                    detection = detectionData[mostDetected];
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Tracked entities get a fresh sight check. One out of range is untracked, which re-enters
        /// this method as untracked and so clears a Seen detection. Any stored detection is then
        /// tested for expiry against this pass's result.
        /// </summary>
        private void UpdateDetection(EntityBehaviour entity)
        {
            bool isTracked = trackedHashSet.Contains(entity);

            // This stays None unless sight succeeds in this pass, and ShouldRemoveDetection treats
            // None as lost sight.
            AICritterSenseAlarmDetectFlags currentDetection = AICritterSenseAlarmDetectFlags.None;
            
            if (isTracked)
            {
                if (IsInRange(entity.Position))
                {
                    if (TrySenseSight(entity, out AICritterSenseAlarmDetectLevel detectLevel))
                    {
                        // Sight replaces the stored flags with Seen and FirstHand. An earlier
                        // Heard or Touched flag on the same target is overwritten, and its
                        // five-second expiry no longer applies.
                        const AICritterSenseAlarmDetectFlags visualFlags = AICritterSenseAlarmDetectFlags.Seen | AICritterSenseAlarmDetectFlags.FirstHand;
                        
                        currentDetection |= AICritterSenseAlarmDetectFlags.Seen;
                        UpdateDetectionInfo(entity, detectLevel, visualFlags);
                    }
                }
                else
                {
                    RemoveTrackedEntity(entity);
                }
            }

            if (detectionData.ContainsKey(entity))
            {
                var info = detectionData[entity];

                if (ShouldRemoveDetection(info, currentDetection))
                {
                    RemoveDetectionInfo(entity);
                }
            }
        }

        /// <summary>
        /// Succeeds only if sight is enabled, the target is an alarm target, a player target is
        /// targetable and not ignored for crouching, and no LOS layer blocks the line from the
        /// anchor to the target point.
        /// </summary>
        private bool TrySenseSight(EntityBehaviour entity, out AICritterSenseAlarmDetectLevel level)
        {
            level = AICritterSenseAlarmDetectLevel.None;

            if (!config.IsAllowedSense(AICritterSenseAlarmDetectFlags.Seen))
            {
                return false;
            }

            if (!IsAlarmTarget(entity))
            {
                return false;
            }
            
            if (entity.EntityType == EntityTypes.Player)
            {
                if (GameManager.Player.noTarget)
                {
                    return false;
                }
                
                if (config.IgnoreCrouched && entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility) && mobility.IsCrouching)
                {
                    return false;
                }
            }
            
            // The level uses the distance to the entity position, while the line of sight aims at
            // the model's aim point when one is configured.
            var instanceCenter = entity.Position;
            var targetCenter = entity.Position;

            AimTargetConfig aimConfig = config.LOSAimTarget;

            if (entity.HasModel && aimConfig != null)
            {
                if (entity.Model.TryGetAimTarget(aimConfig, out AimTarget aimTarget))
                {
                    targetCenter = aimTarget.TargetPoint;
                }
            }
            
            var posA = senseAnchor.position;
            var posDirection = targetCenter - senseAnchor.position;
            var posMagnitude = Vector3.Magnitude(posDirection);

            // Any hit on LOSLayers within the exact distance to the target counts as blocked.
            if (UnityEngine.Physics.Raycast(posA, posDirection, posMagnitude, config.LOSLayers))
            {
                return false;
            }

            // Example with highDetectionRadius 5 (squared 25): a target 4 units away gives 16, so
            // High; a target 7 units away gives 49, so Low.
            if (Vector3.SqrMagnitude(instanceCenter - senseAnchor.position) < highDetectionRadiusSq)
            {
                level = AICritterSenseAlarmDetectLevel.High;
            }
            else
            {
                level = AICritterSenseAlarmDetectLevel.Low;
            }
            
            return true;
        }
        
        /// <summary>
        /// Compares squared distances against the cutoff, not against the trigger radius.
        /// </summary>
        public bool IsInRange(Vector3 targetPosition)
        {
            return Vector3.SqrMagnitude(senseAnchor.position - targetPosition) < cutoffDetectionRadiusSq;
        }
        
        private bool ShouldRemoveDetection(DetectionInfo info, AICritterSenseAlarmDetectFlags detectFlags)
        {
            // Example: a target heard at Time.time 10 is removed on the first check after 15,
            // unless a refresh has moved detectionTime forward.
            if ((info.detectFlags & discreteSenseFlags) != 0 && (Time.time - info.detectionTime) > discreteDetectionDuration)
            {
                return true;
            }

            // Seen detections last only while sight holds: one pass without it removes them.
            if ((info.detectFlags &  AICritterSenseAlarmDetectFlags.Seen) != 0 && detectFlags == AICritterSenseAlarmDetectFlags.None)
            {
                return true;
            }
            
            return false;
        }
        
        private void UpdateDetectionInfo(EntityBehaviour entity, AICritterSenseAlarmDetectLevel level, AICritterSenseAlarmDetectFlags flags)
        {
            if (!detectionData.ContainsKey(entity))
            {
                var newInfo = new DetectionInfo()
                {
                    target = entity,
                    detectionTime = Time.time,
                    detectFlags = flags,
                    detectLevel = level,
                };
                
                detectionData.Add(entity, newInfo);
                detectedObjects.Add(entity);
            }
            else
            {
                var info = detectionData[entity];
                info.detectFlags = flags;
                info.detectionTime = Time.time;
                
                // The level only rises while an entry lives: High followed by a Low sighting stays
                // High, while flags and time are still replaced.
                if (info.detectLevel < level)
                {
                    info.detectLevel = level;
                }
                
                detectionData[entity] = info;
            }
        }
        
        public bool IsAlarmTarget(EntityBehaviour entity)
        {
            if (critterGroup)
            {
                // A weapon with an owner is judged as that owner.
                if (entity.EntityType == EntityTypes.Weapons && entity is WeaponEntity weapon)
                {
                    if (weapon.HasOwner)
                    {
                        entity = weapon.Owner;
                    }
                }
                
                if (entity.EntityType == EntityTypes.Player)
                {
                    return true;
                }
                
                if (entity.EntityType == EntityTypes.AI)
                {
                    AIEntity ai = (AIEntity)entity;

                    // An AI counts as a target unless allied. With no relationship found, or for
                    // any other entity type, the result is false.
                    if (AIManager.TryGetRelationship(critterGroup.Faction, ai.Faction, out AIRelationInfo relationInfo))
                    {
                        return relationInfo.relationType != AIRelationType.Allied;
                    }
                }
            }

            return false;
        }
        
        private void RemoveDetectionInfo(EntityBehaviour entity)
        {
            if (detectionData.ContainsKey(entity))
            {
                detectionData.Remove(entity);
                detectedObjects.Remove(entity);
            }
        }

        private void AddTrackedEntity(EntityBehaviour entity)
        {
            if (!trackedHashSet.Contains(entity))
            {
                trackedHashSet.Add(entity);
                trackedObjects.Add(entity);
                
                // Runs an immediate sight check on entry rather than waiting for the next update.
                UpdateDetection(entity);
            }
        }
        
        private void RemoveTrackedEntity(EntityBehaviour entity)
        {
            if (trackedHashSet.Contains(entity))
            {
                trackedHashSet.Remove(entity);
                trackedObjects.Remove(entity);
                
                // Running detection again after untracking clears a Seen entry, because no sight
                // flag can be set for an untracked entity.
                UpdateDetection(entity);
            }
        }

        private int GetSoundLevel(int levelMin, int levelMax, float distance, float height)
        {
            int soundLevel = levelMax;

            // The hearing config is used only when the minimum is above zero and differs from the
            // maximum; otherwise the maximum is used. Example: min 0, max 4 gives 4; min 2, max 4
            // takes the computed value clamped to 2..4.
            if (levelMin > 0 && levelMin != levelMax)
            {
                soundLevel = config.HearingConfig.CalculateSoundLevel(levelMin, levelMax, distance, height, Vector2.one);
            }
            
            soundLevel = Mathf.Clamp(soundLevel, levelMin, levelMax);
            
            return soundLevel;
        }
        
        public void OnHear(SoundInfo soundInfo)
        {
            if (!config.IsAllowedSense(AICritterSenseAlarmDetectFlags.Heard))
            {
                return;
            }
            
            if (soundInfo.instigator == null)
            {
                return;
            }

            if (soundInfo.instigator == GameManager.Player.gameObject && GameManager.Player.noTarget)
            {
                return;
            }
            
            // Early reject: even the loudest level of the sound is below the minimum sound type.
            if (soundInfo.AILevelMax < (int)config.HearingConfig.MinSoundType)
            {
                return;
            }

            AICritterSenseAlarmDetectFlags detectFlags = AICritterSenseAlarmDetectFlags.Heard;
            
            // The owner, resolved through any weapon to its holder, decides FirstHand, which is
            // set when the owner is also the instigator.
            if (soundInfo.owner != null && soundInfo.owner.TryFindEntity(out EntityBehaviour entity))
            {
                if (entity is WeaponEntity weapon && weapon.HasOwner)
                {
                    entity = weapon.Owner;
                }
                
                if (entity.gameObject == soundInfo.instigator)
                {
                    detectFlags |= AICritterSenseAlarmDetectFlags.FirstHand;
                }
                
                // A sound owned by a member of another alarm's group is ignored unless that alarm
                // holds a detection with FirstHand. This keeps an alarm fed only by second-hand
                // reports from passing on through sounds.
                if (entity.TryGetComponent(out AICritterSenseAlarmListener senseAlarmListener))
                {
                    if (senseAlarmListener.TryGetOwner(out AICritterSenseAlarm senseAlarm))
                    {
                        if (!senseAlarm.TryGetMostDetected(out _, AICritterSenseAlarmDetectFlags.FirstHand))
                        {
                            return;   
                        }
                    }
                }
            }
            
            if (soundInfo.instigator.TryFindEntity(out EntityBehaviour detectedEntity))
            {
                if (IsAlarmTarget(detectedEntity))
                {
                    // The attenuated level must still reach the minimum. Heard targets are then
                    // recorded at High regardless of distance.
                    if (GetSoundLevel(soundInfo.AILevelMin, soundInfo.AILevelMax, soundInfo.distance, soundInfo.height) >= (int)config.HearingConfig.MinSoundType)
                    {
                        UpdateDetectionInfo(detectedEntity, AICritterSenseAlarmDetectLevel.High, detectFlags);
                    
                        Wake();   
                    }   
                }
            }
        }

        /// <summary>
        /// Touch detections are recorded at High with FirstHand, and this path does not call Wake.
        /// </summary>
        public void OnSenseContact(EntityBehaviour entity)
        {
            if (!config.IsAllowedSense(AICritterSenseAlarmDetectFlags.Touched))
            {
                return;
            }
            
            if (entity == GameManager.Player && GameManager.Player.noTarget)
            {
                return;
            }
            
            const AICritterSenseAlarmDetectFlags detectFlags = AICritterSenseAlarmDetectFlags.Touched | AICritterSenseAlarmDetectFlags.FirstHand;
            
            if (IsAlarmTarget(entity))
            {
                UpdateDetectionInfo(entity, AICritterSenseAlarmDetectLevel.High, detectFlags);
            }
        }
        
        /// <summary>
        /// Fed by the group's damage event, so the damage instigator is treated as a touch contact.
        /// </summary>
        public void OnSenseHit(DamageEventInfo damageInfo)
        {
            if (damageInfo.instigator != null && damageInfo.instigator.TryFindEntity(out EntityBehaviour entity))
            {
                OnSenseContact(entity);
            }
        }
        
        public void OnGroupModified()
        {
            SetSenseContactListeners();
        }

        private void OnTriggerEnter(Collider other)
        {
            // Only colliders on SenseLayers that resolve to an entity are tracked. Wake resumes
            // updates that may have stopped while nothing was tracked.
            if (LayerHelper.Contains(config.SenseLayers, other.gameObject.layer))
            {
                if (other.TryFindEntity(out EntityBehaviour entity))
                {
                    AddTrackedEntity(entity);
                    
                    Wake();
                }
            }
        }
        
        private void OnTriggerExit(Collider other)
        {
            if (LayerHelper.Contains(config.SenseLayers, other.gameObject.layer))
            {
                if (other.TryFindEntity(out EntityBehaviour entity))
                {
                    // Leaving the trigger untracks the entity at once, which also drops a Seen
                    // detection.
                    RemoveTrackedEntity(entity);
                }
            }
        }
        
        protected override void OnPreDestroy()
        {
            base.OnPreDestroy();

            if (critterGroup)
            {
                critterGroup.OnGroupModified -= OnGroupModified;
                critterGroup.OnEntityTakeDamage -= OnSenseHit;
            }
        }
    }
}
