/*
 * Reacts to an obstacle in the owner's path. SetObstacle stores the current move goal and halts
 * the owner in front of the obstacle. Navigate runs each tick and chooses to wait, sidestep or
 * give up. Sidestepping linecasts right, left and then backwards, and moves toward the first clear
 * side. Giving up, or ClearObstacle, restores the stored goal. The avoidance timer acts as a
 * cooldown that blocks new sidesteps and delays clearing the obstacle state.
 */
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.AI.Tasks
{
    [System.Serializable]
    public class AIAvoidanceTask : AITask
    {
        /// <summary>
        /// The linecast is raised by this height so that it runs above the ground.
        /// </summary>
        const float blockCheckHeight = 0.25f;
        /// <summary>
        /// Added to twice the agent radius to get the probe length; with a radius of 0.5 the probe
        /// is 2.5 units.
        /// </summary>
        const float blockCheckDistance = 1.5f;

        bool hasObstacle;

        float avoidanceTimer;
        float stuckTimer;

        AIPathObstacle currentObstacle;
        AIEntity otherAI;
        AIMoveGoal moveGoal;
        /// <summary>
        /// The move goal from before the first obstacle, restored when the obstacle is ignored or
        /// cleared.
        /// </summary>
        AIMoveGoal lastGoal;

        public AIAvoidanceTask(AIAvoidanceConfig config, AIEntity ai) : base(config, ai)
        {
            moveGoal = default(AIMoveGoal);
            currentObstacle = new AIPathObstacle();
        }

        /// <summary>
        /// The `as` operator yields null when taskConfig is not an AIAvoidanceConfig.
        /// </summary>
        private AIAvoidanceConfig config => taskConfig as AIAvoidanceConfig;

        /// <summary>
        /// A single action node, so each tick of this tree is one Navigate call.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder
                .Sequence("Avoid")
                .Do("Navigate", (t) => { return Navigate(); })
                .End()
                .Build();
        }

        public bool HasObstacle()
        {
            return hasObstacle;
        }

        public bool IsObstacle(GameObject gameObject)
        {
            return currentObstacle.gameObject == gameObject;
        }

        /// <summary>
        /// Obstacles of type None are ignored. otherAI is updated only for AI obstacles that
        /// resolve to an AIEntity.
        /// </summary>
        public void SetObstacle(AIPathObstacle obstacle)
        {
            if (obstacle.obstacleType != AIPathObstacleTypes.None)
            {
                currentObstacle = obstacle;
                if (currentObstacle.obstacleType == AIPathObstacleTypes.AI && currentObstacle.gameObject.TryFindEntity(out EntityBehaviour entity))
                {
                    if (entity is AIEntity aiEntity)
                    {
                        otherAI = aiEntity;
                    }
                }

                // Captured only on the first obstacle. Otherwise a second obstacle would save the
                // stopped goal set below as the goal to return to.
                if (!hasObstacle)
                {
                    lastGoal = owner.Mobility.MoveGoal;
                }
                
                moveGoal.target = obstacle.position;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                owner.Mobility.SetMoveGoal(moveGoal, true, true);
                hasObstacle = true;
            }
        }

        public void ClearObstacle()
        {
            currentObstacle.Clear();
            owner.Mobility.SetMoveGoal(lastGoal);
            // During an active avoidance cooldown hasObstacle stays set. Navigate clears it while
            // counting down if the obstacle type reads None.
            if (avoidanceTimer <= 0f)
            {
                hasObstacle = false;
            }
            stuckTimer = 0f;
        }

        private TaskTreeStatus Navigate()
        {
            // Handle Navigation actions every frame
            if (avoidanceTimer > 0f)
            {
                avoidanceTimer -= deltaTime;
                // Reset stuck timer and remove obstacle status so we can properly avoid
                // Allow it to stay in stuck mode so we can reset it.
                if (currentObstacle.obstacleType == AIPathObstacleTypes.None)
                {
                    stuckTimer = 0f;
                    hasObstacle = false;
                }
            }

            // Determine the most appropriate avoidance action
            // First, determine if we're at the end of our time.
            // Second, determine if an AI has a blocking obstacle they're not avoiding (might be stuck against a wall)
            // Ex) Guard vs Guard
            // Third, default back to avoiding.
            AIPathObstacleResults result = AIPathObstacleResults.None;
            // The stuck clock runs only while an obstacle is set. With StuckTime 2 and 0.5 s
            // ticks, the fourth tick switches to Ignore.
            if (hasObstacle)
            {
                stuckTimer += deltaTime;
            }
            if (stuckTimer >= config.StuckTime)
            {
                result = AIPathObstacleResults.Ignore;
            }
            else if (currentObstacle.obstacleType == AIPathObstacleTypes.AI)
            {
                // If the other AI is itself blocked, this one waits; otherwise it tries to get
                // around it. Non-AI obstacles below the stuck time produce None, leaving the owner
                // stopped where SetObstacle put it.
                if (otherAI.Think.TaskTree.HasObstacles())
                {
                    result = AIPathObstacleResults.Wait;
                }
                else
                {
                    result = AIPathObstacleResults.Avoid;
                }
            }

            // Try to avoid the obstacle one way or another
            switch (result)
            {
                case AIPathObstacleResults.Wait:
                    Debug.Log(owner.name + " is waiting because of " + currentObstacle.gameObject.name + ".");
                    Wait();
                    break;
                case AIPathObstacleResults.Avoid:
                    Debug.Log(owner.name + " is avoiding because of " + currentObstacle.gameObject.name + ".");
                    TryAvoid(currentObstacle);
                    break;
                case AIPathObstacleResults.Ignore:
                    Debug.Log(owner.name + " is ignoring because of " + currentObstacle.gameObject.name + ".");
                    // Giving up restores the original goal and starts the cooldown, so TryAvoid
                    // will not sidestep again until it expires.
                    moveGoal = lastGoal;
                    owner.Mobility.SetMoveGoal(moveGoal);
                    avoidanceTimer = config.AvoidanceTime;
                    stuckTimer = 0f;
                    break;
            }

            // Don't ever stop this task from running
            return TaskTreeStatus.Failure;
        }

        enum FaceDirections
        {
            Forwards,
            Right,
            Left,
            Backwards
        }

        /// <summary>
        /// Indexed by the FaceDirections values, so the order here must match the enum: forwards 0,
        /// right 90, left -90, backwards 180.
        /// </summary>
        static float[] FaceAngles = new float[] { 0f, 90f, -90f, 180f };

        private TaskTreeStatus MoveDirection(FaceDirections direction)
        {
            float angle = FaceAngles[(int)direction];
            // Unit vector from the owner toward the obstacle, rotated about the up axis for every
            // direction except Forwards.
            Vector3 forwardFromObstacleToMe = (currentObstacle.position - owner.Position).normalized;
            if (angle != 0f)
            {
                forwardFromObstacleToMe = Quaternion.AngleAxis(angle, Vector3.up) * forwardFromObstacleToMe;
            }

            // The destination is one unit from the obstacle along the rotated direction. The speed
            // is taken from the stored goal.
            Vector3 target = currentObstacle.position + forwardFromObstacleToMe;
            moveGoal.target = target;
            moveGoal.speed = lastGoal.speed;
            owner.Mobility.SetMoveGoal(moveGoal);
            avoidanceTimer = config.AvoidanceTime;
            return TaskTreeStatus.Success;
        }

        private bool TryAvoid(AIPathObstacle obstacle)
        {
            if (avoidanceTimer > 0f)
            {
                return false;
            }

            // Starts at 1, so Forwards is never tried. Right is checked before Left, and Backwards
            // last. If every probe is blocked, the owner waits.
            for (int i = 1; i < FaceAngles.Length; i++)
            {
                FaceDirections direction = (FaceDirections)i;
                if (CheckDirection(obstacle, direction, out Vector3 points))
                {
                    MoveDirection(direction);
                    return true;
                }
            }
            Wait();
            return false;
        }

        private bool Wait()
        {
            moveGoal.speed = AIMoveSpeedType.Stopped;
            moveGoal.target = currentObstacle.position;
            owner.Mobility.SetMoveGoal(moveGoal, true, true);
            return true;
        }

        private bool CheckDirection(AIPathObstacle obstacle, FaceDirections faceDirection, out Vector3 position)
        {
            Vector3 checkStart = owner.Position;
            // Side probes run from the owner to a point beside the obstacle. The backwards probe
            // runs from the owner to a point beside the owner itself.
            Vector3 checkEnd = faceDirection == FaceDirections.Backwards ? owner.Position : obstacle.position;
            Vector3 offsetFromObstacleToMe = (obstacle.position - owner.Position).normalized;
            offsetFromObstacleToMe.y = 0f;
            // The offset has length twice the agent radius plus blockCheckDistance, rotated by the
            // direction's angle.
            Vector3 offsetFromTarget = Quaternion.AngleAxis(FaceAngles[(int)faceDirection], Vector3.up) * offsetFromObstacleToMe * (owner.Mobility.AgentRadius * 2f + blockCheckDistance);
            checkEnd += offsetFromTarget;
            position = checkEnd;

            checkStart.y += blockCheckHeight;
            checkEnd.y += blockCheckHeight;

            Debug.DrawLine(owner.Position + new Vector3(0f, blockCheckHeight, 0f), obstacle.position + new Vector3(0f, blockCheckHeight, 0f), Color.red, 5f);
            Debug.DrawLine(checkStart, checkEnd, Color.cyan, 5f);

            // Hits on triggers are ignored. A hit on config.BlockLayer marks the direction as
            // blocked and reports the hit point instead of the probe end.
            if (UnityEngine.Physics.Linecast(checkStart, checkEnd, out RaycastHit hit, config.BlockLayer, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
                return false;
            }
            return true;
        }
    }
}
