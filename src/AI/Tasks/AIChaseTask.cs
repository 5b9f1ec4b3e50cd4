/*
 * Runs an AI entity's chase-and-attack behaviour as a task-tree branch. The built tree calls
 * HasTarget every tick, then calls InitializeChase until it succeeds, then calls UpdateChase.
 * HasTarget decides whether the chase goes on, starts the hidden-target countdown, and calls
 * Complete when the target is lost. InitializeChase cancels other behaviours, points the AI at the
 * target and plays the entry sequence. UpdateChase counts down the shared timers and finds where
 * the target is. It may fire a random move action, and otherwise lets TryUpdateGoal rewrite the
 * shared moveGoal and pathableFlags, which then drive attack selection and the out-of-reach cue.
 * Dead targets take the SetGoalToTarget corpse path, and SaveData and LoadData carry the timers
 * and the nested attack task across a save.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Animation;
using Elnevel.Players;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;

namespace Elnevel.AI.Tasks
{
    [System.Serializable]
    public class AIChaseTask : AITask
    {
        /// <summary>
        /// Search time in seconds. When an interrupted search has run at least this long, the
        /// target react cue is looked up as a reaction.
        /// </summary>
        private const float searchCueTime         = 10f;
        private const float wallClearanceDistance = 3.5f;
        private const float outOfReachDistance    = 5.0f;
        private const float outOfReachDistanceSq  = outOfReachDistance * outOfReachDistance;
        private const float outOfReachTime        = 5.5f;
        /// <summary>
        /// Seconds that outOfReachTimer must build up before the out-of-reach vocal cue may play.
        /// </summary>
        private const float outOfReachCueTime     = 1.5f;
        /// <summary>
        /// Seconds loaded into outOfReachCueTimer after the out-of-reach cue plays, so the cue
        /// cannot repeat for that long.
        /// </summary>
        private const float outOfReachCooldown    = 15f;
        /// <summary>
        /// Height added to the goal before GetPointNearCenter searches around it, so the search
        /// starts above the target's position.
        /// </summary>
        private const float goalOffsetHeight      = 2.5f;

        /// <summary>
        /// Shared transition settings used as both the enter and the exit transition of the
        /// Combat_Enter animation.
        /// </summary>
        private static readonly AnimationPlayableTransitionParams animationTransition = new AnimationPlayableTransitionParams(true, 0.15f, true);

        /// <summary>
        /// Resolved through GetConfiguration on every access, so UpdateChase copies it into a local
        /// once per tick.
        /// </summary>
        private AIChaseTaskConfig config => GetConfiguration<AIChaseTaskConfig>();

        /// <summary>
        /// Navigation agent type passed to every SetMoveGoal call. It is reset to
        /// AIManager.NullNavID, then set to the target AI's agent type or to AIManager.PlayerNavID.
        /// </summary>
        private int                       targetAgentID                 = -2;
        private bool                      inAttack                      = false;
        /// <summary>
        /// Holds the previous tick's inAttack. TryUpdateGoal reads it so the goal is refreshed on
        /// the first tick after an attack ends, even while delayTimer or the goal flags would hold
        /// it.
        /// </summary>
        private bool                      wasAttacking                  = false;
        /// <summary>
        /// Set by InitializeChase and cleared by HasTarget. It gates the Initialize node, decides
        /// ShouldSave, and decides whether losing the target calls Complete.
        /// </summary>
        private bool                      isChasing                     = false;
        /// <summary>
        /// Allows one out-of-reach cue per unreachable spell. It is cleared when the cue plays and
        /// set again once the target can be reached.
        /// </summary>
        private bool                      canPlayOutOfReachCue          = false;
        private bool                      canPlayTargetHiddenCue        = false;
        /// <summary>
        /// Set once the kill sequence has been tried on a dead target. After that, the sequence
        /// restarts only when combat is not already in an action.
        /// </summary>
        private bool                      inCorpseSequence              = false;
        /// <summary>
        /// Set when the target cannot be reached, is not in sight, and the configuration allows
        /// returning to the leash. It stays set until a path to the target shows up again.
        /// </summary>
        private bool                      returningToLeash              = false;
        /// <summary>
        /// Seconds during which goal updates and attacks are held and the AI stands still. It is
        /// added to, not assigned: config.Delay plus EntryDelay, for example 0.5 + 1.0 = 1.5
        /// seconds.
        /// </summary>
        private float                     delayTimer                    = 0f;
        private float                     goalTimer                     = 0f;
        /// <summary>
        /// Starts at 0, so the first OnTimer check fires at once. After that it holds
        /// config.GoalUpdateTime.
        /// </summary>
        private float                     goalTime                      = 0f;
        /// <summary>
        /// Counts down from WaitAfterHiddenTime once the target hides. Any value above zero means
        /// the target is treated as hidden.
        /// </summary>
        private float                     hiddenTimer                   = 0f;
        /// <summary>
        /// Value that hiddenTimer must drop below before the hidden cue plays. For example,
        /// WaitAfterHiddenTime 8 and TargetHiddenCueDelay 2 give 6, so the cue plays 2 seconds
        /// after the target hides.
        /// </summary>
        private float                     hiddenCueDelayTime            = 0f;
        private float                     moveActionCooldownTimer       = 0f;
        /// <summary>
        /// Seconds the target has been unreachable in a row. Combat attack selection reads it, and
        /// the out-of-reach cue is timed from it.
        /// </summary>
        private float                     outOfReachTimer               = 0f;
        private float                     outOfReachCueTimer            = 0f;
        private float                     lastPathLength                = 0f;
        private int                       hintPositionIndex             = 0;
        /// <summary>
        /// Current chase goal. It carries over between ticks and changes only when a goal update
        /// passes, or when the leash logic overrides it.
        /// </summary>
        private Vector3                   goalPosition                  = default(Vector3);
        private Vector3                   lastValidPosition             = default(Vector3);
        /// <summary>
        /// Written by AIManager.IsHidden through its out parameter. It is the point the AI faces
        /// while the target is hidden.
        /// </summary>
        private Vector3                   hiddenPosition                = default(Vector3);
        /// <summary>
        /// One goal object reused by every writer. Each branch sets only some fields, so fields it
        /// leaves alone keep the values from earlier ticks.
        /// </summary>
        private AIMoveGoal                moveGoal                      = default(AIMoveGoal);
        private AIPathInfo                movePath                      = default(AIPathInfo);
        /// <summary>
        /// Probe path to the raw target position. It is used only to decide reachability, while
        /// movePath goes to the chosen goal.
        /// </summary>
        private AIPathInfo                directPath                    = default(AIPathInfo);
        /// <summary>
        /// Rebuilt on each TryUpdateGoal call. UpdateChase then reads it for attack selection and
        /// for out-of-reach tracking.
        /// </summary>
        private AIMotionPathableFlags     pathableFlags                 = default(AIMotionPathableFlags);
        private AIAttackTask              attackTask                    = null;
        /// <summary>
        /// Scratch list of move-action cues that qualify this tick. It is filled and cleared inside
        /// TryPlayMoveAction.
        /// </summary>
        private List<AIMoveActionCueProperty> moveActionPropertyList    = null;
        /// <summary>
        /// Receives the react cue chosen in InitializeChase.
        /// </summary>
        private EntitySoundCue            soundCue                      = EntitySoundCue.None;

        private bool hasCreatedMoveActionList { get; set; }

        /// <summary>
        /// True while the hidden countdown runs, even after the target has come out of hiding.
        /// </summary>
        public bool TargetIsHidden => hiddenTimer > 0f;

        /// <summary>
        /// Only an active chase needs saving. Before InitializeChase there is no chase state to
        /// keep.
        /// </summary>
        public override bool ShouldSave => isChasing;

        public AIChaseTask(AIChaseTaskConfig config, AIEntity ai) : base(config, ai)
        {
            // The nested attack task is built from the chase configuration's own attack settings.
            // The move goal starts at the AI's current position.
            attackTask = new AIAttackTask(config.AttackConfig, ai);
            moveGoal   = new AIMoveGoal(ai.Position);
            movePath   = new AIPathInfo();
            directPath = new AIPathInfo();
            soundCue   = EntitySoundCue.None;
        }

        /// <summary>
        /// Stores only the timers and the hiding point. isChasing is not stored because LoadData
        /// always sets it back to true.
        /// </summary>
        public override object SaveData()
        {
            StateData data    = new StateData();
            data.goalTime     = goalTime;
            data.goalTimer    = goalTimer;
            data.hiddenTimer  = hiddenTimer;
            data.hiddenPosition = hiddenPosition;

            // The attack task's state is stored only when that task reports it has something to
            // save. Otherwise the field stays null and LoadData skips it.
            if (attackTask.ShouldSave)
                data.attackTask = attackTask.SaveData();

            return data;
        }

        /// <summary>
        /// Restores a chase in progress. Setting isChasing makes the tree's IsChasing condition
        /// pass, so InitializeChase never runs. The weapon draw and alert animation layers are
        /// therefore applied here instead.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            StateData data  = (StateData)dataIn;
            isChasing       = true;
            goalTime        = data.goalTime;
            goalTimer       = data.goalTimer;
            hiddenTimer     = data.hiddenTimer;
            hiddenPosition  = data.hiddenPosition;

            // A load in the middle of a hide must not replay the hidden cue, so the cue is
            // disarmed whenever the countdown was running.
            if (hiddenTimer > 0f)
                canPlayTargetHiddenCue = false;

            if (data.attackTask != null)
                attackTask.LoadData(data.attackTask);

            if (owner.HasComponent(AIComponentFlags.Equipment))
            {
                if (owner.Equipment.TryGetCurrentWeapon(out WeaponEntity weapon) && !weapon.IsDrawn)
                    owner.Equipment.DrawWeapon(true);
            }

            if (owner.HasAIModel)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Alert);
            }
        }

        /// <summary>
        /// Sequence of HasTarget, then a selector, then Update. The selector succeeds at once when
        /// isChasing is true; otherwise it runs Initialize. If Initialize fails, the sequence stops
        /// before Update and the next tick tries again.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder.Sequence("Combat")
                .Do("HasTarget", t => HasTarget())
                .Selector("Initialized")
                .Condition("IsChasing", t => isChasing)
                .Do("Initialize", t => InitializeChase())
                .End()
                .Do("Update", t => UpdateChase())
                .End()
                .Build();
        }

        /// <summary>
        /// Switches the AI into combat: it cancels search, stalk and lure, interrupts combat
        /// actions, sets facing, the agent type, the weapon and sounds, then starts the entry
        /// sequence or the Combat_Enter clip. It succeeds only when the current target has a
        /// detection record.
        /// </summary>
        private TaskTreeStatus InitializeChase()
        {
            var target = owner.Targeting.GetTarget();

            // With no detection record there is no last position to face, so initialization fails
            // and the tree retries on the next tick.
            if (!owner.Sense.TryGetDetection(target, out AIDetectInfo detection) || target == null)
                return TaskTreeStatus.Failure;

            bool hasEntity  = target.TryFindEntity(out EntityBehaviour entity);
            bool isPlayer   = hasEntity && entity is PlayerEntity;
            bool reacted    = false;

            if (hasEntity && owner.Think.TaskTree.IsSearching)
            {
                var searchTask = owner.Think.TaskTree.SearchTask;
                // A long search counts as a reaction. It is worked out before CancelSearch runs
                // and is later passed to the react cue lookup.
                reacted        = searchTask.SearchTime >= searchCueTime;
                searchTask.CancelSearch(true, detection, true, false, true, false, AIDetectLevel.None, false);
            }

            if (owner.Think.TaskTree.IsStalking)
                owner.Think.TaskTree.StalkTask.CancelStalk();

            if (owner.Think.TaskTree.IsLured && owner.Think.TaskTree.TryGetLureTask(out AILureTask lureTask))
            {
                if (lureTask.InAction)
                    lureTask.CancelAction();

                lureTask.Reset();
            }

            // Interrupt any current combat action when entering combat
            bool wasEnraged = false;
            if (owner.HasComponent(AIComponentFlags.Combat))
            {
                if (owner.Combat.InAction)
                    owner.Combat.Interrupt(AIInterruptFlags.Target);

                // Captured before the goal and animation changes. An enraged AI keeps its queued
                // animations further down.
                wasEnraged = owner.Combat.IsEnraged;
            }

            // First goal: stand still and face the last detected position. Nothing moves until
            // UpdateChase computes a real goal.
            moveGoal.target                 = detection.lastPosition;
            moveGoal.speed                  = AIMoveSpeedType.Stopped;
            moveGoal.face.faceType          = AIFaceType.SetPosition;
            moveGoal.face.target            = detection.lastPosition;
            moveGoal.face.faceSpeedMod      = 1f;
            // Non-player AI targets with mobility use their own agent type, players use
            // PlayerNavID, and any other target keeps NullNavID.
            targetAgentID                   = AIManager.NullNavID;

            if (hasEntity && !isPlayer)
            {
                AIEntity targetAI = entity as AIEntity;

                if (targetAI && targetAI.HasComponent(AIComponentFlags.Mobility))
                    targetAgentID = targetAI.Mobility.AgentTypeID;
            }

            if (isPlayer)
                targetAgentID = AIManager.PlayerNavID;

            // goalPosition takes the live target position, while lastValidPosition keeps the
            // detected one.
            goalPosition        = owner.Targeting.GetTargetPosition();
            lastValidPosition   = detection.lastPosition;

            if (owner.HasAIModel)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Alert);

                if (!wasEnraged)
                    owner.Model.StopAnimation(AnimationNodeTypes.Queue, false);
            }

            // Face the combat target immediately
            moveGoal.face.faceType = AIFaceType.CombatTarget;

            if (owner.HasComponent(AIComponentFlags.Mobility))
            {
                // Movement settings are reset and avoidance is turned on before the first goal is
                // pushed, so the AI can react on the same tick.
                owner.Mobility.StopMoveTime = 0f;
                owner.Mobility.SetNavAvoidance(true);
                owner.Mobility.SetMoveGoal(moveGoal, false, targetAgentID);
            }

            if (owner.HasComponent(AIComponentFlags.Equipment))
            {
                // Draw weapon if holstered — but only if the entry sequence doesn't manage drawing.
                if (owner.Equipment.TryGetCurrentWeapon(out WeaponEntity weapon) && !weapon.IsDrawn && !config.EntrySequenceIsDrawAction)
                    owner.Equipment.DrawWeapon(false);
            }

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Combat, EntitySoundChannels.Ambient);

                // The chosen cue is stored in soundCue as well as played on the vocal channel.
                if (owner.Sounds.TryGetTargetReactCue(entity, reacted, out soundCue))
                    owner.Sounds.PlaySoundCue(soundCue, EntitySoundChannels.Vocal, target);
            }

            owner.Combat.ResetAttackInterval();
            // Example: with Delay 0.5 and an entry sequence with EntryDelay 1, delayTimer reaches
            // 1.5. UpdateChase then holds goal updates and attacks for 1.5 seconds.
            delayTimer += config.Delay;

            if (config.EntrySequence != null)
            {
                bool playEntrySequence = true;

                // When the entry sequence is the draw action and the weapon is already out, the
                // sequence and its extra delay are skipped.
                if (config.EntrySequenceIsDrawAction && owner.Equipment.TryGetCurrentWeapon(out WeaponEntity entryWeapon))
                {
                    if (entryWeapon.IsDrawn)
                        playEntrySequence = false;
                }

                if (playEntrySequence)
                {
                    delayTimer += config.EntryDelay;
                    // Combat delay is cleared so the entry sequence starts at once. Setting
                    // inAttack makes the first UpdateChase copy true into wasAttacking. Once the
                    // sequence ends, that copy forces a goal refresh.
                    owner.Combat.DelayTime = 0f;
                    owner.Combat.StartAttack(target, config.EntrySequence);
                    inAttack = true;
                }
            }
            else if (owner.HasAIModel)
            {
                // With no entry sequence, the Combat_Enter clip plays as an interrupt on layer
                // flag 1, but only if the model has that clip. The params are cleared either way.
                var playParams = owner.Model.GetAnimationParams();
                playParams.animationId = AIAnimationIDs.Combat_Enter;

                if (owner.Model.TryGetAnimationClip(playParams.animationId, out AnimationClip clip))
                {
                    playParams.layerIdFlags = 1;
                    playParams.orderFlags   = AnimationOrderFlags.Interrupt;
                    playParams.blendFlags   = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                    playParams.enterTransition = animationTransition;
                    playParams.exitTransition  = animationTransition;

                    owner.Model.PlayAnimation(clip, playParams);
                }

                playParams.Clear();
            }

            // From here on the selector skips Initialize, and the out-of-reach cue is armed for
            // the first unreachable spell.
            isChasing = true;
            canPlayOutOfReachCue = true;

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Decides whether the chase continues. A hidden target starts the hidden countdown and
        /// keeps the chase alive. A visible target continues only when stalking is not possible and
        /// the health check passes. Otherwise the chase lingers until the countdown ends, then
        /// calls Complete and fails.
        /// </summary>
        private TaskTreeStatus HasTarget()
        {
            bool shouldUpdate = false;

            if (owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget)
            {
                var target = owner.Targeting.GetTarget();

                // If the target is hidden by a hiding spot component
                if (GameManager.AIManager.IsHidden(target, out hiddenPosition))
                {
                    // While the target stays hidden and the countdown runs, the timer is not
                    // restarted and detections are not cleared again.
                    if (hiddenTimer > 0f)
                        return TaskTreeStatus.Success;

                    hiddenTimer = config.WaitAfterHiddenTime;
                    // Worked example: WaitAfterHiddenTime 8 and TargetHiddenCueDelay 2 set
                    // hiddenTimer to 8 and the cue threshold to 6.
                    hiddenCueDelayTime = config.WaitAfterHiddenTime - config.TargetHiddenCueDelay;
                    canPlayTargetHiddenCue = true;

                    // Clear out any sight detection information so that the entity doesn't become 
                    // aware of the hidden target afterwards.
                    owner.Sense.ClearDetectionOfHiddenAgents();

                    return TaskTreeStatus.Success;
                }

                // Without health-based targeting, every target passes.
                bool shouldAttack = true;

                if (config.UseHealthBasedTargeting)
                    shouldAttack = TargetSatisfiesHealthRequirements();

                // The chase proceeds only when this AI can never stalk, or when its stalk task
                // says stalking is not possible right now. Otherwise control falls through,
                // leaving the target to the stalk behaviour.
                if (!owner.Think.CanStalk || (owner.Think.TryGetStalkTask(out AIStalkTask stalk) && !stalk.CanStalk()))
                {
                    if (shouldAttack)
                        shouldUpdate = true;
                }
            }

            if (shouldUpdate)
            {
                // A visible target that is allowed to be chased ends any hidden countdown at once.
                hiddenTimer = 0;
                return TaskTreeStatus.Success;
            }

            // When the chase is not allowed, for example a stalk becomes possible, success still
            // holds until a running hidden countdown expires.
            if (hiddenTimer > 0f)
                return TaskTreeStatus.Success;

            // Exit this state when the target is lost and no longer hidden
            if (isChasing)
            {
                // Complete runs before isChasing is cleared. Returning Failure stops the sequence,
                // so UpdateChase does not run this tick.
                Complete();
                isChasing = false;
                hiddenTimer = 0f;
            }

            return TaskTreeStatus.Failure;
        }

        /// <summary>
        /// A flee task that wants to stay and fight bypasses the health check. Otherwise the target
        /// needs a health component and its LifePercentage must be strictly below the player or
        /// predator threshold, so a target exactly at the threshold is not attacked.
        /// </summary>
        private bool TargetSatisfiesHealthRequirements()
        {
            if (owner.Think.TryGetFleeTask(out AIFleeTask flee) && flee.ShouldStayAndFight)
                return true;

            if (!owner.Targeting.TryGetTargetEntity(out EntityBehaviour targetEntity))
                return false;

            EntityHealth targetHealth = targetEntity.Health;

            if (!targetHealth)
                return false;

            float threshold = targetHealth is PlayerHealth ? config.PlayerHealthAttackThreshold : config.PredatorHealthAttackThreshold;

            return targetHealth.LifePercentage < threshold;
        }

        /// <summary>
        /// Checks the configured update flags in a fixed order and returns on the first match. The
        /// OnTimer timer therefore advances only on calls that get past the Always and TargetDead
        /// checks.
        /// </summary>
        private bool ShouldUpdateGoal(AIDetectInfo detection, bool inMaxRange)
        {
            var target      = detection.target;
            var goalFlags   = config.GoalFlags;

            // Always update
            if (config.HasGoalFlags(AIGoalUpdateFlags.Always))
                return true;

            // Target is dead
            if (config.HasGoalFlags(AIGoalUpdateFlags.TargetDead))
            {
                // Check target health
                if (target.TryFindEntity(out EntityBehaviour targetEntity) && targetEntity.Health && targetEntity.Health.IsDead)
                    return true;
            }

            // On refresh timer
            if (config.HasGoalFlags(AIGoalUpdateFlags.OnTimer))
            {
                // Example with GoalUpdateTime 2: the first check passes at once because goalTime
                // starts at 0. With dt 0.1, goalTimer then holds 0.1 and goalTime becomes 2.
                // Subtracting instead of zeroing carries any overshoot into the next interval.
                goalTimer += deltaTime;

                if (goalTimer >= goalTime)
                {
                    goalTimer -= goalTime;
                    goalTime = config.GoalUpdateTime;
                    return true;
                }
            }

            // Blocked by an object
            if (config.HasGoalFlags(AIGoalUpdateFlags.Blocked) && owner.Mobility.HasObstacle)
                return true;

            // Entity reached goal position
            if (config.HasGoalFlags(AIGoalUpdateFlags.OnReachGoal))
            {
                // A partial path's end also counts as reaching the goal, so the AI picks a new one
                // instead of waiting at a dead end.
                if (owner.Mobility.IsWithinStoppingDistance(goalPosition) || owner.Mobility.AtPartialPathEnd())
                    return true;
            }

            // Lost line-of-sight
            if (config.HasGoalFlags(AIGoalUpdateFlags.NoLOS) && !detection.LOS)
                return true;

            // Outside of maximum pursuit range
            if (config.HasGoalFlags(AIGoalUpdateFlags.OutOfRange) && !inMaxRange)
                return true;

            return false;
        }

        /// <summary>
        /// Works out whether the target is reachable, chooses and refines goalPosition, builds
        /// movePath, then either stops, moves, or heads for the leash. The result always ends in
        /// SetMoveGoal. It always returns Success, and UpdateChase ignores the return value.
        /// </summary>
        private TaskTreeStatus TryUpdateGoal(AIDetectInfo detection, bool isTargetAlive, bool inMaxRange)
        {
            bool canMove    = owner.Mobility.CanMove;
            // TurretMode is treated like being unable to move: the AI stays put and only turns.
            bool uncrutched = owner.Think.TurretMode;
            bool isBlocked  = owner.Mobility.HasObstacle;
            bool hasLOS     = detection.LOS;
            bool losTime    = detection.LOSTime >= config.TargetLOSTime;

            // Unless sight has been held for TargetLOSTime and the caller reports the target in
            // range, the flags become None. GetTargetPosition then falls back to the last detected
            // position.
            AIGoalTargetFlags updateTarget  = losTime && inMaxRange ? config.GoalTarget : AIGoalTargetFlags.None;
            Vector3 targetPosition          = GetTargetPosition(updateTarget, detection);
            float stoppingDistance          = owner.Mobility.StoppingDistance;
            float stoppingDistanceSq        = owner.Mobility.StoppingDistanceSq;

            // Cleared on every call, so a flag set on an earlier tick never carries over.
            pathableFlags = AIMotionPathableFlags.None;

            // If we can't move because we're immobile, or because we want to stay uncrutched as a jump scare
            if (!canMove || uncrutched)
            {
                // Stop moving, current face logic should handle what to do next
                moveGoal.target              = owner.Position;
                moveGoal.speed               = AIMoveSpeedType.Stopped;
                // With sight the AI turns to the target; without it, it keeps its current facing
                // direction.
                moveGoal.face.faceType       = hasLOS ? AIFaceType.CombatTarget : AIFaceType.FaceDirection;
                moveGoal.face.faceSpeedMod   = 1f;

                // If we can't move here, the target can't be reached
                if (owner.Mobility.IsImmobile)
                    pathableFlags |= AIMotionPathableFlags.Unreachable;
            }
            else
            {
                // See if we can create a path to the target position
                if (owner.Mobility.TryCreatePath(targetPosition, out directPath))
                {
                    if (directPath.IsComplete)
                        pathableFlags |= AIMotionPathableFlags.Pathable;
                    else if (directPath.IsPartial)
                    {
                        // Example with stoppingDistanceSq 1: a path ending 4 m from the target (16
                        // > 1) but 0.5 m from the AI (0.25 <= 1) makes no progress, so it is
                        // flagged unreachable.
                        float distDiff  = Vector3.SqrMagnitude(directPath.EndPoint - targetPosition);
                        float distDiff2 = Vector3.SqrMagnitude(directPath.EndPoint - owner.Position);

                        // Path is partial and doesn't get any closer to the target
                        if (distDiff > stoppingDistanceSq && distDiff2 <= stoppingDistanceSq)
                            pathableFlags |= AIMotionPathableFlags.Unreachable;
                    }
                }
                else
                    pathableFlags |= AIMotionPathableFlags.Unreachable;

                // Override goal if returning to leash
                if (returningToLeash)
                {
                    // While the target stays unreachable, the goal is the leash target, or the
                    // AI's own position without a leash. Once a path appears, leash mode ends and
                    // the normal goal update resumes on a later tick.
                    if ((pathableFlags & AIMotionPathableFlags.Unreachable) != 0)
                        goalPosition = owner.Mobility.HasLeashGoal ? owner.Mobility.LeashGoal.target : owner.Position;
                    else
                        returningToLeash = false;
                }
                // Update goal using current target position
                else if (!inAttack)
                {
                    // During an attack the goal is frozen. It refreshes right after an attack, or
                    // once the delay is over and a goal flag fires.
                    if (wasAttacking || (delayTimer <= 0f && ShouldUpdateGoal(detection, inMaxRange)))
                    {
                        goalPosition = targetPosition;

                        // If in a maximum distance from the target, find a point near the target that is reachable
                        if (inMaxRange && isTargetAlive && (!config.GoalDistanceLOS || hasLOS))
                        {
                            // With a positive GoalDistanceMin, the raised goal is swapped for a
                            // point within the min–max ring around it, so the AI approaches to a
                            // set distance instead of the target's exact spot.
                            if (config.GoalDistanceMin > 0f)
                            {
                                goalPosition.y  += goalOffsetHeight;
                                goalPosition    = owner.Mobility.GetPointNearCenter(goalPosition, config.GoalDistanceMin, config.GoalDistanceMax, true);
                            }
                        }

                        // If the position is above an enclosed space (such as a tunnel), find the ground instead
                        if (owner.Mobility.TryFindGroundPoint(goalPosition, out Vector3 groundPoint))
                        {
                            goalPosition = groundPoint;
                        }

                        // If the goal position can't be pathed to, search for a close position that can be pathed to
                        if (owner.Mobility.TryFindClosestPathablePoint(groundPoint, out Vector3 pathablePoint, 10f))
                        {
                            goalPosition = pathablePoint;
                        }
                    }
                }

                // Checked before the new path is built, so it reflects whether mobility was
                // already heading to this goal.
                bool isCurrentGoal  = owner.Mobility.IsCurrentGoal(goalPosition);
                bool createPath     = owner.Mobility.TryCreatePath(goalPosition, out movePath);
                float speedMod      = 1f;
                float accelMod      = 1f;
                float turnMod       = 1f;

                if (createPath)
                {
                    // inGoalRange is a straight-line test, while hasReachedGoal also accepts a
                    // short path or an active goal that is nearly done.
                    float goalDistanceSq = Vector3.SqrMagnitude(goalPosition - owner.Position);
                    bool inGoalRange     = goalDistanceSq < config.GoalStopDistanceSq;
                    bool hasReachedGoal  = movePath.length < config.GoalStopDistance || 
                                           (isCurrentGoal && (owner.Mobility.HasReachedGoal || owner.Mobility.GetPathRemainingDistance() < stoppingDistance));

                    // Close to the goal, speed, acceleration and turning use the configured
                    // close-proximity modifiers.
                    if (config.InCloseProximity(goalDistanceSq))
                    {
                        speedMod = config.CloseProximityMoveSpeedMod;
                        accelMod = config.CloseProximityMoveAccelerationMod;
                        turnMod  = config.CloseProximityTurnSpeedMod;
                    }

                    // In stopping distance to goal position, or reached goal position, or is still attacking, or path is blocked
                    if (inGoalRange || hasReachedGoal || isBlocked || delayTimer > 0f)
                    {
                        // The first stop with the target unreachable and out of sight switches to
                        // leash mode instead of stopping. The leash block below overwrites the
                        // goal on this same tick.
                        if (config.ReturnToLeash && (pathableFlags & AIMotionPathableFlags.Unreachable) != 0 && !hasLOS && !returningToLeash)
                        {
                            returningToLeash = true;
                        }
                        else
                        {
                            // moveGoal.target is left as it was; only speed, path and facing
                            // change while stopped.
                            moveGoal.speed  = AIMoveSpeedType.Stopped;
                            moveGoal.path.Clear();

                            if (hasLOS)
                            {
                                moveGoal.face.faceType = AIFaceType.CombatTarget;
                            }
                            else
                            {
                                moveGoal.face.faceType   = AIFaceType.SetPosition;
                                moveGoal.face.target     = detection.lastPosition;
                            }
                        }
                    }
                    else
                    {
                        // Moving toward the goal uses the path just built and turns in the
                        // direction of travel.
                        moveGoal.target             = goalPosition;
                        moveGoal.speed              = GetMoveSpeedType(losTime, inMaxRange);
                        moveGoal.speedMod           = speedMod;
                        moveGoal.accelerationMod    = accelMod;
                        moveGoal.face.faceType      = AIFaceType.MoveDirection;
                        moveGoal.face.faceSpeedMod  = turnMod;
                        moveGoal.path               = movePath;
                    }
                }
                else
                {
                    // Without a path, the stored path is cleared and the AI either stops or is
                    // given goalPosition with unmodified speed factors.
                    moveGoal.path.Clear();

                    // Same stop test as the path branch, minus the straight-line range and
                    // obstacle checks.
                    if (delayTimer > 0f || (isCurrentGoal && (owner.Mobility.HasReachedGoal || owner.Mobility.GetPathRemainingDistance() < stoppingDistance)))
                    {
                        if (config.ReturnToLeash && (pathableFlags & AIMotionPathableFlags.Unreachable) != 0 && !hasLOS && !returningToLeash)
                        {
                            returningToLeash = true;
                        }
                        else
                        {
                            moveGoal.speed = AIMoveSpeedType.Stopped;

                            if (hasLOS)
                            {
                                moveGoal.face.faceType = AIFaceType.CombatTarget;
                            }
                            else
                            {
                                moveGoal.face.faceType   = AIFaceType.SetPosition;
                                moveGoal.face.target     = detection.lastPosition;
                            }
                        }
                    }
                    else
                    {
                        moveGoal.target             = goalPosition;
                        moveGoal.speed              = GetMoveSpeedType(losTime, inMaxRange);
                        moveGoal.speedMod           = 1f;
                        moveGoal.accelerationMod    = 1f;
                        moveGoal.face.faceType      = AIFaceType.MoveDirection;
                        moveGoal.face.faceSpeedMod  = 1f;
                    }
                }

                // If returning to leash, overwrite the possible path data
                if (returningToLeash)
                {
                    // In leash mode the goal is always the leash target. Speed drops to Stopped
                    // within GoalStopDistance of it.
                    goalPosition = owner.Mobility.LeashGoal.target;
                    bool hasReachedGoal = Vector3.SqrMagnitude(goalPosition - owner.Position) < config.GoalStopDistanceSq;

                    moveGoal.path               = movePath;
                    moveGoal.target             = goalPosition;
                    moveGoal.speed              = hasReachedGoal ? AIMoveSpeedType.Stopped : GetMoveSpeedType(losTime, inMaxRange);
                    moveGoal.speedMod           = speedMod;
                    moveGoal.accelerationMod    = accelMod;
                    moveGoal.face.faceType      = AIFaceType.MoveDirection;
                    moveGoal.face.faceSpeedMod  = turnMod;
                }
            }

            // Pushed on every call, including the immobile branch, so mobility always holds the
            // latest goal.
            owner.Mobility.SetMoveGoal(moveGoal, false, targetAgentID);

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Self returns the AI's own position. Target returns the live target position. Every other
        /// value, None included, returns the last detected position.
        /// </summary>
        private Vector3 GetTargetPosition(AIGoalTargetFlags targetFlags, AIDetectInfo detection)
        {
            Vector3 targetPosition = targetFlags switch 
            {
                AIGoalTargetFlags.Self => owner.Position,
                AIGoalTargetFlags.Target => owner.Targeting.GetTargetPosition(),
                _ => detection.lastPosition 
            };

            // Place the target position to the last known hint position if the detect level is blind
            if (targetFlags == AIGoalTargetFlags.Target && (int)detection.sightLevel <= 0 && detection.HasHintPositions)
            {
                // A target that cannot be seen is chased to its last hint only when that hint is
                // more recent than the last contact.
                if (detection.TimeSinceHintPosition < detection.TimeSinceContact)
                {
                    if (detection.TryGetLastHintPosition(out Vector3 hintPosition))
                        targetPosition = hintPosition;
                }
            }

            return targetPosition;
        }

        private bool CanSightcast(Vector3 targetPosition)
        {
            return owner.Sense.CastSightline(targetPosition, true);
        }

        /// <summary>
        /// Handles a target that is not alive. The AI walks to it, and within
        /// CorpseStoppingDistance it stops, faces it and starts KillSequence. The first time, the
        /// sequence starts whatever combat is doing; later only when combat is idle.
        /// </summary>
        private void SetGoalToTarget(bool hasLOS, bool inMaxRange)
        {
            var target              = owner.Targeting.GetTarget();
            var targetPosition      = owner.Targeting.GetTargetPosition();
            float goalDistanceSq    = Vector3.SqrMagnitude(targetPosition - owner.Position);
            // Uses its own corpse stopping distance instead of the goal stop distance.
            bool inStopDistance     = goalDistanceSq < config.CorpseStoppingDistanceSq;
            float speedMod          = 1f;
            float accelMod          = 1f;
            float turnMod           = 1f;

            moveGoal.target = targetPosition;

            if (inStopDistance)
            {
                moveGoal.speed              = AIMoveSpeedType.Stopped;
                moveGoal.speedMod           = speedMod;
                moveGoal.accelerationMod    = accelMod;
                moveGoal.face.target        = targetPosition;
                moveGoal.face.faceType      = AIFaceType.SetPosition;
                moveGoal.face.faceSpeedMod  = turnMod;

                if (inCorpseSequence)
                {
                    // Play the combat animation on the target corpse
                    if (!owner.Combat.InAction && config.KillSequence)
                        owner.Combat.StartAttack(target, config.KillSequence);
                }
                else
                {
                    if (config.KillSequence)
                        owner.Combat.StartAttack(target, config.KillSequence);

                    inCorpseSequence = true;
                }

            }
            else
            {
                if (config.InCloseProximity(goalDistanceSq))
                {
                    speedMod = config.CloseProximityMoveSpeedMod;
                    accelMod = config.CloseProximityMoveAccelerationMod;
                    turnMod  = config.CloseProximityTurnSpeedMod;
                }

                // UpdateChase passes the held-sight result as hasLOS here.
                moveGoal.speed              = GetMoveSpeedType(hasLOS, inMaxRange);
                moveGoal.speedMod           = speedMod;
                moveGoal.accelerationMod    = accelMod;
                moveGoal.face.faceType      = AIFaceType.MoveDirection;
                moveGoal.face.faceSpeedMod  = turnMod;
            }

            moveGoal.path.Clear();
            owner.Mobility.SetMoveGoal(moveGoal, false, targetAgentID);
        }

        /// <summary>
        /// Shifts the configured speed along the enum. The LOS modifier applies when sight or range
        /// is missing, then the combat modifier is added, and the result is clamped so it never
        /// goes below Stopped.
        /// </summary>
        private AIMoveSpeedType GetMoveSpeedType(bool hasLOS, bool inMaxRange)
        {
            AIMoveSpeedType speedType = config.GoalSpeedType;

            if (config.TargetLOSSpeedTypeMod != 0)
            {
                // A nonzero modifier, for example -1, moves the speed one enum step down while the
                // target is out of sight or out of range.
                if (!hasLOS || !inMaxRange)
                    speedType += config.TargetLOSSpeedTypeMod;
            }

            if (owner.HasComponent(AIComponentFlags.Combat))
                speedType += owner.Combat.GetMoveTypeModifier();

            if (speedType < AIMoveSpeedType.Stopped)
                speedType = AIMoveSpeedType.Stopped;

            return speedType;
        }

        /// <summary>
        /// Freezes the AI in place facing the hiding position, with no path. This overload is
        /// called without an agent type.
        /// </summary>
        private void SetMoveGoalIfTargetHidden(AIDetectInfo detection)
        {
            moveGoal.target         = owner.Position;
            moveGoal.speed          = AIMoveSpeedType.Stopped;
            moveGoal.face.faceType  = AIFaceType.SetPosition;
            moveGoal.face.target    = hiddenPosition;
            moveGoal.path.Clear();

            owner.Mobility.SetMoveGoal(moveGoal);
        }

        /// <summary>
        /// Per-tick chase step. It counts down timers, skips while out of control, attacking, in a
        /// move action or on a nav link, and handles the hidden target. It then finds the target's
        /// position, size, type and agent, tries a move action, updates the goal, and attacks or
        /// tracks reachability.
        /// </summary>
        private TaskTreeStatus UpdateChase()
        {
            float dt = deltaTime;
            var config = this.config;

            // Timers count down even while out of control. They may dip slightly below zero, which
            // the <= 0 checks allow for.
            if (delayTimer > 0f)
                delayTimer -= dt;

            if (outOfReachCueTimer > 0f)
                outOfReachCueTimer -= dt;

            if (moveActionCooldownTimer > 0f)
                moveActionCooldownTimer -= dt;

            // Character may not be under control when switching modes
            if (!owner.InControl)
                return TaskTreeStatus.Success;

            GameObject target   = owner.Targeting.GetTarget();
            targetAgentID       = AIManager.NullNavID;

            bool hasMobility    = owner.HasComponent(AIComponentFlags.Mobility);
            // The previous tick's attack state must be copied before inAttack is refreshed from
            // combat, or TryUpdateGoal would never see an attack ending.
            wasAttacking        = inAttack;
            inAttack            = owner.HasComponent(AIComponentFlags.Combat) && owner.Combat.InAction;

            bool hidden = hiddenTimer > 0f;

            if (hidden)
            {
                hiddenTimer -= dt;
                if (canPlayTargetHiddenCue && hiddenTimer < hiddenCueDelayTime && owner.HasComponent(AIComponentFlags.Sound))
                {
                    owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Combat_TargetOutOfReach, EntitySoundChannels.Vocal);
                    canPlayTargetHiddenCue = false;
                }

                // inAttack stays true here, so this tick returns below. The hidden goal takes
                // effect on the next tick.
                if (inAttack)
                    owner.Combat.CancelAttack();
            }

            // While an attack, a move action or a nav-link crossing is running, the current motion
            // is left alone.
            if (inAttack || (hasMobility && (owner.Mobility.InMoveAction || owner.Mobility.IsOnNavMeshLink)))
                return TaskTreeStatus.Success;

            if (target != null && owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.TryGetDetection(target, out AIDetectInfo detection))
            {
                EntityBehaviour targetEntity    = default(EntityBehaviour);
                PlayerEntity targetPlayer       = null;
                bool hasEntity                  = false;
                bool isPlayer                   = false;
                bool targetInAttackRange        = false;
                bool hasLOS                     = detection.LOS;
                bool losTime                    = detection.LOSTime >= config.TargetLOSTime;
                bool canMove                    = hasMobility && owner.Mobility.CanMove;
                float targetTime                = owner.Targeting.TargetTime;
                float targetLOSTime             = detection.LOSTime;
                AITargetTypes targetType        = AITargetTypes.Object;

                // A hidden target gets only the stand-and-face goal, and no pursuit or attack is
                // considered.
                if (hidden)
                {
                    // If the target is hidden by an object
                    SetMoveGoalIfTargetHidden(detection);

                    // Sight detections are cleared again while the target is still in its hiding
                    // spot, so it cannot be re-detected there.
                    if (GameManager.AIManager.IsHidden(target))
                        owner.Sense.ClearDetectionOfHiddenAgents();

                    return TaskTreeStatus.Success;
                }

                Vector3 targetPosition  = Vector3.zero;
                // Targets with no mobility component keep the All size.
                AITargetSize targetSize = AITargetSize.All;

                // If the target is an entity, get its position from the aim target component
                if (owner.Targeting.TryGetTargetEntity(out targetEntity))
                {
                    EntityTypes entityType = targetEntity.EntityType;

                    // Target type
                    targetType = owner.Targeting.GetTargetType(targetEntity);

                    // Target position
                    if (owner.Targeting.TryGetAimTarget(targetEntity, out AimTarget aimTarget))
                        targetPosition = aimTarget.TargetPoint;
                    else
                        targetPosition = targetEntity.Position;

                    // Target size
                    if (targetEntity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility targetMobility))
                        targetSize = targetMobility.TargetSize;

                    // Alive check
                    if (targetEntity.Health)
                        hasEntity = targetEntity.Health.IsAlive;

                    // Related to player and carrying
                    if (hasEntity)
                    {
                        targetPlayer = targetEntity as PlayerEntity;
                        isPlayer = targetPlayer;

                        if (entityType == EntityTypes.AI)
                        {
                            // If the target AI is using a NavMeshLink, do nothing for now
                            AIEntity aiEntity = targetEntity as AIEntity;

                            if (aiEntity != null && aiEntity.HasComponent(AIComponentFlags.Mobility))
                            {
                                targetAgentID = aiEntity.Mobility.AgentTypeID;

                                // The chase waits while the target AI crosses a nav link.
                                if (aiEntity.Mobility.IsOnNavMeshLink)
                                    return TaskTreeStatus.Success;
                            }
                        }
                        else if (entityType == EntityTypes.Player)
                            targetAgentID = AIManager.PlayerNavID;

                        // Set targeting to carried object
                        if (isPlayer)
                        {
                            // If targeting a player that's carrying
                            bool isCarrying = targetPlayer.Interact.IsCarrying;
                            bool hasCarryViewmodel = targetPlayer.Interact.HasCarryViewmodel;

                            // A player carrying an object with no carry viewmodel, out of sight,
                            // is swapped for the carried object, which is treated as seen.
                            // targetPosition still comes from the player.
                            if (isCarrying && !hasCarryViewmodel && !hasLOS && targetPlayer.Interact.CarryPhysics != null)
                            {
                                var carryObject = targetPlayer.Interact.CarryObject;

                                if (carryObject)
                                {
                                    target      = carryObject;
                                    hasLOS      = true;
                                    losTime     = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // If the target is a non-related object, get its position from the aim target handler
                    targetPosition = AimHandler.GetAimTarget(target);
                }

                // The attack range test takes horizontal and vertical distance separately; the
                // squared distance feeds the move-action conditions.
                float targetDistanceXZ  = MathHelper.DistanceXZ(owner.Position, targetPosition);
                float targetDistanceY   = MathHelper.DistanceY(owner.Position, targetPosition);
                float targetDistanceSq  = Vector3.SqrMagnitude(owner.Position - targetPosition);

                targetInAttackRange = owner.Combat.InAttackRangeMax(targetDistanceXZ, targetDistanceY);

                // A move action that starts ends the tick before any goal update or attack.
                if (config.MoveActionPropertyCount > 0 && TryPlayMoveAction(targetTime, targetDistanceSq, detection, dt))
                    return TaskTreeStatus.Success;

                // hasEntity is passed as the alive flag and targetInAttackRange as the range flag.
                // This also rebuilds pathableFlags for the checks below.
                TryUpdateGoal(detection, hasEntity, targetInAttackRange);

                // Attacks need combat free and off cooldown, the delay spent, a live target, and
                // sight held for TargetLOSTime.
                if (!inAttack && !owner.Combat.OnCooldown && owner.InControl && delayTimer <= 0f && hasEntity && losTime)
                {
                    if (targetInAttackRange)
                        owner.Combat.GetAttackRange(targetPosition, targetType, hasLOS, pathableFlags, outOfReachTimer);

                    // If we are inside an attack's range
                    if (targetInAttackRange && owner.Combat.GetAttacksInRange(target, targetPosition, targetSize, targetType, targetLOSTime, canMove, pathableFlags, outOfReachTimer) == AIDistanceResult.Equal)
                    {
                        // Attack target
                        if (owner.Combat.StartAttack(target))
                            inAttack = true;

                        // Success is returned even when StartAttack fails. Out-of-reach tracking
                        // is skipped this tick.
                        return TaskTreeStatus.Success;
                    }
                }

                if (hasEntity)
                {
                    // Example: after 1.5 seconds unreachable, and once the 15-second cue cooldown
                    // has run out, the cue plays once and stays disarmed until the target is
                    // reachable again.
                    if ((pathableFlags & AIMotionPathableFlags.Unreachable) != 0)
                    {
                        outOfReachTimer += dt;

                        if (canPlayOutOfReachCue)
                        {
                            if (outOfReachTimer >= outOfReachCueTime && outOfReachCueTimer <= 0f)
                            {
                                if (owner.HasComponent(AIComponentFlags.Sound))
                                    owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Combat_TargetOutOfReach, EntitySoundChannels.Vocal, targetEntity.gameObject);

                                outOfReachCueTimer      = outOfReachCooldown;
                                canPlayOutOfReachCue    = false;
                            }
                        }
                    }
                    else
                    {
                        // Reaching the target again clears the timer and re-arms the cue.
                        if (outOfReachTimer > 0f)
                            outOfReachTimer = 0f;

                        if (!canPlayOutOfReachCue)
                            canPlayOutOfReachCue = true;
                    }
                }
                else
                    SetGoalToTarget(losTime, targetInAttackRange);
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Starts one move action, chosen at random, from the configured cues whose conditions hold
        /// and which mobility reports valid. It does nothing during the cooldown, and on success it
        /// sets the cooldown from the chosen cue.
        /// </summary>
        private bool TryPlayMoveAction(float targetTime, float targetDistanceSq, AIDetectInfo targetDetection, float deltaTime)
        {
            bool playedAction = false;

            if (moveActionCooldownTimer > 0f)
                return playedAction;

            // The list is created on first use and then reused, so later calls do not allocate.
            if (!hasCreatedMoveActionList)
            {
                // Create the allocated memory to keep the program processing high during actual runtime
                moveActionPropertyList = new List<AIMoveActionCueProperty>();
                hasCreatedMoveActionList = true;
            }
            
            var actionProperties = moveActionPropertyList;

            int propertyCount       = config.MoveActionPropertyCount;
            int validPropertyCount  = 0;

            for (int i = 0; i < propertyCount; i++)
            {
                var property = config.GetMoveActionProperty(i);

                // Initial valid condition check that confirms the action exists and meets conditional requirements
                if (owner.Mobility.TryGetMoveAction(property.ActionId, out AIMoveActionProperty moveAction) && 
                    property.HasValidCondition(targetTime, targetDistanceSq, targetDetection))
                {
                    if (owner.Mobility.IsValidMoveAction(moveAction))
                    {
                        actionProperties.Add(property);
                        validPropertyCount++;
                    }
                }
            }

            if (validPropertyCount > 0)
            {
                int randomIndex = MathHelper.RandomInt(0, validPropertyCount);
                AIMoveActionCueProperty actionCueProperty = actionProperties[randomIndex];
                AIMoveActionProperty property;

                // Check that this entity is not immobile, then check that the move action exists
                if (!owner.Mobility.IsImmobile && owner.Mobility.TryGetMoveAction(actionCueProperty.ActionId, out property))
                {
                    owner.Mobility.StartMoveAction(property);
                    moveActionCooldownTimer = actionCueProperty.GetCooldownTime();
                    playedAction = true;
                }
            }

            // Cleared on every path, so the next call starts with an empty list.
            actionProperties.Clear();

            return playedAction;
        }

        /// <summary>
        /// Ends the chase. It queues the best ambient cue before stopping the ambient channel,
        /// holsters the weapon, and returns the default layers when the AI is fully calm.
        /// </summary>
        public override void Complete()
        {
            base.Complete();

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                if (owner.Sounds.IsChannelPlaying(EntitySoundChannels.Ambient))
                {
                    if (owner.Sounds.TryGetBestAmbientCue(out var cue))
                        owner.Sounds.PlaySoundCue(cue, EntitySoundChannels.Ambient);

                    owner.Sounds.StopChannel(EntitySoundChannels.Ambient, 5f);
                }
            }

            if (owner.HasComponent(AIComponentFlags.Equipment))
                owner.Equipment.HolsterWeapon();

            // Set a different motion layer if idle to not bland ai style
            if (owner.Sense && owner.Sense.AlertLevel == AIAlertLevel.None && owner.HasAIModel)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Default);
                owner.Model.SetGripLayerPosition(AIAnimationIDs.Grip_Idle);
            }
        }

        /// <summary>
        /// Snapshot written by SaveData and read back by LoadData.
        /// </summary>
        class StateData
        {
            public float goalTime;
            public float goalTimer;
            public float hiddenTimer;
            public Vector3 hiddenPosition;
            public object moveTask;
            public object attackTask;
        }
    }
}
