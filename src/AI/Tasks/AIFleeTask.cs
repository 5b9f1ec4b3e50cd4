/*
 * Runs the flee behaviour of an AI entity: each tick a behaviour-tree sequence decides whether to
 * flee, picks or keeps a move goal, and hands it to the entity's mobility. While fleeing from a
 * healthy target, the entity first runs straight away from the target on the navmesh, then
 * sideways, up to a bounce budget. After that it heads for a navmesh safe space and waits there on
 * a countdown, rechecking predators when the countdown ends. If no safe space exists, or it
 * arrives somewhere unsafe, it becomes cornered and stops fleeing. Flags shared across these
 * methods track the stage, Reset clears most of them, and only predator flight or a cornered state
 * is saved.
 */
using System;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [Serializable]
    public class AIFleeTask : AITask
    {
        /// <summary>
        /// Read through GetConfiguration on every access rather than cached in a field.
        /// </summary>
        private AIFleeConfig config { get => GetConfiguration<AIFleeConfig>(); }

        // State
        private bool isFleeing;
        /// <summary>
        /// When false, ShouldUpdateGoal asks for a new goal at once; Reset clears it and LoadData
        /// sets it only for predator flight.
        /// </summary>
        private bool hasGoal;
        /// <summary>
        /// Accumulates deltaTime and is reduced, not zeroed, when it fires, so overshoot carries
        /// into the next interval.
        /// </summary>
        private float goalTimer;
        /// <summary>
        /// Random wander interval; it starts at 0, so the first non-predator check fires as soon as
        /// a goal exists.
        /// </summary>
        private float goalTime;
        private AIMoveGoal goal;
        /// <summary>
        /// Set by AreTherePredators and cleared by fire, cornering, nearby allies or an expired
        /// safety wait; it picks the bounce/safe-space branch over the wander branch in UpdateGoal.
        /// </summary>
        private bool isFleeingFromPredators;
        /// <summary>
        /// Only the bounce probes write this; wander and safe-space goals leave the last probed
        /// point here.
        /// </summary>
        private Vector3 destination;

        // Save State
        private Vector3 safePoint;

        // Stat States
        private int currentBounces;
        /// <summary>
        /// Stages run enRouteToSafety, then isAtSafePoint once UpdateSafetyTimer finds the entity
        /// inside a safe space; ShouldFlee keeps fleeing through both.
        /// </summary>
        private bool enRouteToSafety;
        /// <summary>
        /// While set, ShouldFlee refuses to flee until the entity loses its target, which triggers
        /// Reset.
        /// </summary>
        private bool isCornered;
        private bool isAtSafePoint;
        /// <summary>
        /// Limits the nearest-hole lookup in UpdateGoal to once per flee.
        /// </summary>
        private bool checkedForSafetyPath;
        /// <summary>
        /// Counts down only while isAtSafePoint; reloaded from config on arrival and whenever
        /// predators remain.
        /// </summary>
        private float safetyTimer;

        public AIFleeTask(AITaskConfig config, AIEntity ai) : base(config, ai)
        {
            // Until UpdateGoal replaces it, the goal targets the position the entity had when the
            // task was built.
            this.goal = new AIMoveGoal(ai.Position);
        }

        #region Properties

        public bool Cornered => isCornered;

        public bool IsFleeing => isFleeing;

        public Vector3 Destination => destination;

        /// <summary>
        /// True when cornered or when enough allies are in sight; each read runs a fresh ally
        /// query.
        /// </summary>
        public bool ShouldStayAndFight
        {
            get
            {
                return isCornered || IsNearAllied();
            }
        }

        #endregion // Properties

        #region Save and Load

        /// <summary>
        /// Wandering flight, such as from fire, is not saved, so a loaded entity re-decides it from
        /// scratch.
        /// </summary>
        public override bool ShouldSave => isFleeingFromPredators || isCornered;

        /// <summary>
        /// hasGoal, goalTime, checkedForSafetyPath and destination are not stored, so after loading
        /// the hole check runs again.
        /// </summary>
        public override object SaveData()
        {
            return new StateData
            {
                isFleeing = isFleeing,
                isFleeingFromPredators = isFleeingFromPredators,
                goalTimer = goalTimer,
                safetyTimer = safetyTimer,
                currentBounces = currentBounces,
                moveGoal = goal,
                enRouteToSafety = enRouteToSafety,
                isCornered = isCornered,
                isAtSafePoint = isAtSafePoint,
                safePoint = safePoint
            };
        }

        public override void LoadData(object dataIn)
        {
            // An unboxing cast: input that is not a StateData throws instead of being ignored.
            StateData data = (StateData)dataIn;

            isFleeing = data.isFleeing;
            isFleeingFromPredators = data.isFleeingFromPredators;
            goalTimer = data.goalTimer;
            safetyTimer = data.safetyTimer;
            currentBounces = data.currentBounces;
            goal = data.moveGoal;
            enRouteToSafety = data.enRouteToSafety;
            isCornered = data.isCornered;
            isAtSafePoint = data.isAtSafePoint;
            safePoint = data.safePoint;

            // Only predator flight resumes the saved goal; otherwise hasGoal is left as it is and
            // the next ShouldUpdateGoal call decides.
            if (isFleeingFromPredators)
            {
                owner.Mobility.SetMoveGoal(goal);
                hasGoal = true;
            }
        }

        private struct StateData
        {
            public bool isFleeing;
            public bool isFleeingFromPredators;
            public float goalTimer;
            public float safetyTimer;
            public int currentBounces;
            public AIMoveGoal moveGoal;
            public bool enRouteToSafety;
            public bool isCornered;
            public bool isAtSafePoint;
            public Vector3 safePoint;
        }

        #endregion // Save and Load

        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();

            // The selector stops at its first success: an active safety wait wins, then a
            // still-valid goal (negated ShouldUpdateGoal), and only otherwise UpdateGoal picks a
            // new target.
            tree = builder.Sequence("Main")
                    .Condition("ShouldFlee", t => ShouldFlee())
                    .Condition("Flee", t => InitializeFlee())
                    .Selector("SetGoal")
                        .Condition("ShouldUpdateSafety", t => UpdateSafetyTimer())
                        .Condition("ShouldUpdate", t => !ShouldUpdateGoal())
                        .Do("UpdateGoal", t => UpdateGoal())
                    .End()
                    .Do("UpdateFlee", t => UpdateFlee())
                    .End()
                .Build();

            return tree;
        }

        /// <summary>
        /// Checks run in priority order: sleep, off-navmesh and rage block fleeing, fire forces it
        /// even when cornered or near allies, then cornering, allies, safety stages and predators.
        /// </summary>
        public bool ShouldFlee()
        {
            if (owner.IsAsleep)
            {
                return false;
            }

            if (owner.HasComponent(AIComponentFlags.Mobility) && !owner.Mobility.IsOnPathableArea)
            {
                return false;
            }

            if (owner.HasComponent(AIComponentFlags.Combat) && owner.Combat.IsEnraged)
            {
                // Rage clears isFleeing without Reset, so the next flee start resets the leftover
                // state.
                isFleeing = false;
                return false;
            }

            if (config.FleeIfOnFire && owner.Flammable && owner.Flammable.IsBurning)
            {
                // Fleeing from fire uses the wander branch of UpdateGoal, not bouncing or safe
                // spaces.
                isFleeingFromPredators = false;
                return true;
            }

            if (isCornered)
            {
                if (!owner.Targeting.HasTarget)
                {
                    Reset();
                }

                isFleeingFromPredators = false;
                return false;
            }

            if (config.RunFromPredators && IsNearAllied())
            {
                isFleeingFromPredators = false;
                return false;
            }

            // Once heading to or waiting at a safe point, fleeing continues without rechecking
            // predators; UpdateSafetyTimer ends it.
            if (!isAtSafePoint && enRouteToSafety)
            {
                return true;
            }

            if (isAtSafePoint)
            {
                return true;
            }
            
            if (AreTherePredators())
            {
                return true;
            }

            // Reached only when no earlier rule applied and no predator exists, so a running flee
            // ends here with a reset and its animation cancelled.
            if (isFleeing)
            {
                isFleeingFromPredators = false;
                Reset();

                if (owner.Model)
                {
                    owner.Model.CancelAnimation();
                }
            }

            return false;
        }

        /// <summary>
        /// Side effect: sets isFleeingFromPredators when it reaches the health comparison; the
        /// earlier false returns leave the flag unchanged.
        /// </summary>
        private bool AreTherePredators()
        {
            if (!config.RunFromPredators)
            {
                return false;
            }

            if (!owner.HasComponent(AIComponentFlags.Combat) || !owner.Targeting.HasTarget)
            {
                return false;
            }

            if (!owner.Targeting.TryGetTargetEntity(out EntityBehaviour target))
            {
                return false;
            }

            EntityHealth targetHealth = target.Health;

            if (!targetHealth)
            {
                return false;
            }

            // Example: a player target at 60 against a player threshold of 50 starts flight; at 50
            // or below it does not.
            float healthThreshold = targetHealth is PlayerHealth
                ? config.PlayerHealthFleeThreshold
                : config.PredatorHealthFleeThreshold;

            isFleeingFromPredators = targetHealth.LifePercentage > healthThreshold;

            return isFleeingFromPredators;
        }

        /// <summary>
        /// Uses the shared global filter and clears it afterwards so later queries start empty;
        /// with AllyCountToFightBack at 0 this is always true.
        /// </summary>
        public bool IsNearAllied()
        {
            AIFilter filter = AIManager.GetGlobalFilter();

            filter.instigator = owner;
            filter.position = owner.Position;
            filter.sortFlags = AIFilterFlags.Allied | AIFilterFlags.LOS;
            filter.distanceMax = config.AllyDistance;

            
            int allyCount = AIManager.FindAIGroupCount(filter);

            filter.Clear();

            return allyCount >= config.AllyCountToFightBack;
        }

        /// <summary>
        /// Resets only on the switch into fleeing, so a running flee keeps its bounce count and
        /// safety stage; it always returns true, so the sequence goes on.
        /// </summary>
        private bool InitializeFlee()
        {
            if (!isFleeing)
            {
                Reset();
            }

            isFleeing = true;
            return isFleeing;
        }

        /// <summary>
        /// Predator flight refreshes on the fixed FleeRefreshTime, wandering on the random
        /// goalTime; a missing or reached goal always refreshes.
        /// </summary>
        private bool ShouldUpdateGoal()
        {
            if (!hasGoal)
            {
                return true;
            }

            if (owner.Mobility.ReachedMoveGoal())
            {
                return true;
            }

            if (isFleeingFromPredators)
            {
                goalTimer += deltaTime;

                if (goalTimer >= config.FleeRefreshTime)
                {
                    // Example: refresh time 2 and timer 2.3 leave 0.3 carried over.
                    goalTimer -= config.FleeRefreshTime;
                    return true;
                }

                return false;
            }

            goalTimer += deltaTime;

            if (goalTimer >= goalTime)
            {
                goalTimer -= goalTime;
                // Each wander refresh draws the next interval between GoalTimeMin and GoalTimeMax.
                goalTime = MathHelper.RandomFloat(config.GoalTimeMin, config.GoalTimeMax);
                return true;
            }

            return false;
        }

        private TaskTreeStatus UpdateGoal()
        {
            bool canMove = owner.Mobility.CanMove;
            Vector3 position = owner.Position;
            Vector3 goals = position;

            // Returns Running without a goal while hasGoal stays unchanged, so the next tick tries
            // again.
            if (!canMove)
            {
                return TaskTreeStatus.Running;
            }

            goal = new AIMoveGoal
            {
                speed = AIMoveSpeedType.Fast,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(AIFaceType.MoveDirection),
            };

            if (isFleeingFromPredators)
            {
                // A probed point closer than this is rejected as no real escape.
                float distanceMin = owner.Mobility.StoppingDistance + 0.5f;
                float alpha = 0.9f;
                float maxDistance = 10f;
                bool useBounce = currentBounces < config.MaxBounceCount;

                // The nearest hole is looked up only once per flee; if it is in sight, this goal
                // skips bouncing and heads straight for a safe space. checkedForSafetyPath is
                // cleared by Reset, so each new flee checks again.
                if (!checkedForSafetyPath)
                {
                    NavMeshLinkHole hole = GameManager.AIManager.GetNearestNavMeshHole(position, owner.Mobility.AgentTypeID);

                    if (hole != null && owner.Mobility.IsThereLineOfSight(hole.StartPoint))
                    {
                        useBounce = false;
                    }

                    checkedForSafetyPath = true;
                }

                if (useBounce)
                {
                    // The probe direction points away from the target's current position.
                    Vector3 direction = (position - owner.Targeting.GetTargetPosition()).normalized;
                    destination = owner.Mobility.GetPointOnNavMeshInDirection(position, direction, maxDistance);

                    currentBounces++;
                    // Pushes the refresh back: with refresh 2 and a carried-over 0.3, the timer
                    // drops to -1.7, so the next refresh waits 3.7 seconds.
                    goalTimer -= config.FleeRefreshTime;

                    if (Vector3.Distance(destination, position) > distanceMin)
                    {
                        goals = destination;
                    }
                    else
                    {
                        // Perpendicular 90
                        direction = Vector3.Cross(owner.Transform.up, owner.Transform.forward);
                        // With up (0,1,0) and forward (0,0,1) the cross product is (1,0,0), the
                        // transform's right; alpha 0.9 blends it as 90% sideways and 10% forward.
                        direction = (owner.Transform.forward * (1f - alpha)) + (direction * alpha);

                        destination = owner.Mobility.GetPointOnNavMeshInDirection(position, direction.normalized, maxDistance);

                        if (Vector3.Distance(destination, position) > distanceMin)
                        {
                            goals = destination;
                        }
                        else
                        {
                            // Perpendicular -90
                            direction = Vector3.Cross(owner.Transform.forward, owner.Transform.up);
                            direction = (owner.Transform.forward * (1f - alpha)) + (direction * alpha);

                            destination = owner.Mobility.GetPointOnNavMeshInDirection(position, direction.normalized, maxDistance);

                            if (Vector3.Distance(destination, position) > distanceMin)
                            {
                                goals = destination;
                            }
                            else
                            {
                                // All three probes fell short, so the entity falls back to the
                                // safe space, whatever bounces remain.
                                goals = GoToSafePlace();
                            }
                        }
                    }
                }
                else
                {
                    goals = GoToSafePlace();
                }
            }
            else if (config.GoalRadiusMin > 0f)
            {
                goals = owner.Mobility.GetPointNearCenter(position, config.GoalRadiusMin, config.GoalRadiusMax, true);
            }

            goal.target = goals;

            owner.Mobility.SetMoveGoal(goal);

            hasGoal = true;

            return TaskTreeStatus.Running;
        }

        /// <summary>
        /// The safe space is chosen on the first call only; later calls return the stored point and
        /// mark the entity cornered if it stopped outside a safe space and off any navmesh link.
        /// </summary>
        private Vector3 GoToSafePlace()
        {
            if (enRouteToSafety)
            {
                if (hasGoal && owner.Mobility.HasReachedGoal && !owner.Mobility.IsOnNavMeshLink && !owner.Mobility.IsInSafeSpace)
                {
                    isCornered = true;
                }

                return safePoint;
            }

            NavMeshLinkSafeSpace safeSpace = GameManager.AIManager.GetNavMeshSafeSpace(owner.Mobility.AgentTypeID);

            if (!safeSpace)
            {
                // With no safe space the entity is cornered in place, which stops fleeing on the
                // next ShouldFlee.
                isCornered = true;
                return owner.Position;
            }

            safePoint = safeSpace.Position;
            enRouteToSafety = true;

            return safePoint;
        }

        /// <summary>
        /// Returns true once it controls the entity, making the selector skip goal updates; false
        /// hands control back to the goal logic.
        /// </summary>
        private bool UpdateSafetyTimer()
        {
            if (!isFleeingFromPredators)
            {
                return false;
            }

            if (!enRouteToSafety && !isAtSafePoint)
            {
                return false;
            }

            if (!owner.Mobility.IsInSafeSpace)
            {
                return false;
            }

            // A stopped goal at the safe point holds the entity in place while it waits.
            goal = new AIMoveGoal
            {
                speed = AIMoveSpeedType.Stopped,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(AIFaceType.MoveDirection),
            };

            goal.target = safePoint;
            owner.Mobility.SetMoveGoal(goal);

            hasGoal = true;

            if (!isAtSafePoint)
            {
                // First tick inside the safe space starts the wait; e.g. a SafetyTimer of 5 waits
                // about 5 seconds before rechecking.
                safetyTimer = config.SafetyTimer;
                isAtSafePoint = true;
                enRouteToSafety = false;
                
                return true;
            }

            safetyTimer -= deltaTime;

            if (safetyTimer <= 0f)
            {
                // Predators still present restart the wait; otherwise flight ends and Reset clears
                // every stage flag.
                if (AreTherePredators())
                {
                    safetyTimer = config.SafetyTimer;
                }
                else
                {
                    isFleeingFromPredators = false;
                    Reset();
                }
            }

            return true;
        }

        private TaskTreeStatus UpdateFlee()
        {
            // Always succeeds, so the sequence completes whenever it gets this far.
            return TaskTreeStatus.Success;
        }

        public override void Reset()
        {
            // Any combat action in progress is interrupted so it does not carry on through a flee
            // start or end.
            if (owner.HasComponent(AIComponentFlags.Combat) && owner.Combat.InAction)
            {
                owner.Combat.Interrupt();
            }

            isFleeing = false;
            isCornered = false;
            enRouteToSafety = false;
            isAtSafePoint = false;
            safetyTimer = 0f;
            currentBounces = 0;
            goalTimer = 0f;
            hasGoal = false;
            // isFleeingFromPredators, goal, safePoint, destination and goalTime are left as they
            // are; callers clear isFleeingFromPredators themselves where needed.
            checkedForSafetyPath = false;
        }
    }
}
