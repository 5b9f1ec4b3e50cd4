/*
 * Drives a sniper AI through a task tree rebuilt by BuildTree and ticked by the base AITask. A
 * gate on the owner's movement leads to a selector that prefers a combat branch over an alert
 * branch. The combat branch keeps a valid target, initializes sniping once, then each tick faces
 * the target, chooses crouch or stand, tracks line of sight and counts down timers by deltaTime
 * before starting attacks. When no combat target remains, the alert branch reacts to the most
 * detected enemy with animations, vocal cues and facing. Both branches share the target, moveGoal
 * and crouch fields, and the timers are saved while sniping. AIWakeTask sets the owner
 * GameObject's active state from its activate field.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Animation;

namespace Elnevel.AI.Tasks
{
    [System.Serializable]
    public class AISniperTask : AITask
    {
        public AISniperTask(AISniperConfig config, AIEntity ai) : base(config, ai) { }

        /// <summary>
        /// Fetched through GetConfiguration on every access, typed as the sniper configuration.
        /// </summary>
        private AISniperConfig config => GetConfiguration<AISniperConfig>();
        /// <summary>
        /// Compared with targetLostTimer, so it is in deltaTime units. UpdateSniping also passes it
        /// as the attack delay added whenever crouch state changes.
        /// </summary>
        private const float targetLostStandThreshold = 2;
        /// <summary>
        /// While forceStandTimer counts down from this value, ShouldCrouch returns false.
        /// </summary>
        private const float forceStandTime = 10;

        /// <summary>
        /// Snapshot written by SaveData. forceStandTimer, target and alert state are not in it, so
        /// they start from their defaults after a load.
        /// </summary>
        private class StateData
        {
            public float attackTimer;
            public float delayTimer;
            public float targetLostTimer;
            public float cueCooldownTimer;
            public bool isCrouching;
        }

        #region Init
        private AIMoveGoal moveGoal;
        private AIDetectInfo detectionInfo;
        private GameObject target;

        /// <summary>
        /// Set by InitializeSniping or LoadData and cleared only by ExitSniping. It decides
        /// ShouldSave and whether the Initialize step is skipped.
        /// </summary>
        private bool isSniping;
        private bool isCrouching;
        private float attackTimer;
        private float delayTimer;
        private float targetLostTimer;
        private float cueCooldownTimer;
        
        /// <summary>
        /// The three squared ranges are computed once in OnCreated so that comparisons can use
        /// SqrMagnitude without a square root.
        /// </summary>
        private float targetDistanceMaxSq;
        private float targetMeleeDistanceMaxSq;
        private float crouchingRangeMinSq;
        private float forceStandTimer;
        private bool isAlert;
        /// <summary>
        /// Set only for Low and Moderate contact in InitializeAlert; for any other level it keeps
        /// its previous value.
        /// </summary>
        private float forgivenessTimer;
        private float lastContactTime;
        private AIDetectLevel contactLevel;

        public override bool ShouldSave => isSniping;

        public override object SaveData() => new StateData()
        {
            attackTimer = attackTimer,
            delayTimer = delayTimer,
            targetLostTimer = targetLostTimer,
            cueCooldownTimer = cueCooldownTimer,
            isCrouching = isCrouching
        };
        /// <summary>
        /// A plain cast, so any object that is not StateData throws, and null fails on the first
        /// field read. Only the crouched animation flag is restored; no Crouch_Enter clip is
        /// replayed.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;
            // Marking sniping as active makes the tree's IsSniping condition pass, so
            // InitializeSniping is not run again after a load.
            isSniping = true;
            attackTimer = data.attackTimer;
            delayTimer = data.delayTimer;
            targetLostTimer = data.targetLostTimer;
            cueCooldownTimer = data.cueCooldownTimer;
            isCrouching = data.isCrouching;

            if (config.EnterCrouching && isCrouching && owner.HasAIModel)
                owner.Model.SetAnimationCrouched(true);
        }

        /// <summary>
        /// The moveGoal speed stays Stopped, so this task's own facing goals never trip the
        /// RequireImmobile check in CanSnipe. The config ranges are read once here, and later
        /// config changes do not reach the squared fields.
        /// </summary>
        protected override void OnCreated()
        {
            moveGoal = new AIMoveGoal() { speed = AIMoveSpeedType.Stopped };

            targetDistanceMaxSq = Mathf.Pow(config.TargetDistanceMax, 2);
            targetMeleeDistanceMaxSq = Mathf.Pow(config.MeleeRangeMax, 2);
            crouchingRangeMinSq = Mathf.Pow(config.CrouchingRangeMin, 2);
        }
        #endregion

        /// <summary>
        /// The outer sequence stops when CanSnipe fails. Otherwise the selector tries Combat and
        /// only falls to Alert when Combat fails, so while Combat returns Running during the exit
        /// delay, Alert does not run.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder.Sequence("Task")
                .Do("CanSnipe", t => CanSnipe())
                .Selector("Snipe")
                    .Sequence("Combat")
                        .Do("HasCombatTarget", t => HasCombatTarget())
                        .Selector("Initialized")
                            .Condition("IsSniping", t => isSniping)
                            .Do("Initialize", t => InitializeSniping())
                        .End()
                        .Do("Update", t => UpdateSniping())
                    .End()
                    .Sequence("Alert")
                        .Do("HasAlertTarget", t => HasAlertTarget())
                        .Do("Update", t => UpdateAlert())
                    .End()
                .End()
                .End()
            .Build();
        }

        /// <summary>
        /// Fails only when RequireImmobile is set and the owner is moving toward an unreached goal
        /// at a speed other than Stopped. A missing Mobility component lets it pass.
        /// </summary>
        private TaskTreeStatus CanSnipe()
        {
            if (config.RequireImmobile && owner.Mobility && owner.Mobility.HasGoal
                && owner.Mobility.MoveGoal.speed != AIMoveSpeedType.Stopped
                && !owner.Mobility.HasReachedGoal)
                return TaskTreeStatus.Failure;

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Keeps target fresh while targeting holds a valid target. Once it does not, the exit runs
        /// over several ticks: the first tick clears target and sets delayTimer, later ticks return
        /// Running while delayTimer is above zero, and the tick after it reaches zero calls
        /// ExitSniping and fails. For example, ExitDelay 1 with deltaTime 0.5 gives Running,
        /// Running, then Failure.
        /// </summary>
        private TaskTreeStatus HasCombatTarget()
        {
            bool hasTarget = false;
            if (owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget)
            {
                GameObject newTarget = owner.Targeting.GetTarget();
                if (IsValidTarget(newTarget))
                {
                    target = newTarget;
                    hasTarget = true;
                }
            }

            if (hasTarget)
                return TaskTreeStatus.Success;

            if (isSniping)
            {
                // target is null after StartExitSniping, so the delay is set only on the first
                // tick of the exit.
                if (target) StartExitSniping();

                // Do this after because the combat system may want to use the exit cue
                if (delayTimer > 0)
                {
                    delayTimer -= deltaTime;
                    return TaskTreeStatus.Running;
                }

                ExitSniping();
            }

            return TaskTreeStatus.Failure;
        }

        /// <summary>
        /// Rejects targets beyond TargetDistanceMax in 3D. For entities it also rejects a target
        /// when the size mask or the relationship mask shares no bit with the config. Objects with
        /// no entity pass on distance alone.
        /// </summary>
        private bool IsValidTarget(GameObject target)
        {
            if (Vector3.SqrMagnitude(owner.Position - target.transform.position) > targetDistanceMaxSq)
                return false;

            if (target.TryFindEntity(out EntityBehaviour entity))
            {
                if (entity is AIEntity ai && ai.HasComponent(AIComponentFlags.Mobility)
                    && (ai.Mobility.TargetSize & config.TargetSize) == 0)
                    return false;

                if ((owner.GetRelationship(entity) & config.RelationType) == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the target again from Targeting. A crouch at start adds StartDelay to attackTimer,
        /// which holds back the first shot.
        /// </summary>
        private TaskTreeStatus InitializeSniping()
        {
            target = owner.Targeting.GetTarget();

            bool startedByPlayer = target.TryFindEntity(out EntityBehaviour entity)
                && entity is Players.PlayerEntity;

            if (ShouldCrouch(target))
                SetCrouching(true, config.StartDelay);

            if (owner.HasComponent(AIComponentFlags.Sound))
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Combat_Sniper, EntitySoundChannels.Vocal, target);

            isSniping = true;
            return TaskTreeStatus.Success;
        }
        /// <summary>
        /// Order matters. The crouch decision is made before the line-of-sight timers update, so a
        /// forced stand takes effect on the next tick. Timers tick before the attack-cooldown early
        /// return, so they keep running during the cooldown.
        /// </summary>
        private TaskTreeStatus UpdateSniping()
        {
            // Combat

            bool hasCombat = owner.HasComponent(AIComponentFlags.Combat);
            AIDetectInfo detectInfo = null;
            bool hasDetection = false;

            if (owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.TryGetDetection(target, out detectInfo))
                hasDetection = true;

            // Face target
            if (owner.HasComponent(AIComponentFlags.Mobility))
            {
                moveGoal.face = new AIFaceGoal(AIFaceType.SetPosition, target.transform.position);
                // Facing uses the Stopped move goal with a low speed modifier, so the owner turns
                // in place.
                moveGoal.speedMod = 0.1f;
                owner.Mobility.SetMoveGoal(moveGoal);
            }

            // Posture only changes while the combat component is not acting. Each real change adds
            // targetLostStandThreshold to attackTimer.
            if (hasCombat && !owner.Combat.InAction)
            {
                bool shouldCrouch = ShouldCrouch(target);
                SetCrouching(shouldCrouch, targetLostStandThreshold);
            }

            // targetLostTimer grows while line of sight is lost and resets when it returns. Past
            // the threshold, forceStandTimer is set back to forceStandTime on every tick, so it
            // only starts counting down once sight returns.
            if (config.RequireLOS && hasDetection)
            {
                if (!detectInfo.LOS) targetLostTimer += deltaTime;
                else targetLostTimer = 0;

                if (targetLostTimer > targetLostStandThreshold)
                    forceStandTimer = forceStandTime;
            }

            if (cueCooldownTimer > 0)
                cueCooldownTimer -= deltaTime;

            if (forceStandTimer > 0)
                forceStandTimer -= deltaTime;

            // While the cooldown runs, the attack section is skipped but the branch still
            // succeeds.
            if (attackTimer > 0)
            {
                attackTimer -= deltaTime;
                return TaskTreeStatus.Success;
            }

            // Attack
            if (hasCombat && config.AttackSequence)
            {
                bool attack = true;

                float intervalTime = config.Cooldown;
                AICombatSequence sequence = isCrouching ? config.CrouchAttackSequence : config.AttackSequence;

                if (config.MeleeSequence)
                {
                    // Inside MeleeRangeMax, measured in 3D, the melee sequence and its cooldown
                    // replace the ranged ones.
                    if (Vector3.SqrMagnitude(owner.Position - target.transform.position) < targetMeleeDistanceMaxSq)
                    {
                        intervalTime = config.MeleeCooldown;
                        sequence = config.MeleeSequence;
                    }
                }

                // Skip attacks if the target is out of sight 
                if (config.RequireLOS && hasDetection)
                {
                    attack = detectInfo.LOS;

                    // The out-of-reach cue needs sight lost for longer than TargetLostCueDelay and
                    // an expired cue cooldown. For example, a delay of 1 and a cooldown of 5 gives
                    // one cue after 1 unit of lost sight and at most one every 5 units after that.
                    if (!detectInfo.LOS && cueCooldownTimer <= 0 && targetLostTimer > config.TargetLostCueDelay
                        && owner.HasComponent(AIComponentFlags.Sound))
                    {
                        owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Combat_TargetOutOfReach, EntitySoundChannels.Vocal, target);
                        cueCooldownTimer = config.TargetLostCueCooldown;
                    }
                }

                // attackTimer is set only when an attack actually starts. If combat is busy, the
                // attack is retried on the next tick.
                if (attack && !owner.Combat.InAction)
                {
                    owner.Combat.StartAttack(target, sequence);
                    attackTimer = intervalTime;
                }
            }

            return TaskTreeStatus.Success;
        }

        private void StartExitSniping()
        {
            delayTimer = config.ExitDelay;
            target = null;
        }
        /// <summary>
        /// SetCrouching(false) sets forceStandTimer, and the reset below then clears it. When
        /// reached from HasCombatTarget, target is already null as the cue plays.
        /// </summary>
        public void ExitSniping()
        {
            if (isCrouching)
                SetCrouching(false, 0);

            if (owner.HasComponent(AIComponentFlags.Sound))
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_AlertZero, EntitySoundChannels.Vocal, target);

            attackTimer = 0;
            forceStandTimer = 0;
            isSniping = false;
            target = null;
        }

        /// <summary>
        /// Succeeds only for a valid most-detected enemy whose detection level is above zero, and
        /// stores its info for UpdateAlert. On failure an active alert is ended.
        /// </summary>
        private TaskTreeStatus HasAlertTarget()
        {
            if (owner.HasComponent(AIComponentFlags.Sense)
                && owner.Sense.TryGetMostDetected(AIDetectSortFlags.Enemy, 5, out AIDetectInfo info))
            {
                GameObject newTarget = info.target;
                if (IsValidTarget(newTarget))
                {
                    if (info.level > 0)
                    {
                        target = newTarget;
                        detectionInfo = info;

                        return TaskTreeStatus.Success;
                    }
                }
            }

            if (isAlert)
                ExitAlert();

            return TaskTreeStatus.Failure;
        }
        /// <summary>
        /// The first tick only initializes the alert. Facing starts on the next tick.
        /// </summary>
        private TaskTreeStatus UpdateAlert()
        {
            if (!isAlert)
            {
                InitializeAlert();
                return TaskTreeStatus.Success;
            }

            // The decrement stops once the timer is at or below zero. ShouldFaceAlertTarget needs
            // it strictly below zero: 0.3 with deltaTime 0.5 ends at -0.2 and enables facing,
            // while exactly 0 does not.
            if (forgivenessTimer > 0)
                forgivenessTimer -= deltaTime;

            // Face target
            if (ShouldFaceAlertTarget(detectionInfo) && owner.HasComponent(AIComponentFlags.Mobility))
            {
                moveGoal.face = new AIFaceGoal(AIFaceType.SetPosition, detectionInfo.lastPosition);
                moveGoal.speedMod = 0.1f;
                owner.Mobility.SetMoveGoal(moveGoal);
            }

            // Updated after the facing check, so newContact compares against the contact time from
            // the previous tick.
            lastContactTime = detectionInfo.contactTime;
            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Search_Enter plays only above Low contact. It blends additively when the grip layer id
        /// is 0 and overrides otherwise. The vocal cue prefers Vocal_Search_Enter and otherwise
        /// asks Sense for an alert cue, passing 0 above Low and 1 otherwise.
        /// </summary>
        private void InitializeAlert()
        {
            contactLevel = detectionInfo.level;
            lastContactTime = detectionInfo.contactTime;

            if (owner.Model)
            {
                if (contactLevel > AIDetectLevel.Low)
                {
                    int lastGripLayerId = owner.Model.GetGripLayerId();
                    AnimationPlayParameters playParameters = owner.Model.GetAnimationParams();
                    playParameters.animationId = AIAnimationIDs.Search_Enter;
                    playParameters.layerIdFlags = (int)AIAnimationLayerFlags.Grip;
                    playParameters.layerBlendMode = lastGripLayerId == 0 ? AnimationBlendLayerMode.Additive : AnimationBlendLayerMode.Override;
                    playParameters.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                    owner.Model.PlayAnimation(playParameters);
                    playParameters.Clear();
                }

                owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Alert);
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
            }

            EntitySoundCueParams cueParams = EntitySoundCueParams.Vocal;

            if (owner.HasComponent(AIComponentFlags.Sound) && owner.Sounds.HasSoundCue(AISoundCues.Vocal_Search_Enter))
                cueParams.SetSoundCueId(AISoundCues.Vocal_Search_Enter);
            else cueParams.SetSoundCueId(owner.Sense.GetAlertCue(detectionInfo, contactLevel > AIDetectLevel.Low ? 0 : 1));

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(cueParams, target);
                owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Alerted, EntitySoundChannels.Ambient);
            }

            switch (contactLevel)
            {
                case AIDetectLevel.Low: forgivenessTimer = config.LowDetectForgivenessTime; break;
                case AIDetectLevel.Moderate: forgivenessTimer = config.ModerateDetectForgivenessTime; break;
            }

            isAlert = true;
        }
        /// <summary>
        /// Facing happens at High or above, on new contact once forgiveness has run out, or when
        /// the level has risen above the level at alert start.
        /// </summary>
        private bool ShouldFaceAlertTarget(AIDetectInfo detectionInfo)
        {
            AIDetectLevel level = detectionInfo.level;
            bool newContact = detectionInfo.contactTime > lastContactTime;

            if (level >= AIDetectLevel.High) return true;
            if (forgivenessTimer < 0 & newContact) return true;
            if (level > contactLevel) return true;

            return false;
        }
        private void ExitAlert()
        {
            isAlert = false;

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_AlertZero, EntitySoundChannels.Vocal);
                owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
            }

            if (owner.Model)
            {
                owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Idle);
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Default);
            }
        }

        /// <summary>
        /// Crouching is refused when it is disabled, when a stand is forced, or when the target is
        /// within CrouchingRangeMin on the horizontal plane. Otherwise the direction to the target
        /// is projected onto the plane normal to the owner's right axis, and the signed angle to
        /// the owner's forward about that axis must be at least CrouchingAngleMin.
        /// </summary>
        private bool ShouldCrouch(GameObject target)
        {
            if (!config.EnterCrouching) return false;
            if (forceStandTimer > 0) return false;

            // Too close
            Vector3 myPos = owner.Position;
            myPos.y = 0;

            Vector3 targetPos = target.transform.position;
            targetPos.y = 0;

            if ((myPos - targetPos).sqrMagnitude < crouchingRangeMinSq) return false;

            // Angle is too small
            targetPos = target.transform.position;
            Vector3 direction = (targetPos - owner.Position).normalized;
            Vector3 vertical = direction;
            Vector3 forward = owner.Transform.forward;
            Vector3 right = owner.Transform.right;
            vertical.y = 0;
            vertical.Normalize();

            Vector3 angleCheck = Vector3.ProjectOnPlane(direction, right);
            angleCheck.Normalize();

            float angle = Vector3.SignedAngle(angleCheck, forward, right);
            if (angle < config.CrouchingAngleMin) return false;

            return true;
        }
        /// <summary>
        /// Does nothing when the posture already matches, crouching is disabled or there is no AI
        /// model, so attackDelay is added only on a real change. Standing up starts
        /// forceStandTimer, which blocks crouching again for forceStandTime.
        /// </summary>
        private void SetCrouching(bool crouching, float attackDelay)
        {
            if (crouching == isCrouching || !config.EnterCrouching || !owner.HasAIModel) return;

            owner.Model.SetAnimationCrouched(crouching);
            AnimationPlayParameters playParams = owner.Model.GetAnimationParams();

            if (crouching)
            {
                playParams.animationId = AIAnimationIDs.Crouch_Enter;
                playParams.layerIdFlags = (int)AIAnimationLayerFlags.Grip;
                playParams.layerBlendMode = AnimationBlendLayerMode.Additive;
                playParams.orderFlags = AnimationOrderFlags.Queue;
                playParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                owner.Model.PlayAnimation(playParams);
                playParams.Clear();

                isCrouching = true;
            }
            else
            {
                playParams.animationId = AIAnimationIDs.Crouch_Exit;
                playParams.layerBlendMode = AnimationBlendLayerMode.Additive;
                playParams.layerIdFlags = (int)AIAnimationLayerFlags.Grip;
                playParams.orderFlags = AnimationOrderFlags.Queue;
                playParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                owner.Model.PlayAnimation(playParams);
                playParams.Clear();

                isCrouching = false;
                forceStandTimer = forceStandTime;
            }

            attackTimer += attackDelay;
        }
    }

    /// <summary>
    /// Activate applies the activate field to the owner GameObject and always succeeds. IsActivated
    /// reports the object's own active flag.
    /// </summary>
    [System.Serializable]
    public class AIWakeTask : AITask
    {
        public AIWakeTask(AITaskConfig config, AIEntity ai) : base(config, ai) { }

        public enum WakeType
        {
            None,
            Wake,
            Sleep
        }

        public bool activate;
        public WakeType wakeType;

        #region Init
        private bool IsActivated() => owner.gameObject.activeSelf;
        
        public TaskTreeStatus Activate()
        {
            owner.gameObject.SetActive(activate);
            return TaskTreeStatus.Success;
        }
        #endregion
    }
}
