/*
 * Runs one AI's attack as a behaviour tree. BuildTree wires the private checks into two branches.
 * The first fires a single attack one unit ahead of the owner when there is no target. The second
 * handles a valid target: it waits out a start delay, attacks once line of sight has lasted long
 * enough and the combat component reports an attack in range, and otherwise moves toward the
 * target. Callers set the target, waypoint, offset, sequence, give-up time and free knowledge time
 * through the public setters. Saving keeps only the target's save id and the waypoint, and
 * LoadData rebuilds the rest through SetTarget.
 */
using UnityEngine;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.Saving;

namespace Elnevel.AI.Tasks
{
    [System.Serializable]
    public class AIAttackTask : AITask
    {
        /// <summary>
        /// Set by AttackNoTarget so the "InAttack" condition succeeds on later ticks and the
        /// no-target attack is started only once.
        /// </summary>
        bool inAttack = false;
        bool hasTarget = false;
        bool isTargetEntity = false;
        bool isPlayer = false;
        bool isOutOfReach = false;
        bool hasWaypoint = false;
        AITargetSize targetSize = AITargetSize.All;

        /// <summary>
        /// Loaded from config.DelayTime on every SetTarget and counted down by ShouldWait. While it
        /// is positive the owner neither attacks nor moves.
        /// </summary>
        float delayTimer = 0f;
        /// <summary>
        /// A negative value disables the give-up countdown. Zero or more enables it in both
        /// AttackHasNoTarget and CanAttackTarget.
        /// </summary>
        float taskDuration = -1f;
        float currentTaskDuration = 0f;
        /// <summary>
        /// Only used when positive, at the moment the give-up time runs out.
        /// </summary>
        float freeKnowledgeTime = 0f;

        bool hasLOS = false;
        /// <summary>
        /// Seconds the target has been in sight. It comes from the sense detection for tracked
        /// entities and is accumulated locally otherwise.
        /// </summary>
        float LOSTime = 0f;

        AIDistanceResult distanceResult;
        Vector3 targetPoint;
        /// <summary>
        /// Added to the aim point only when building the move goal in TryUpdateGoal; attacks still
        /// aim at the unshifted point.
        /// </summary>
        Vector3 goalOffset;
        AIMoveGoal moveGoal;
        AIPathInfo movePath;
        GameObject target;
        EntityBehaviour targetEntity;
        AIDetectInfo targetDetection;
        AIWaypointGoal waypointGoal;
        PropertyName combatSequenceId;
        AITargetTypes targetType;
        /// <summary>
        /// When set, it takes priority over config.Sequence for both branches. It is cleared after
        /// config.SequenceAttackCount attacks.
        /// </summary>
        AICombatSequence taskCreatorSequence;
        /// <summary>
        /// Counts attacks started with taskCreatorSequence. Nothing here resets it, so the count
        /// carries across later SetSequence calls.
        /// </summary>
        int amountOfSequenceAttacks;

        public AIAttackTask(AIAttackTaskConfig config, AIEntity ai) : base(config, ai)
        {
            moveGoal = default(AIMoveGoal);
        }

        public bool HasTarget => hasTarget;
        AIAttackTaskConfig config => GetConfiguration<AIAttackTaskConfig>();
        /// <summary>
        /// A task without a target has nothing worth restoring, so it is skipped by the save
        /// system.
        /// </summary>
        public override bool ShouldSave => hasTarget;

        struct StateData
        {
            public SaveObjectId targetId;
            public bool hasWaypoint;
            public AIWaypointGoal waypointGoal;
        }

        /// <summary>
        /// targetId stays at its default when the target has no save id. LoadData then falls back
        /// to the creator's target.
        /// </summary>
        public override object SaveData()
        {
            StateData state = new StateData();
            if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId targetId))
            {
                state.targetId = targetId;
            }

            state.hasWaypoint = false;
            if (hasWaypoint)
            {
                state.hasWaypoint = true;
                state.waypointGoal = waypointGoal;
            }

