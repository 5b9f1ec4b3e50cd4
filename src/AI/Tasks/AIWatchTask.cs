using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.AI;

namespace Elnevel.AI.Tasks
{
    /// <summary>
    /// Walk to and around towards a specified 'watch' point
    /// Waypoints are connected together via a path
    /// </summary>
    public class AIWatchTask : AITask
    {
        // --- Configuration properties
        AIWatchConfig config => GetConfiguration<AIWatchConfig>();

        // --- Runtime properties
        public override bool ShouldSave => hasGoal;
        private AIWaypointPathInfo pathInfo;
        private AIWaypointGoal currentGoal;
        private AIWaypointGoal nextGoal;
        private AIMoveGoal moveGoal;
        private AIPathInfo movePath;

        private bool isWatching = false;
        private bool hasGoal = false;
        private float waitTimer = 0f;
        private float duration = 0f;

        private AIWaypointPath path;
        private AIWaypoint waypoint;
        private Vector3 positionOffset;
        private Vector3 goalPosition;
        private AISenseModifierConfig senseModifier;
        private bool ignoreSearch = false;

        public AIWatchTask(AIWatchConfig config, AIEntity ai)
            : base(config, ai)
        {
            currentGoal = new AIWaypointGoal(0);
            nextGoal = new AIWaypointGoal(0);
            moveGoal = new AIMoveGoal();
            movePath = new AIPathInfo();
            // A negative duration means no extra wait is set at the watch point.
            duration = -1f;
        }

        public override object SaveData()
        {
            var data = new StateData();
            data.pathId = path ? path.PathID : string.Empty;
            data.hasGoal = hasGoal;
            data.currentGoal = currentGoal;
            data.goalPosition = goalPosition;
            return data;
        }

        public override void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            hasGoal = data.hasGoal;
            currentGoal = data.currentGoal;
            goalPosition = data.goalPosition;

