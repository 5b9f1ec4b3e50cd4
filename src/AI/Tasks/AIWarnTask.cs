using System;
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.AI.Tasks
{
    /// <summary>
    /// AI will attempt to warn the player of a suspicious actor within their personal area
    /// </summary>
    [Serializable]
    public class AIWarnTask : AITask
    {
        // --- Configuration properties
        AIWarnConfig config => GetConfiguration<AIWarnConfig>();

        // --- Runtime properties
        public bool IsWarning => warnTarget && (exitTimer > 0 || warnTimer > 0);
        /// <summary>
        /// Saved only while a target is held and a timer is running.
        /// </summary>
        public override bool ShouldSave => IsWarning;
        private AIMoveGoal moveGoal;

        private bool hasTarget = false;
        private ActorEntity warnTarget;
        private float warnTimer = 0f;
        private float exitTimer = 0f;

        // Helper measurements
        private float stoppingDistanceSq;
        private float runDistanceSq;


        public AIWarnTask(AIWarnConfig config, AIEntity ai)
            : base(config, ai)
        {
            moveGoal = new AIMoveGoal();
            moveGoal.speed = AIMoveSpeedType.Stopped;

            // Stored as squares so distance checks can use SqrMagnitude without a square root.
            stoppingDistanceSq = Mathf.Pow(config.StoppingDistance, 2f);
            runDistanceSq = Mathf.Pow(config.FastMoveSpeedDistanceThreshold, 2f);
        }

        public override object SaveData()
        {
            var data = new StateData();
            data.exitTimer = exitTimer;
            data.warnTimer = warnTimer;
            return data;
        }

        public override void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            exitTimer = data.exitTimer;
            warnTimer = data.warnTimer;
        }

        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            // When no target is valid but one was held before, TryGetTarget still succeeds with
            // hasTarget false, which drops into the exit branch.
            return builder.Sequence("Warn")
                            .Condition("Can Warn", (t) => CanWarn())    // Verify we can warn the player
                            .Sequence("Try to Warn")            // Have a target to warn
                                .Do("GetTarget", (t) => TryGetTarget())
                                .Selector("Update Warn")        // Have active or inactive warn
                                    .Sequence("Active Warn")                    
                                        .Condition("Has Target", (t) => hasTarget)  // Can warn an already targeted entity
                                        .Selector("Warn Target")                     // Select warn state
                                            .Sequence("Track Target")               // Try to move up to the target and warn them
                                                .Condition("Has Warned", (t) => warnTimer > 0f)
                                                .Do("Update Goal", (t) => UpdateGoal())
                                            .End()
                                            .Do("Warn the Target", (t) => WarnTarget())
                                        .End() // Warn Target
                                    .End() // Active Warn
                                    .Do("Exit Warn", (t) => UpdateExit())
                                .End() // Update Warn
                            .End() // Try to Warn
                        .End().Build(); // Warn
        }

        private bool CanWarn()
        {
            // Cannot warn if we are already in an alert state
            if (owner.Sense && owner.Sense.AlertLevel > AIAlertLevel.None)
                return false;

            // Cannot warn if this is not a concern
            if (owner.Targeting && !owner.Targeting.HasBetrayers)
                return false;

            return true;
        }

        private TaskTreeStatus TryGetTarget()
        {
            ActorEntity target = null;
            if (owner.Targeting && owner.Targeting.TryGetBetrayerData(GameManager.Player, AIBetrayalTypeFlags.Area, AIBetrayalStatusFlag.InProgress, out AITargeting.BetrayalData data))
                target = data.betrayer;

            if (target && IsValidTarget(target))
            {
                // The actor is registered with the manager once per acquired actor; a previously
                // held actor is unregistered on switching, and Reset unregisters the current one.
                if (target != warnTarget)
                {
                    if (warnTarget)
                        GameManager.AIManager.RemoveWarningActor(warnTarget.gameObject, owner);
                    GameManager.AIManager.AddWarningActor(target.gameObject, owner);
                }

                hasTarget = true;
                warnTarget = target;
                return TaskTreeStatus.Success;
            }
            else if (warnTarget)
            {
                hasTarget = false;
                return TaskTreeStatus.Success;
            }

            hasTarget = false;
            return TaskTreeStatus.Failure;
        }

        private bool IsValidTarget(ActorEntity target)
        {
            // The manager caps how many guards may warn the same actor at WarnActorCountMax.
            return GameManager.AIManager.CanWarnTarget(target.gameObject, owner, config.WarnActorCountMax) &&
                owner.Sense && owner.Sense.TryGetDetection(target.gameObject, out AIDetectInfo detect) && 
                detect.level > config.MinSenseLevel;
        }



        // Update goal operates at the level of warn procedure, where ai is recognized and attempts to investigate directly
        private TaskTreeStatus UpdateGoal()
        {
            AIMoveSpeedType speed = AIMoveSpeedType.Stopped;
            Vector3 goalPoint = owner.Position;
            AIFaceType faceType = AIFaceType.MoveDirection;

            // The existing squared distance to our target
            float dist = Vector3.SqrMagnitude(warnTarget.Position - owner.Position);

            // We are within stopping distance, stop
            if (dist < stoppingDistanceSq)
            {
                // Inside the stopping distance the guard holds position and turns to face the
                // player.
                faceType = AIFaceType.Player;
            }
            // We are far away from the target, set run
            else if (dist > runDistanceSq)
            {
                speed = AIMoveSpeedType.Fast;
                goalPoint = warnTarget.Position;
            }
            // We are within an initial radius, approach normally
            else
            {
                speed = AIMoveSpeedType.Normal;
                goalPoint = warnTarget.Position;
            }

            // Apply the move goal
            moveGoal = new AIMoveGoal
            {
                target = goalPoint,
                speed = speed,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(faceType)
            };
            owner.Mobility.SetMoveGoal(moveGoal);

            // Count down to the next warning and reset the exit cue while tracking the target
            warnTimer -= deltaTime;
            // Clearing the exit timer means that if the target leaves later, UpdateExit starts a
            // fresh exit cue.
            exitTimer = 0.0f;
            return TaskTreeStatus.Running;
        }

        private TaskTreeStatus WarnTarget()
        {
            // Play the sound cue
            warnTimer = config.WarnCueFrequency;
            if (owner.Sounds)
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_React_Player_Warn_Betrayal_Area, EntitySoundChannels.Vocal);
            }
            return TaskTreeStatus.Success;
        }

        // Exit procedure is concluded when we have played a sound cue for departing and have waited a time
        private TaskTreeStatus UpdateExit()
        {
            // The exit cue and stop goal are set once; later ticks only count down.
            if (exitTimer <= 0)
            {
                exitTimer = config.ExitTime;
                if (owner.Sounds)
                {
                    owner.Sounds.PlaySoundCue(AISoundCues.Vocal_React_Player_Warn_Betrayal_Area_Exit, EntitySoundChannels.Vocal);
                }

                // Idle the enemy in place, facing the player
                moveGoal = new AIMoveGoal
                {
                    target = owner.Position,
                    speed = AIMoveSpeedType.Stopped,
                    speedMod = 1.0f,
                    accelerationMod = 1.0f,
                    face = new AIFaceGoal(AIFaceType.Player)
                };
            }

            exitTimer -= deltaTime;
            if (exitTimer <= 0.0f)
            {
                // Complete calls Reset, which unregisters the target and clears both timers.
                Complete();
                return TaskTreeStatus.Success;
            }
            else
            {
                owner.Mobility.SetMoveGoal(moveGoal);
                return TaskTreeStatus.Running;
            }
        }


        public override void Complete()
        {
            base.Complete();
            Reset();
        }

        public override void Reset()
        {
            base.Reset();

            if (warnTarget)
                GameManager.AIManager.RemoveWarningActor(warnTarget.gameObject, owner);

            warnTarget = null;
            hasTarget = false;
            warnTimer = 0f;
            exitTimer = 0f;
        }


        struct StateData
        {
            public float exitTimer;
            public float warnTimer;
        }
    }
}