            return state;
        }

        /// <summary>
        /// Target lookup order is the saved id first, then creator.Target. If neither yields an
        /// object, the task is left without a target.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            StateData stateIn = (StateData)dataIn;
            target = null;
            if (SaveLoadManager.TryFindGameObject(stateIn.targetId, out GameObject savedTarget))
            {
                target = savedTarget;
            }
            else if (creator && creator.Target)
            {
                target = creator.Target;
            }

            if (target)
            {
                // SetTarget resets hasWaypoint to false, so the waypoint has to be restored after
                // this call, not before.
                SetTarget(target);
                if (stateIn.hasWaypoint)
                {
                    waypointGoal = stateIn.waypointGoal;
                    hasWaypoint = true;
                }
            }
        }

        /// <summary>
        /// The root selector tries the no-target branch first. When AttackHasNoTarget fails because
        /// a target exists, control falls to the target branch. Inside "InRange" the first success
        /// wins: waiting, then attacking, then moving toward the target with UpdateGoal.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder
                .Selector("HasTarget")
                    .Sequence("Attack with No Target")
                        .Condition("No Target", (t) => { return AttackHasNoTarget(); })
                        .Selector("TryAttack")
                            .Condition("InAttack", (t) => { return inAttack;  })
                            .Do("Attack", (t) => { return AttackNoTarget(); })
                        .End()
                    .End()
                    .Sequence("Attack with Target")
                        .Condition("TargetIsValid", (t) => { return IsTargetValid(); })
                        .Selector("InRange")
                            .Condition("Wait", (t) => { return ShouldWait(); })
                            .Sequence("TryAttack")
                                .Condition("CanAttack", (t) => { return CanAttackTarget(); })
                                .Do("Attack", (t) => { return AttackTarget();  })
                            .End()
                            .Do("UpdateGoal", (t) => { return TryUpdateGoal(); })
                        .End()
                    .End()
                .End()
                .Build();
        }

        /// <summary>
        /// Requires hasTarget as well. After AttackNoTarget the target field holds the owner
        /// itself, but this still returns false.
        /// </summary>
        public bool IsTarget(GameObject target)
        {
            return hasTarget && this.target == target;
        }

        /// <summary>
        /// Returns true only with no target and some sequence to attack with. Once the give-up time
        /// has accumulated, it completes the task instead. For example, with taskDuration 2 and 0.5
        /// s ticks, the fourth tick finishes it.
        /// </summary>
        public bool AttackHasNoTarget()
        {
            // check for no target duration
            if (!hasTarget && taskDuration >= 0f)
            {
                currentTaskDuration += deltaTime;
                if (currentTaskDuration >= taskDuration)
                {
                    if (freeKnowledgeTime > 0f)
                    {
                        owner.Sense.AddFreeKnowledgeTime(freeKnowledgeTime);
                        owner.Sense.CreateFreeKnowledgeDetection(target, AIDetectLevel.Moderate);
                    }
                    hasCompleted = true;
                    OnCompleteEvent();
                    return false;
                }
            }

            if (hasTarget)
            {
                return false;
            }

            // Without either sequence there is nothing to attack with, so the no-target branch
            // fails.
            if (config.Sequence == null && taskCreatorSequence == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aims one unit along the owner's forward direction. taskCreatorSequence is preferred over
        /// the configured sequence.
        /// </summary>
        public TaskTreeStatus AttackNoTarget()
        {
            Vector3 position = owner.Position + owner.ForwardDirection;
            // The owner stands in as the target so later code has a non-null object. hasTarget
            // stays false.
            target = owner.gameObject;
            AICombatSequence attackSequence = taskCreatorSequence != null ? taskCreatorSequence : config.Sequence;
            owner.Combat.StartAttack(owner.gameObject, position, attackSequence, false);
            inAttack = true;
            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// A null target clears hasTarget. Otherwise the type defaults to Object and the size to
        /// All, and both are refined only for entities (the size only when the entity has a
        /// mobility component).
        /// </summary>
        public void SetTarget(GameObject target)
        {
            this.target = target;
            if (target)
            {
                isTargetEntity = target.TryFindEntity(out targetEntity);
                targetType = AITargetTypes.Object;
                targetSize = AITargetSize.All;
                if (isTargetEntity)
                {
                    targetType = owner.Targeting.GetTargetType(targetEntity);
                    if (targetEntity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                    {
                        targetSize = mobility.TargetSize;
                    }
                }
                hasTarget = true;
            }
            else
            {
                hasTarget = false;
            }

            // Each retarget restarts the start delay and drops any waypoint. The two-argument
            // overload re-adds one afterwards.
            delayTimer = config.DelayTime;
            hasWaypoint = false;
        }

        /// <summary>
        /// The waypoint becomes a one-point goal. Its position replaces the target's aim point for
        /// range checks, attacks and movement.
        /// </summary>
        public void SetTarget(GameObject target, AIWaypoint waypoint)
        {
            SetTarget(target);
            if (waypoint)
            {
                waypointGoal = new AIWaypointGoal(1)
                {
                    position = waypoint.Position,
                    forward = waypoint.Forward,
                    direction = 1,
                    waitTime = 0f,
                    completed = false
                };
                hasWaypoint = true;
            }
            else
            {
                hasWaypoint = false;
            }
        }

        public void SetOffset(Vector3 offset)
        {
            goalOffset = offset;
        }

        public void SetSequence(AICombatSequence sequence)
        {
            taskCreatorSequence = sequence;
        }

        public void SetTimeUntilGiveUpAttack(float time)
        {
            taskDuration = time;
        }

        public void SetFreeKnowledgeTime(float time)
        {
            freeKnowledgeTime = time;
        }

        /// <summary>
        /// Non-entity targets, and entities without a health component, stay valid for as long as
        /// hasTarget is set. Only a dead entity or a player with noTarget completes the task.
        /// </summary>
        private bool IsTargetValid()
        {
            if (hasTarget)
            {
                if (isTargetEntity && targetEntity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                {
                    if (health.IsDead)
                    {
                        hasCompleted = true;
                        OnCompleteEvent();
                        return false;
                    }
                    
                    if (targetEntity is PlayerEntity player)
                    {
                        if (player.noTarget)
                        {
                            hasCompleted = true;
                            OnCompleteEvent();
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returning true makes the "InRange" selector succeed on that tick, so no attack or move
        /// goal is issued during the delay.
        /// </summary>
        private bool ShouldWait()
        {
            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;
                return true;
            }
            return false;
        }

        // Can we see our target and are they in range
        bool CanAttackTarget()
        {
            // Do this every frame so the completion can still happen
            bool hasLOS = false;
            // Tracked entities reuse the sense detection's LOS flag and time. Everything else
            // casts a sightline every tick and keeps its own timer, which resets to zero whenever
            // sight is lost.
            if (isTargetEntity && owner.Sense.TryGetDetection(target, out targetDetection))
            {
                hasLOS = targetDetection.LOS;
                LOSTime = targetDetection.LOSTime;
            }
            else
            {
                hasLOS = owner.Sense.CastSightline(target.transform.position, false);
                if (hasLOS)
                {
                    LOSTime += deltaTime;
                }
                else
                {
                    LOSTime = 0f;
                }
            }

            // If the task has a duration, with no attacks, count down.
            // Once the duration has been collected, complete the task. (We ignore the LOSTime).
            if (taskDuration >= 0f)
            {
                // Time only adds up while out of sight and is never reset when sight returns. With
                // taskDuration 5, hiding 3 s, being seen, then hiding 2 s more completes the task.
                if (!hasLOS)
                {
                    currentTaskDuration += deltaTime;
                }
                if (currentTaskDuration >= taskDuration)
                {
                    if (freeKnowledgeTime > 0f)
                    {
                        owner.Sense.AddFreeKnowledgeTime(freeKnowledgeTime);
                        owner.Sense.CreateFreeKnowledgeDetection(target, AIDetectLevel.Moderate);
                    }
                    hasCompleted = true;
                    OnCompleteEvent();
                    return false;
                }
            }

            // Below the configured LOS time the check fails, and the tree falls through to
            // UpdateGoal, so the owner keeps moving toward the target.
            if (LOSTime >= config.LOSTime)
            {
                // Get the position of the target
                Vector3 targetPoint = hasWaypoint ? waypointGoal.position : AimHandler.GetAimTarget(target);
                float distanceXZ = MathHelper.DistanceXZ(owner.Position, targetPoint);
                float distanceY = MathHelper.DistanceY(owner.Position, targetPoint);
                owner.Combat.InAttackRangeMax(distanceXZ, distanceY);
                // Motion paths need a mobility component that can move and the owner not in turret
                // mode. The same rule is repeated in AttackTarget and TryUpdateGoal.
                bool canUseMotionPaths = owner.HasComponent(AIComponentFlags.Mobility) && owner.Mobility.CanMove && !owner.Think.TurretMode;
                AIDistanceResult result = owner.Combat.GetAttacksInRange(target, targetPoint, targetSize, targetType, LOSTime, canUseMotionPaths, AIMotionPathableFlags.All, 0f);
                // Equal or Closer counts as in range. Any other distance result lets the selector
                // move on to UpdateGoal.
                return result == AIDistanceResult.Equal || result == AIDistanceResult.Closer;
            }
            return false;
        }

        /// <summary>
        /// Always returns Running, so the tree keeps reporting Running while attacking. A new
        /// attack is started only when the combat component is not already in an action.
        /// </summary>
        TaskTreeStatus AttackTarget()
        {
            if (!owner.Combat.InAction)
            {
                // Choose between the AttackInRange and the Direction Attacks
                Vector3 targetPoint = hasWaypoint ? waypointGoal.position : AimHandler.GetAimTarget(target);
                bool canUseMotionPaths = owner.HasComponent(AIComponentFlags.Mobility) && owner.Mobility.CanMove && !owner.Think.TurretMode;
                owner.Combat.GetAttacksInRange(target, targetPoint, targetSize, targetType, 1f, canUseMotionPaths, AIMotionPathableFlags.All, 0f);

                // Attack the target
                if (hasWaypoint)
                {
                    if (taskCreatorSequence != null)
                    {
                        owner.Combat.StartAttack(target, targetPoint, taskCreatorSequence);
                    }
                    else
                    {
                        owner.Combat.StartAttack(targetPoint);
                    }
                }
                else
                {
                    if (taskCreatorSequence != null)
                    {
                        owner.Combat.StartAttack(target, taskCreatorSequence);
                    }
                    else
                    {
                        owner.Combat.StartAttack(target);
                    }
                }

                // If we had a sequence and it had an attack count, then increment it.
                if (taskCreatorSequence != null && config.SequenceAttackCount != -1f)
                {
                    // With a SequenceAttackCount of 3, three attacks use the creator's sequence.
                    // Once the count reaches 3 the sequence is dropped, and the fourth attack uses
                    // the default StartAttack overload. A count of -1 keeps the sequence
                    // indefinitely.
                    amountOfSequenceAttacks++;
                    // If we have collected all the sequences, clear the task sequence
                    if (amountOfSequenceAttacks >= config.SequenceAttackCount)
                    {
                        taskCreatorSequence = null;
                    }
                }
            }

            return TaskTreeStatus.Running;
        }

        /// <summary>
        /// Reached when not waiting and the attack check failed. It rebuilds the move goal from
        /// scratch every tick.
        /// </summary>
        TaskTreeStatus TryUpdateGoal()
        {
            bool canUseMotionPaths = owner.HasComponent(AIComponentFlags.Mobility) && owner.Mobility.CanMove && !owner.Think.TurretMode;
            Vector3 targetPoint = hasWaypoint ? waypointGoal.position : AimHandler.GetAimTarget(target);
            // The offset moves only the destination, including a waypoint destination. Attacks and
            // range checks ignore it.
            targetPoint += goalOffset;
            
            moveGoal.Clear();
            if (canUseMotionPaths)
            {
                bool pathSuccess = owner.Mobility.TryCreatePath(targetPoint, out movePath);
                // Squared distances are compared, so no square root is needed. With a stopping
                // distance of 1, a point 0.9 units away counts as reached.
                bool atDestination = Vector3.SqrMagnitude(targetPoint - owner.Position) < owner.Mobility.StoppingDistanceSq;
                if (pathSuccess)
                {
                    if (atDestination)
                    {
                        moveGoal.speed = AIMoveSpeedType.Stopped;
                        // A target that has never been seen (LOSTime 0) keeps the facing
                        // direction. Otherwise the owner turns to the target point.
                        moveGoal.face.faceType = LOSTime <= 0f ? AIFaceType.FaceDirection : AIFaceType.SetPosition;
                        moveGoal.face.target = targetPoint;
                    }
                    else
                    {
                        moveGoal.speed = AIMoveSpeedType.Fast;
                        moveGoal.face.faceType = AIFaceType.MoveDirection;
                    }
                    // If path creation fails, the goal keeps only the target set below, with the
                    // speed and facing left as cleared.
                    moveGoal.path = movePath;
                }
            }
            else
            {
                // An owner that cannot move stops and turns to face the point instead.
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.face.faceType = LOSTime <= 0f ? AIFaceType.FaceDirection : AIFaceType.SetPosition;
                moveGoal.face.target = targetPoint;
            }
            // Submitted on every call, so the owner's move goal always tracks the latest target
            // point.
            moveGoal.target = targetPoint;
            owner.Mobility.SetMoveGoal(moveGoal);
            return TaskTreeStatus.Running;
        }
    }
}