            // Try to obtain the path and point to set the correct sense modifier
            GameManager.AIManager.TryGetWaypointPath(data.pathId, out path);
            // Only the sense modifier is restored here; it is not re-applied to the Sense
            // component.
            if (path && path.TryGetWaypoint(currentGoal.pointIndex, out AIWaypoint point))
                senseModifier = point.SenseModifier;
        }


        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder.Sequence("FaceGoal")                     // Main tree to stay at and watch the current geat
                .Condition("ShouldWatch", (t) => ShouldWatch())     // False if the agent is in combat
                .Repeater("Wait", (t) => !IsWaiting())              // Wait if we reached the watch point
                    .Sequence("SetGoal")                            // Goal finding tree
                        .Condition("FindNextGoal", (t) => TryGetNextGoal()) // Select next goal in pathing
                        .Selector("AtGoal")                         // Finalize the goal at the current point
                            .Condition("InWatch", (t) => isWatching) // Already watiing at position, continue
                            .Sequence("StopAtGoal")                    // Otherwise attempt to move to the point
                                .Do("WithinGoalLength", (t) => WithinGoalLength())                                   // Move within 0.1 of the goal
                                .Do("UpdateMoveGoal", (t) => StopAtGoal())                                          // Stop at the goal
                                .End() // Stop at goal
                            .Do("ApplyGoal", (t) => ApplyMoveGoal())// Assume pathing on to next goal
                        .End()  // AtGoal
                    .End()  // SetGoal                
            .End().Build(); // Main tree
        }

        private bool ShouldWatch()
        {
            // If we have an existing target, don't think about watching for now
            if (owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget)
                return false;

            // If we are not in an ignore search state but in a search state,
            // don't think about watching while we are actively searching for something
            if (!ignoreSearch && owner.HasComponent(AIComponentFlags.Think) && owner.Think.InSearchState)
                return false;

            return true;
        }

        private bool IsWaiting()
        {
            // Decrement our wait timer
            if (waitTimer > 0f)
            {
                waitTimer -= deltaTime;
                if (waitTimer <= 0f)
                    Complete(); // Complete as per AI behaviour
            }

            // Still waiting for the wait timer to run out
            return waitTimer > 0f;
        }

        public void SetIgnoreSearch(bool ignoreSearch)
        {
            this.ignoreSearch = ignoreSearch;
        }

        public void SetWatchDuration(float duration)
        {
            this.duration = duration;
        }

        public TaskTreeStatus WithinGoalLength()
        {
            return WithinGoalLength(owner.Mobility.StoppingDistance + 0.1f);
        }

        public TaskTreeStatus WithinGoalLength(float length)
        {
            // Can only decide to goal based on actual position
            if (!owner.Mobility.IsOnPathableArea)
            {
                moveGoal = new AIMoveGoal(goalPosition)
                {
                    speed = AIMoveSpeedType.Stopped,
                    speedMod = 1.0f,
                    accelerationMod = 1.0f,
                    face = new AIFaceGoal(AIFaceType.MoveDirection)
                };
                hasGoal = false;
            }
            else if (owner.Mobility.RemainingPathDistance <= length)
                return TaskTreeStatus.Success;

            return TaskTreeStatus.Running;
        }


        private TaskTreeStatus StopAtGoal()
        {
            moveGoal.target = goalPosition;
            moveGoal.speed = AIMoveSpeedType.Stopped;
            moveGoal.face.faceType = currentGoal.setFacing ? AIFaceType.SetDirection : AIFaceType.MoveDirection;
            moveGoal.face.target = currentGoal.forward;
            moveGoal.path = movePath;

            // Apply sense modifier
            if (owner.HasComponent(AIComponentFlags.Sense))
            {
                // If this waypoint has a sense modifier, apply it
                if (waypoint && waypoint.ApplySenseModifier)
                {
                    senseModifier = waypoint.SenseModifier;
                    // The modifier is remembered so it can be removed when a target appears or the
                    // alert state rises.
                    owner.Sense.AddSenseModifier(senseModifier);
                }
                // Otherwise, attempt to remove the modifier
                else if (senseModifier)
                    owner.Sense.RemoveSenseModifier(senseModifier);
            }

            // Try to obtain the ignore search mode
            if (ignoreSearch && owner.HasComponent(AIComponentFlags.Think) && owner.Think.TryGetSearchTask(out AISearchTask search))
                search.SetSearchIgnore(ignoreSearch);

            owner.Mobility.SetMoveGoal(moveGoal);
            isWatching = true;
            if (duration > 0f)
                waitTimer = duration;
            return TaskTreeStatus.Success;
        }

        private bool TryGetNextGoal()
        {
            if (path == null)
                return false;

            bool foundGoal = false;
            // Records the previous index before it is overwritten, so the path search can see
            // where the agent came from.
            pathInfo.lastIndex = pathInfo.index;
            
            // If we have a goal, find a feasible next goal
            if (hasGoal)
            {
                pathInfo.index = currentGoal.pointIndex;
                pathInfo.direction = currentGoal.direction;
                int count = currentGoal.remainingIndexes.Count;
                // A random order leaves the goal sharing pathInfo's list; then there is nothing to copy.
                if (count > 0 && currentGoal.remainingIndexes != pathInfo.remainingIndexes)
                {
                    pathInfo.remainingIndexes.Clear();
                    for (int i = 0; i < count; i++)
                        pathInfo.remainingIndexes.Add(currentGoal.remainingIndexes[i]);
                }
                foundGoal = path.TryFindNextGoal(pathInfo, AIWaypointTypes.All, positionOffset, ref nextGoal);
            }
            // Find the current goal we are standing at
            else
            {
                foundGoal = path.TryGetGoal(pathInfo, positionOffset, ref nextGoal);
            }

            if (foundGoal)
            {
                SetWaypointGoal(nextGoal);
                return true;
            }

            // With no new goal found, an existing goal is kept and the tree carries on with it.
            return hasGoal;
        }


        private TaskTreeStatus ApplyMoveGoal()
        {
            Vector3 watchPoint = currentGoal.position;
            // Try to get the waypoint position as the new move goal
            if (owner.Mobility.TryCreatePath(watchPoint, out movePath))
            {
                // If we are already within the stopping distance of the goal position, immediately stop
                goalPosition = movePath.EndPoint;
                // Already close enough: go straight to the watch stance without issuing a move.
                if (owner.Mobility.IsWithinStoppingDistance(goalPosition))
                    StopAtGoal();
                // Apply normal movement
                else
                {
                    moveGoal.target = goalPosition;
                    moveGoal.speed = AIMoveSpeedType.Normal;
                    moveGoal.speedMod = 1.0f;
                    moveGoal.accelerationMod = 1.0f;
                    moveGoal.face.faceType = AIFaceType.MoveDirection;
                    moveGoal.face.faceSpeedMod = 1.0f;
                    moveGoal.path = movePath;
                    owner.Mobility.SetMoveGoal(moveGoal);
                }
                return TaskTreeStatus.Success;
            }
            else
                return TaskTreeStatus.Failure;
        }


        private TaskTreeStatus SetWaypointGoal(AIWaypointGoal goal)
        {
            currentGoal = goal;
            hasGoal = true;
            // The config wait time takes priority whenever a config is present; the waypoint's own
            // wait time is used only without one.
            waitTimer = config ? config.WaitTime : goal.waitTime;
            path.TryGetWaypoint(goal.pointIndex, out waypoint);
            return TaskTreeStatus.Success;
        }

        public void SetPath(AIWaypointPath path, AIWaypointPathParams pathParams)
        {
            this.path = path;
            pathInfo = new AIWaypointPathInfo
            {
                order = pathParams.order,
                index = pathParams.index,
                min = pathParams.min,
                max = pathParams.max,
                direction = pathParams.direction,
                remainingIndexes = new List<int>(path.Length)
            };
        }

        /// <summary>
        /// Mark as completed - indicates that this task is no longer attempting to watch
        /// </summary>
        public override void Complete()
        {
            base.Complete();

            // Restore ignore search
            if (ignoreSearch && owner.HasComponent(AIComponentFlags.Think) && owner.Think.TryGetSearchTask(out AISearchTask search))
            {
                ignoreSearch = false;
                search.SetSearchIgnore(ignoreSearch);
            }

            isWatching = false;
        }

        public override void Reset()
        {
            base.Reset();

            // Allow for objects to be added as needed
            isWatching = false;
            hasGoal = false;
            waitTimer = 0f;
            // Clearing the path makes TryGetNextGoal fail until SetPath is called again.
            path = null;
            ignoreSearch = false;
        }

        public override void OnAlertLevel(AIAlertLevel alertLevel)
        {
            // When the alert level occurs, remove the existing sense modifier when the
            // level is beyond an initial investigation
            if (owner.HasComponent(AIComponentFlags.Sense) && senseModifier)
            {
                // Remove the sense modifier as we are definitely in an alert and non-search state
                if (owner.HasComponent(AIComponentFlags.Think) && owner.Think.TryGetSearchTask(out AISearchTask search) &&
                    search.InSearchState && !search.InInitialScan)
                {
                    owner.Sense.RemoveSenseModifier(senseModifier);
                    senseModifier = null;
                }
            }

            // For now, just stop watching and enable investigation
            isWatching = false;
        }

        public override void OnChangeTarget(GameObject target)
        {
            // Remove the sense modifier on setting a target
            if (owner.HasComponent(AIComponentFlags.Sense) && senseModifier)
            {
                owner.Sense.RemoveSenseModifier(senseModifier);
                senseModifier = null;
            }

            // Remove any alert blocks
            if (ignoreSearch && owner.HasComponent(AIComponentFlags.Think) && owner.Think.TryGetSearchTask(out AISearchTask search))
            {
                ignoreSearch = false;
                search.SetSearchIgnore(ignoreSearch);
            }

            // Obtain the target and also stop watching
            isWatching = false;
        }

        public override void OnChangeMoveGoal(AIMoveGoal goal)
        {
            // Do nothing at current time
        }

        /// <summary>
        /// State information between path, target point and waiting status
        /// </summary>
        struct StateData
        {
            public string pathId;
            public bool hasGoal;
            public AIWaypointGoal currentGoal;
            public Vector3 goalPosition;
        }
    }
}
