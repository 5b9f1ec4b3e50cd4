using System;
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.AI.Tasks
{
    /// <summary>
    /// Wander around the current local position, or optionally wander around the local vicinity of a waypoint
    /// </summary>
    [Serializable]
    public class AIWanderTask : AITask
    {
        enum GoalMode
        {
            None,
            Enroute,    // Possibly attempt to move to a center point of some kind
            Wander,     // Search at the center point for a wander goal
            Idle        // We have reached the goal, return bool once we have idled
        }

        enum GoalType
        {
            Local,
            Waypoint
        }

        // --- Configuration properties
        AIWanderConfig config => GetConfiguration<AIWanderConfig>();


        // --- Runtime properties
        public bool IsActive => goalMode != GoalMode.None;
        /// <summary>
        /// Only an active wander (any mode but None) is saved; an inactive task starts fresh
        /// through Reset on its next run.
        /// </summary>
        public override bool ShouldSave => IsActive;
        private float idleTimer = 0f;
        /// <summary>
        /// Kept as a float but only ever reset to zero or incremented by one, so it acts as a
        /// whole-number count of failed searches.
        /// </summary>
        private float failedGoalCounter = 0f;
        private float radiusModifier = 1.0f;

        // Aquired goal points
        private AIWaypoint waypoint;
        private Vector3 centerPoint;
        private Vector3 wanderPoint;
        private Vector3 goalPoint;
        private GoalType goalType = GoalType.Local;
        private GoalMode goalMode = GoalMode.None;

        private AIMoveGoal moveGoal;
        private AIPathInfo movePath;

        // Check count
        private const int randomCheckAttempts = 3;
        /// <summary>
        /// Wandering stops once more than this many searches fail in a row, so it halts on the
        /// fourth failure, not the third.
        /// </summary>
        private const int failedWanderSleepThreshold = 3;



        public AIWanderTask(AIWanderConfig config, AIEntity ai)
            : base(config, ai)
        {
            moveGoal = new AIMoveGoal(ai.Position);
            movePath = new AIPathInfo();
        }

        public override object SaveData()
        {
            var data = new StateData();
            data.idleTimer = idleTimer;
            data.radiusModifier = radiusModifier;
            data.goalCounter = failedGoalCounter;
            data.goalMode = (int)goalMode;
            data.goalType = (int)goalType;
            data.centerPoint = centerPoint;
            data.wanderPoint = wanderPoint;
            data.goal = moveGoal;
            return data;
        }

        public override void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            idleTimer = data.idleTimer;
            radiusModifier = data.radiusModifier;
            failedGoalCounter = data.goalCounter;
            goalMode = (GoalMode)data.goalMode;
            goalType = (GoalType)data.goalType;
            centerPoint = data.centerPoint;
            wanderPoint = data.wanderPoint;
            moveGoal = data.goal;

            // goalPoint is not part of the saved state, so after a load it is taken from the
            // target of the saved move goal.
            if (IsActive)
                goalPoint = moveGoal.target;
        }

        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            // The sequence stops at the first failing step: moving to the center or idling returns
            // Failure while still in progress, which ends this tick before a new wander point is
            // sought.
            tree = builder.Sequence("Main") // Start wander goal finder
                .Condition("ShouldWander", (t) => ShouldWander())
                .Do("Wander", (t) => InitializeWander())
                .Selector("MoveToCenter")
                    .Condition("NearCenter", (t) => InWanderRange())    // True if at center point or have reached the center
                    .Do("MoveToCenter", (t) => TryMoveToCenter())       // Move towards the goal center for this wander task
                .End()
                .Selector("Idle")
                    .Condition("ShouldIdle", (t) => !ShouldIdle())      // True if no idle is due at the goal, skipping the idle step
                    .Do("TryIdle", (t) => TryIdle())                    // Stand around for an amount of time
                .End()
                .Selector("Wander")                                     // Attempt to find a new point around the wander center
                    .Condition("HasWanderGoal", (t) => goalMode == GoalMode.Wander) // Have we already found a new goal point?
                    .Condition("FindWanderGoal", (t) => TryFindWanderGoal(out wanderPoint)) // Otherwise, begin searching for a new goal point
                .End()
                .Do("MoveToWanderGoal", (t) => TryMoveToWanderGoal())   // Move into the newly generated goal point
                .End()
            .Build();

            return tree;
        }

        public void SetWaypoint(AIWaypoint waypoint)
        {
            this.waypoint = waypoint;
            // The cast relies on the Unity object truthiness check, so a destroyed waypoint falls
            // back to local wandering just as null does.
            goalType = (bool)waypoint ? GoalType.Waypoint : GoalType.Local;
        }

        public void SetRadiusModifier(float modifier)
        {
            radiusModifier = modifier;
        }

        private bool ShouldWander()
        {
            // Cannot wander if we are asleep
            if (owner.IsAsleep)
                return false;

            // Cannot wander if we have failed getting a point several times
            if (failedGoalCounter > failedWanderSleepThreshold)
                return false;

            return true;
        }

        private TaskTreeStatus InitializeWander()
        {
            // Reset only runs when idle, so an enroute, wandering or idling state carries over
            // between ticks.
            if (!IsActive)
                Reset();

            return TaskTreeStatus.Success;
        }

        private bool ShouldIdle()
        {
            // Idle only for a certain period at the goal. Idle mode is set only on arriving at the
            // center or at a wander point, so goalPoint (the center) is not checked here.
            return goalMode == GoalMode.Idle;
        }

        private TaskTreeStatus TryIdle()
        {
            // Failure while the timer runs halts the sequence here, so no new wander point is
            // sought until the idle time has elapsed.
            if (idleTimer > 0)
            {
                idleTimer -= deltaTime;
                moveGoal.Clear();
                moveGoal.target = goalPoint;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.face.faceType = AIFaceType.MoveDirection;
                owner.Mobility.SetMoveGoal(moveGoal);
                return TaskTreeStatus.Failure;
            }

            return TaskTreeStatus.Success;
        }

        private bool InWanderRange()
        {
            // If we are already enroute, skip this step
            if (goalMode == GoalMode.Enroute)
                return false;

            switch (goalType)
            {
                case GoalType.Local:
                    {
                        // Already in the center point, pass through
                        return true;
                    }
                case GoalType.Waypoint:
                    {
                        // If we have a reasonable path that doesn't go further than the set radius, allow for the movement case to kick in
                        if (TryGetCenterPoint(out centerPoint) && 
                            owner.Mobility.TryCreateSampledPath(centerPoint, out goalPoint, out movePath))
                            return movePath.length <= config.WanderRadiusMax;
                    }
                    break;
            }

            
            return false;
        }

        private bool TryGetCenterPoint(out Vector3 centerPoint)
        {
            switch (goalType)
            {
                case GoalType.Local:
                    // Uses local position
                    centerPoint = owner.Position;
                    return true;

                case GoalType.Waypoint:
                    // Uses waypoint center position
                    if (waypoint)
                    {
                        centerPoint = waypoint.Position;
                        return true;
                    }
                    break;
            }

            
            centerPoint = owner.Position;
            return false;
            
        }

        private TaskTreeStatus TryMoveToCenter()
        {
            // Success means it is already within reach of the center, so idling starts there
            // before any wander search.
            TaskTreeStatus status = TryMoveToGoal(goalPoint);
            switch (status)
            {
                case TaskTreeStatus.Success:
                    // The move goal has been reached - go into the idle state
                    idleTimer = config.IdleTime;
                    goalMode = GoalMode.Idle;
                    break;

                case TaskTreeStatus.Failure:
                    // We are currently heading towards the move goal
                    goalMode = GoalMode.Enroute;
                    break;
            }

            return status;
        }

        private TaskTreeStatus TryMoveToWanderGoal()
        {
            TaskTreeStatus status = TryMoveToGoal(wanderPoint);
            if (status == TaskTreeStatus.Success)
            {
                // Move into the idle mode present at the arrived point
                goalMode = GoalMode.Idle;
                idleTimer = config.IdleTime;
            }

            return status;
        }

        private TaskTreeStatus TryMoveToGoal(Vector3 goalPoint)
        {
            TaskTreeStatus status = TaskTreeStatus.Failure;
            // Ready goal and path information
            moveGoal.Clear();
            moveGoal.target = goalPoint;
            moveGoal.face.faceType = AIFaceType.MoveDirection;
            // Arrival is measured on path length with a 0.5 margin over the stopping distance; if
            // no path can be built the status stays Failure and the agent keeps its current goal.
            float goalDist = owner.Mobility.StoppingDistance + 0.5f;

            // If existing path exists, arrived without moving
            if (owner.Mobility.TryCreatePath(goalPoint, out movePath))
            {
                // Move towards the path if it is sufficiently far away
                if (movePath.length > goalDist)
                {
                    moveGoal.speed = AIMoveSpeedType.Normal;
                    status = TaskTreeStatus.Failure;
                }
                // We are within range, stop without moving
                else
                {
                    moveGoal.speed = AIMoveSpeedType.Stopped;
                    status = TaskTreeStatus.Success;
                }
            }

            owner.Mobility.SetMoveGoal(moveGoal);
            return status;
        }

        private bool TryFindWanderGoal(out Vector3 wanderPoint)
        {
            switch (goalType)
            {
                case GoalType.Local:
                    // Attempt to find a point nearby to return
                    if (TryFindLocalWanderGoal(out wanderPoint))
                        return true;
                    break;

                case GoalType.Waypoint:
                    // Search for a point in the region proscribed by waypoitns
                    if (TryFindWaypointWanderGoal(out wanderPoint))
                        return true;
                    break;
            }

            wanderPoint = owner.Position;
            return false;
        }

        private bool TryFindLocalWanderGoal(out Vector3 wanderPoint)
        {
            Vector3 origin = owner.Position;
            Vector3 direction = owner.ForwardDirection;
            float length = GetWanderRadius();
            float goalRadiusSq = owner.Mobility.StoppingDistanceSq + 0.25f;

            for (int i = 0; i < randomCheckAttempts; i++)
            {
                direction = MathHelper.RandomDirectionXZ();
                if (owner.Mobility.TryGetPathablePointInDirection(origin, direction, length, true, out Vector3 goal))
                {
                    // Points closer than the stop radius are rejected, since the agent would count
                    // as arrived without moving.
                    if (Vector3.SqrMagnitude(goal - origin) >= goalRadiusSq)
                    {
                        wanderPoint = goal;
                        goalMode = GoalMode.Wander;
                        failedGoalCounter = 0;
                        return true;
                    }
                }
            }

            // Leave without moving
            wanderPoint = owner.Position;
            // Every failure adds one; ShouldWander blocks wandering after four in a row until a
            // success or Reset clears it.
            failedGoalCounter++;
            return false;
        }

        private bool TryFindWaypointWanderGoal(out Vector3 wanderPoint)
        {
            Vector3 origin = centerPoint;
            Vector3 direction = owner.ForwardDirection;
            float length = GetWanderRadius();
            float goalRadiusSq = owner.Mobility.StoppingDistanceSq + 0.25f;

            // Attempt to find a point aligned with the center of the waypoint
            for (int i = 0; i < randomCheckAttempts; i++)
            {
                direction = MathHelper.RandomDirectionXZ();
                // The first probe picks a spot around the waypoint center; the second probes from
                // the agent toward that spot, so the result must be reachable along a line from
                // where the agent stands.
                if (owner.Mobility.TryGetPathablePointInDirection(origin, direction, length, true, out Vector3 centerGoal))
                {
                    origin = owner.Position;
                    direction = centerGoal - owner.Position;
                    if (owner.Mobility.TryGetPathablePointInDirection(origin, direction, length, true, out Vector3 goal))
                    {
                        if (Vector3.SqrMagnitude(goal - origin) >= goalRadiusSq)
                        {
                            wanderPoint = goal;
                            goalMode = GoalMode.Wander;
                            failedGoalCounter = 0f;
                            return true;
                        }
                    }
                }
            }

            wanderPoint = owner.Position;
            failedGoalCounter++;
            return false;
        }

        private float GetWanderRadius()
        {
            // e.g. a range of 2 to 6 and a modifier of 0.5 give a radius between 1 and 3.
            return MathHelper.RandomFloat(config.WanderRadiusMin, config.WanderRadiusMax) * radiusModifier;
        }

        public override void Reset()
        {
            idleTimer = 0f;
            goalMode = GoalMode.None;
            failedGoalCounter = 0f;
        }

        struct StateData
        {
            public float idleTimer;
            public float radiusModifier;
            public float goalCounter;

            public int goalMode;
            public int goalType;
            /// <summary>
            /// waypointId is never filled or read, so the waypoint itself is not restored by a
            /// load.
            /// </summary>
            public string waypointId;
            public Vector3 centerPoint;
            public Vector3 wanderPoint;

            public AIMoveGoal goal;
        }
    }
}
