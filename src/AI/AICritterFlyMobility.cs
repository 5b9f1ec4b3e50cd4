/*
 * Moves a single flying critter along a flight path and drives the blend between its grounded and
 * flying animations. Each MoveAlongPath overload, and MoveTo, stores an AICritterFlightPathInfo in
 * pathInfo, takes its end point as moveGoal, sets hasGoal and then calls ApplyMoveGoal, which
 * picks the takeoff and blend animations and wakes the component. While hasGoal is set, OnUpdate
 * moves the critter either along spline segments or point to point, turns it toward its motion,
 * and FixedUpdate keeps refreshing the ground check. On arrival, OnReachGoal either stops or
 * starts a new reversed or repeated path, depending on the path's end behaviour. The path state is
 * saved only while a goal is active, and on load it is rebuilt into a new path.
 */
using Elnevel;
using Elnevel.Entity;
using Elnevel.Utility;
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel.AI
{
    public class AICritterFlyMobility : EntityComponent, ISaveComponent
    {
        [SerializeField]
        private AICritterFlyMobilityConfig config;
        /// <summary>
        /// Captured once in OnInitialize from the spawn position and only read through BasePosition
        /// afterwards.
        /// </summary>
        private Vector3 basePosition;
        private AIModel model;
        /// <summary>
        /// End point of the current path, or the critter's own position when the path reports no
        /// end point; OnReachGoal snaps the transform onto it.
        /// </summary>
        private Vector3 moveGoal;
        private bool hasGoal;
        /// <summary>
        /// Recomputed at the start of every OnUpdate and again in ApplyMoveGoal.
        /// </summary>
        private bool hasReachedGoal;
        private bool isGrounded;        // Being on a ground RTAG
        private AICritterFlightPathInfo pathInfo;

        /// <summary>
        /// Together with groundingRaycastOffset the ray starts 0.25 above the critter and runs 0.5
        /// down, so it counts ground from 0.25 above to 0.25 below the critter's position.
        /// </summary>
        private const float groundingRaycastDist = 0.5f;
        // Fly height used when no path is specified
        private const float fallbackPathHeight = 30;
        // Offset raycast position from critter
        private const float groundingRaycastOffset = 0.25f;


        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Flat copy of the path's points and progress, so a critter saved mid-flight resumes at
        /// the same segment; the end behaviour enum is stored as an int.
        /// </summary>
        private struct StateData
        {
            public Vector3[] rawPoints;
            public Vector3[] points;
            public bool useSplines;
            public int currentSegmentIndex;
            public float segmentProgress;
            public float totalPathProgress;
            public bool faceEndPointDirection;
            public Quaternion endPointRotation;
            public int pathEndBehaviour;
        }

        private const string loadId = "ai_critter_fly_mobility";

        public AIEntity AIEntity => entityBehaviour as AIEntity;

        public bool IsGrounded => isGrounded;
        public bool UseSplines => config.UseSplines;
        public bool HasGoal => hasGoal;
        public Vector3 BasePosition => basePosition;

        /// <summary>
        /// A critter with no active path writes no state.
        /// </summary>
        public bool ShouldSave => hasGoal;
        public string LoadID => loadId;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            return new StateData()
            {
                rawPoints = pathInfo.RawPoints,
                points = pathInfo.Points,
                useSplines = pathInfo.UseSplines,
                currentSegmentIndex = pathInfo.CurrentSegmentIndex,
                segmentProgress = pathInfo.SegmentProgress,
                totalPathProgress = pathInfo.TotalPathProgress,
                faceEndPointDirection = pathInfo.FaceEndPointDirection,
                endPointRotation = pathInfo.EndPointRotation,
                pathEndBehaviour = (int)pathInfo.PathEndBehaviour,
            };
        }

        /// <summary>
        /// Data of any other type is ignored. The rebuilt path goes through MoveAlongPath, which
        /// resets moveGoal, the grounding check and the animations; a saved path with no points
        /// starts nothing.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                StateData data = (StateData)dataIn;

                AICritterFlightPathInfo newPathInfo = new AICritterFlightPathInfo(
                    data.rawPoints,
                    data.points,
                    data.currentSegmentIndex,
                    data.segmentProgress,
                    data.totalPathProgress,
                    data.faceEndPointDirection,
                    (AICritterPathEndBehaviour)data.pathEndBehaviour,
                    data.endPointRotation,
                    data.useSplines);

                MoveAlongPath(newPathInfo);
            }
        }

        /// <summary>
        /// The model and the motion blend timer are set only when the entity is an AIEntity. The
        /// blend timer's 0.5 second duration is the length of every non-instant SetFlyingAnimation
        /// change.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (entityBehaviour)
            {
                if (entityBehaviour as AIEntity is AIEntity ai)
                {
                    model = ai.Model;
                    model.AddBlendTimer(AIModel.ANIM_MOTION_BLEND_ID, 0.5f);

                    // Gives each critter a slightly different animation playback speed, between
                    // 0.9 and 1.1.
                    model.Animator.speed = Random.Range(0.9f, 1.1f);
                }
            }
            basePosition = transform.position;

            // Save
            SaveLoadManager.AddSaveComponent(entityBehaviour, this);
        }

        /// <summary>
        /// Snaps the blend straight to its pose, flying when no ground is found under the critter,
        /// so that a critter placed in the air does not start out in its grounded pose.
        /// </summary>
        private void Start()
        {
            isGrounded = HasGroundSurface();
            SetFlyingAnimation(!isGrounded, true);
        }

        #region Behaviour

        /// <summary>
        /// The component sleeps whenever there is no goal; ApplyMoveGoal calls Wake when a new path
        /// starts.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (hasGoal)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The ground check runs in the physics step only while moving; the arrival and path-start
        /// code make their own checks.
        /// </summary>
        private void FixedUpdate()
        {
            if (hasGoal)
            {
                isGrounded = HasGroundSurface();
            }
        }

        /// <summary>
        /// The arrival test runs before any motion, so the frame that moves the critter onto its
        /// goal leaves the snap and end behaviour to the next update.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Check on-reached-goal
            hasReachedGoal = HasReachedGoal();
            if (hasGoal)
            {
                if (hasReachedGoal)
                {
                    OnReachGoal();
                }
                else
                {
                    UpdateMotion(deltaTime);

                    // Face direction of motion
                    UpdateFacing(deltaTime);
                }
            }
        }

        private void UpdateMotion(float deltaTime)
        {
            // Update position
            if (pathInfo.UseSplines)
            {
                UpdateSplineMotion(deltaTime);
            }
            else
            {
                UpdateLinearMotion(deltaTime);
            }
        }

        /// <summary>
        /// Speed is turned into a fraction of the whole path: with MoveSpeed 8, a step of 0.02 s
        /// and TotalLength 40, progress grows by 8 × 0.02 / 40 = 0.004 each frame.
        /// </summary>
        private void UpdateSplineMotion(float deltaTime)
        {
            // Dt of total path length
            float dtProgress = config.MoveSpeed * deltaTime / pathInfo.TotalLength;
            pathInfo.UpdatePathProgress(dtProgress);

            // Update trajectory
            if (pathInfo.CurrentSegmentIndex < pathInfo.SegmentCount && pathInfo.TryGetCurrentSegment(out SplineSegment currentSegment))
            {
                Vector3 position = currentSegment.GetPosition(pathInfo.SegmentProgress);
                transform.position = position;
            }
        }

        /// <summary>
        /// Both traveledDist and the step are squared lengths. When the step would reach or pass
        /// the next point, the critter is placed exactly on it, and it moves on only if another
        /// segment exists. On the last point the critter rests there, which lets HasReachedGoal
        /// fire. Example: 0.1 away with speed 8 and a step of 0.02 s gives a step of 0.16; 0.0256 ≥
        /// 0.01, so it snaps.
        /// </summary>
        private void UpdateLinearMotion(float deltaTime)
        {
            if (pathInfo.TryGetNextPoint(out Vector3 nextPoint))
            {
                // Displacement of the critter 
                float traveledDist = Vector3.SqrMagnitude(nextPoint - transform.position);
                Vector3 movementDisplacement = Vector3.Normalize(nextPoint - transform.position) * config.MoveSpeed * deltaTime;
                Vector3 destination = movementDisplacement + transform.position;

                // Reached current point? Go to next point
                if (movementDisplacement.sqrMagnitude >= traveledDist)
                {
                    destination = nextPoint;
                    if (pathInfo.HasNextSegment())
                    {
                        pathInfo.IncrementPathProgress();
                    }
                }

                transform.position = destination;
            }
        }

        /// <summary>
        /// Only yaw is changed, because y is zeroed. A direction that is nearly vertical or zero is
        /// skipped, which keeps LookRotation from being fed a zero vector. Turning is capped per
        /// frame: at 30 deg/s and a step of 0.02 s the critter turns at most 0.6 degrees.
        /// </summary>
        private void UpdateFacing(float deltaTime)
        {
            // Align critter with velocity
            Vector3 moveDirection = transform.forward;
            if (pathInfo.UseSplines)
            {
                if (pathInfo.TryGetCurrentSegment(out SplineSegment currentSegment))
                {
                    moveDirection = currentSegment.GetVelocity(pathInfo.SegmentProgress).normalized;
                }
            }
            else
            {
                if (pathInfo.TryGetNextPoint(out Vector3 nextPoint))
                {
                    moveDirection = (nextPoint - transform.position).normalized;
                }
            }
            // Flatten spline in y-axis
            moveDirection.y = 0;
            if (moveDirection.magnitude < 0.001f)
            {
                return;
            }

            Quaternion endRotation = Quaternion.LookRotation(moveDirection);
            // Angular velocity is measured in deg/sec
            float angularMotion = config.AngularVelocity * deltaTime;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, endRotation, angularMotion);
        }

        /// <summary>
        /// The Land animation and the grounded blend play only for a Stop path that ends on ground;
        /// otherwise the flying pose remains. Clearing hasGoal lets ShouldSleep put the component
        /// to sleep. PingPong and Loop build a new path from the current position, reversed or not,
        /// and hand it to MoveAlongPath, which sets a fresh moveGoal.
        /// </summary>
        private void OnReachGoal()
        {
            // We reached the goal, get final touches and stop moving
            transform.position = moveGoal;
            if (pathInfo.FaceEndPointDirection)
            {
                transform.rotation = pathInfo.EndPointRotation;
            }
            isGrounded = HasGroundSurface();
            switch (pathInfo.PathEndBehaviour)
            {
                case AICritterPathEndBehaviour.Stop:
                    if (isGrounded)
                    {
                        SetFlyingAnimation(false, false);
                        model.PlayAnimation(AIModel.Animations.Land);
                    }
                    hasGoal = false;
                    break;
                case AICritterPathEndBehaviour.PingPong:
                    {
                        AICritterFlightPathInfo revPath = new AICritterFlightPathInfo(transform.position, pathInfo, invert: true);
                        MoveAlongPath(revPath);
                        break;
                    }
                case AICritterPathEndBehaviour.Loop:
                    {
                        AICritterFlightPathInfo path = new AICritterFlightPathInfo(transform.position, pathInfo, invert: false);
                        MoveAlongPath(path);
                        break;
                    }
            }
        }
        #endregion

        /// <summary>
        /// Check position for underlying ground
        /// </summary>
        /// <returns></returns>
        private bool HasGroundSurface()
        {
            bool didHit = UnityEngine.Physics.Raycast(transform.position + Vector3.up * groundingRaycastOffset, Vector3.down, groundingRaycastDist, config.GroundLayer);
            if (didHit)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Arrival needs both the last segment and a squared distance under 0.1, meaning within
        /// about 0.32 units of moveGoal; with no path it is false.
        /// </summary>
        private bool HasReachedGoal()
        {
            return (pathInfo != null && pathInfo.IsOnLastSegment() && Vector3.SqrMagnitude(transform.position - moveGoal) < 0.1f);
        }

        /// <summary>
        /// True as soon as a Stop path reaches its last segment, whatever the distance;
        /// AICritterFlyThink uses it to hand over a circling path before the critter lands.
        /// </summary>
        public bool IsNearGoal()
        {
            if (hasGoal && pathInfo != null && pathInfo.PathEndBehaviour == AICritterPathEndBehaviour.Stop
                && pathInfo.IsOnLastSegment())
            {
                return true;
            }
            return false;
        }

        #region Pathing
        /// <summary>
        /// An empty array is ignored and the current path is kept. The new path starts at the
        /// current position, ends with Stop, does not turn to an end rotation, and takes its spline
        /// setting from the config.
        /// </summary>
        public void MoveAlongPath(Vector3[] pathPoints)
        {
            if (pathPoints.Length > 0)
            {
                pathInfo = new AICritterFlightPathInfo(
                    transform.position,
                    pathPoints,
                    faceEndPointDirection: false,
                    AICritterPathEndBehaviour.Stop,
                    config.UseSplines);

                if (!pathInfo.TryGetEndPoint(out moveGoal))
                {
                    moveGoal = transform.position;
                }
                hasGoal = true;

                ApplyMoveGoal();
            }
        }

        // Use an existing path (Used by the critter think to perform specific behaviours for special paths such as circling)
        public void MoveAlongPath(AICritterFlightPathInfo newPath)
        {
            // The given path object is stored as it is, with whatever segment and progress it
            // already holds; LoadData relies on this to resume a saved flight. Paths with no
            // points are ignored.
            if (newPath.PathPointCount > 0)
            {
                pathInfo = newPath;

                if (!pathInfo.TryGetEndPoint(out moveGoal))
                {
                    moveGoal = transform.position;
                }
                hasGoal = true;

                ApplyMoveGoal();
            }
        }

        public void MoveAlongPath(AICritterFlightPathParameters pathParameters)
        {
            // Parameters without a valid path are ignored, and any current path stays in use.
            if (pathParameters.HasValidPath)
            {
                pathInfo = new AICritterFlightPathInfo(
                    transform.position,
                    pathParameters,
                    config.UseSplines);

                if (!pathInfo.TryGetEndPoint(out moveGoal))
                {
                    moveGoal = transform.position;
                }
                hasGoal = true;

                ApplyMoveGoal();
            }
        }

        /// <summary>
        /// Fly to a specific point, IMPORTANT: This is a "direct" movement function, designed for slight changes. It does not perform any pathfinding!
        /// </summary>
        /// <param name="destination"></param>
        public void MoveTo(Vector3 destination)
        {
            // A path of a single point, flown from the current position with Stop at the end.
            MoveAlongPath(new Vector3[] { destination });
        }
        #endregion

        /// <summary>
        /// When the goal already counts as reached, the blend snaps straight to its pose. Otherwise
        /// a critter standing on ground plays Takeoff, the blend moves toward flying over the blend
        /// timer's duration, and Wake makes OnUpdate run.
        /// </summary>
        private void ApplyMoveGoal()
        {
            isGrounded = HasGroundSurface();

            hasReachedGoal = HasReachedGoal();
            if (hasReachedGoal)
            {
                SetFlyingAnimation(!isGrounded, true);
            }
            else
            {
                // If on the ground, must play takeoff animation
                if (isGrounded)
                {
                    model.PlayAnimation(AIModel.Animations.Takeoff);
                }
                // Mobilize animations
                SetFlyingAnimation(true, false); 

                Wake();
            }
        }

        /// <summary>
        /// A value of 1 means flying and 0 means grounded. When instant, the value is set at once;
        /// otherwise the timer blends toward it.
        /// </summary>
        private void SetFlyingAnimation(bool isFlying, bool instant)
        {
            float value = isFlying ? 1.0f : 0.0f;
            if (instant)
            {
                model.SetBlendTimerValue(AIModel.ANIM_MOTION_BLEND_ID, value);
            }
            else
            {
                model.StartBlendTimer(AIModel.ANIM_MOTION_BLEND_ID, value);
            }
        }
    }
}
