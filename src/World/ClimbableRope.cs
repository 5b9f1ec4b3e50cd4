/*
 * Simulates and draws a climbable rope as a chain of points on a LineRenderer. Each physics step
 * moves the points by Verlet integration, where velocity is the gap between a point's current and
 * last position, then pulls neighbouring points back toward a shared segment length. Length
 * changes move currentLength toward targetLength at the extend or retract rate. Each length change
 * rebuilds the points as a straight vertical line below the anchor and marks the renderer and
 * collider dirty, and the update loops refresh them once per pass. A dynamic rope on a moving door
 * or platform re-anchors its points whenever its base moves, and re-measures the distance to the
 * ground. Saving stores the resting end state, the instigator, the dynamic parent and any physics
 * object hanging from the end joint.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;

namespace Elnevel.World
{
    /// <summary>
    /// A dynamic rope that can be climbed on.
    /// </summary>
    public class ClimbableRope : ClimbableEntity, ISaveComponent
    {
        /// <summary>
        /// A point in 3D space with current and past points.
        /// </summary>
        public struct LineSegment 
        {
            /// <summary>
            /// The gap between currentPoint and lastPoint is the point's motion for one step, which
            /// SimulatePhysics reads back as its velocity.
            /// </summary>
            public Vector3 currentPoint;
            public Vector3 lastPoint;

            public LineSegment(Vector3 point)
            {
                currentPoint = point;
                lastPoint = point;
            }

            /// <summary>
            /// Writing both points to the same position zeroes the implied velocity, so a rebuilt
            /// point starts at rest.
            /// </summary>
            public void SetPoints(Vector3 point)
            {
                currentPoint = point;
                lastPoint = point;
            }
        }

        /// <summary>
        /// Extending and Retracting are the in-motion states. UpdateMotion turns them into Extended
        /// and Retracted once the length is within targetThreshold of the target.
        /// </summary>
        private enum ClimbableState 
        {
            Extended,
            Extending,
            Retracted,
            Retracting
        }

        /// <summary>
        /// Only the resting end of the rope is stored. An id stays at its default value when its
        /// object has no save id or is not present.
        /// </summary>
        private struct StateData
        {
            public bool extended;
            public SaveObjectId instigatorId;
            public SaveObjectId dynamicParentId;
            public bool forceNoDeploy;
            public SaveObjectId dynamicChildId;
        }

        [SerializeField]
        private bool endJointMovesWithRope = true;

        [SerializeField]
        private float lineWidth = 0.1f;

        /// <summary>
        /// Sizes the point arrays once in OnInitialize, where segmentCount is also set to this
        /// value.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("numSegments")]
        private int segmentCountMax = 35;

        /// <summary>
        /// Subtracted from the length before it is split into segments, so the drawn line is
        /// shorter than currentLength. For example, a length of 8 with a clearance of 1 and 35
        /// points gives 7 / 34 ≈ 0.206 per segment.
        /// </summary>
        [SerializeField]
        private float floorClearanceLength = 1f;

        /// <summary>
        /// When a dynamic rope's measured maximum length falls below this value, the rope object is
        /// deactivated.
        /// </summary>
        [SerializeField]
        private float minDynamicLength = 1f;

        [Header("Physics")]
        [SerializeField]
        private bool simulatePhysics = true;

        /// <summary>
        /// Each step multiplies velocity by 1 / dampenFactor. A value of 1 keeps full velocity and
        /// a value of 2 halves it.
        /// </summary>
        [Range(1f, 2f)]
        [SerializeField]
        private float dampenFactor = 1f;

        /// <summary>
        /// gravity * deltaTime is added straight to each point's y every step. With -8 and a 0.02
        /// step that is -0.16, which then also carries into the next step's velocity.
        /// </summary>
        [Range(-1f, -10f)]
        [SerializeField]
        private float gravity = -8f;

        /// <summary>
        /// Number of ApplyConstraints passes per physics step. More passes hold the segment spacing
        /// closer to the target, and 0 skips constraints.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("numConstraintLoops")]
        private int constraintIterations = 5;

        [SerializeField]
        private bool allowSleep = true;

        /// <summary>
        /// The length counts as reached within this distance. It is also the smallest gap that
        /// makes SetTargetLength start motion.
        /// </summary>
        private const float targetThreshold = 0.1f;
        private const float sleepDelay = 1f;
        private const float colliderWidth = 0.5f;
        /// <summary>
        /// Delay before a single random sideways push. Instantly setting a resting state zeroes
        /// this timer, so no push happens.
        /// </summary>
        private const float wiggleTime = 0.25f;
        /// <summary>
        /// The distance in AddForceAtPosition is squared, so only points within 100 units can be
        /// chosen. Otherwise index 1 is used.
        /// </summary>
        private const float closestDistanceMaxSq = 10000f;
        private const float motionThresholdDistance = 0.001f;

        /// <summary>
        /// The object the rope hangs from. It decides the dynamic parent and whether the save is
        /// registered under an entity.
        /// </summary>
        [SerializeField]
        private GameObject parent;

        [SerializeField]
        private ClimbableState startState;

        /// <summary>
        /// FindDynamicParent clears this flag when no moving owner is found.
        /// </summary>
        [SerializeField]
        private bool isDynamic;

        private LineRenderer lineRenderer;

        [SerializeField]
        private Transform endJoint;

        /// <summary>
        /// Set when the save is registered under the parent's entity. It keeps ShouldSave true.
        /// </summary>
        private bool extendFromLoad;

        /// <summary>
        /// Lower bound of the length range, copied into currentLengthMin.
        /// </summary>
        [SerializeField]
        private float retractedLength;

        /// <summary>
        /// Both rates are units of length per second, used by UpdateMotion.
        /// </summary>
        [SerializeField]
        private float retractRate;

        [SerializeField]
        private float extendRate;

        [SerializeField]
        private float maxLength;

        /// <summary>
        /// A zero mask turns off the ground raycast, and maxLength is used as it is.
        /// </summary>
        [SerializeField]
        private LayerMask groundCheckMask;

        public float currentLength;

        /// <summary>
        /// Counts down in FixedUpdate. Reaching zero re-enables the collider and the climb trigger.
        /// </summary>
        [SerializeField]
        private float colliderDisableTimer;

        private bool wiggled;
        private bool resizeTrigger;

        /// <summary>
        /// The duration that ApplyCollisionIgnoreTime copies into colliderDisableTimer.
        /// </summary>
        public float disableColliderTime;

        [SerializeField]
        private FrobEntity frobLink;

        /// <summary>
        /// Makes ShouldSave true and lets SaveData record a physics object under endJoint.
        /// </summary>
        [SerializeField]
        private bool hasHangingObject;

        [Header("Editor")]
        [SerializeField]
        private bool debugMode;

        private float sleepTimer;
        private float wiggleTimer;
        /// <summary>
        /// The clamp range for the length. After OnInitialize, CalculateMaxLength can only lower
        /// currentLengthMax and never raise it.
        /// </summary>
        private float currentLengthMin;
        private float currentLengthMax;
        /// <summary>
        /// Target spacing between neighbouring points, derived in SetLength and enforced by
        /// ApplyConstraints.
        /// </summary>
        private float currentSegmentLength;
        private float targetLength;
        private int segmentCount;

        /// <summary>
        /// A collider around the rope for physics collision.
        /// </summary>
        private BoxCollider collider;

        /// <summary>
        /// Who caused the last motion.
        /// </summary>
        private GameObject lastInstigator;

        private Vector3 colliderSize;

        /// <summary>
        /// Buffer that UpdateRenderer fills and passes to SetPositions.
        /// </summary>
        private Vector3[] segmentPoints;

        /// <summary>
        /// Index 0 is the anchor at tr.position. The physics loop starts at 1, and the first
        /// constraint pair moves only its second point, so the anchor is never moved by the
        /// simulation.
        /// </summary>
        private LineSegment[] lineSegments;
        
        /// <summary>
        /// Whether the rope is in motion extending or retracting.
        /// </summary>
        public bool InMotion { get; private set; }

        /// <summary>
        /// Whether the renderer for the rope is out of date.
        /// </summary>
        private bool IsDirty { get; set; }

        private ClimbableState currentState;

        private Material ropeMaterial;

        /// <summary>
        /// Sound source used for moving the rope.
        /// </summary>
        private SoundSource motionSoundSource;

        /// <summary>
        /// Sound source used for the rope.
        /// </summary>
        private SoundSource soundSource;

        /// <summary>
        /// Whether the collision needs to be updated.
        /// </summary>
        private bool IsCollisionDirty { get; set; }

        /// <summary>
        /// Whether the rope is moving independently.
        /// </summary>
        private bool IsInDynamicMotion { get; set; }

        /// <summary>
        /// Whether the rope has had an initial state set.
        /// </summary>
        private bool HasSetState { get; set; }

        /// <summary>
        /// Base position at the last OnUpdate, used to detect dynamic movement.
        /// </summary>
        private Vector3 previousPosition;
        private PhysicsParenter ropeParenter;
        private GameObject dynamicParentGO;
        /// <summary>
        /// Set by LoadData and consumed in Start, where the reparenting is applied.
        /// </summary>
        private bool setDynamicParentOnSetup;
        /// <summary>
        /// Set when the parent sits on a physics entity. OnInitialize and LoadData then deactivate
        /// the rope.
        /// </summary>
        private bool forceNoDeploy;
        /// <summary>
        /// Written only by SimulatePhysics, so with physics off ShouldSleep never returns true.
        /// </summary>
        private bool shouldSleep;

        private const string loadID = "climbable";

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Save ID for saved games.
        /// </summary>
        public string LoadID => loadID;

        /// <summary>
        /// Whether data is needed for saving.
        /// </summary>
        public bool ShouldSave => extendFromLoad || hasHangingObject || startState != currentState;

        /// <summary>
        /// Version of save data.
        /// </summary>
        public SaveVersion SaveVersion => saveVersion;

        /// <summary>
        /// Save system flags for this component.
        /// </summary>
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        /// <summary>
        /// Generate data to save.
        /// </summary>
        public object SaveData()
        {
            StateData data = new StateData();
            
            ClimbableState state = currentState;
            // Extending counts as extended and Retracting as not, so a rope saved mid-motion loads
            // at the end it was heading toward.
            bool extended = state == ClimbableState.Extended || state == ClimbableState.Extending;
            data.extended = extended;
            data.forceNoDeploy = forceNoDeploy;

            // The instigator is stored only when it is another object. Loads and Start pass the
            // rope itself, which leaves a default id.
            if(lastInstigator && lastInstigator != gameObject && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId instigatorId))
            {
                data.instigatorId = instigatorId;
            }

            if(dynamicParentGO && SaveLoadManager.TryGetGameObjectSaveId(dynamicParentGO, out SaveObjectId parentId))
            {
                data.dynamicParentId = parentId;
            }

            // Records the PhysicsBehaviour found under endJoint so it can be put back on the joint
            // after loading.
            if(endJoint && hasHangingObject && endJoint.gameObject.TryGetComponentInChildren(out PhysicsBehaviour childPhysics) && SaveLoadManager.TryGetGameObjectSaveId(childPhysics.gameObject, out SaveObjectId childId))
            {
                data.dynamicChildId = childId;
            }

            return data;
        }
        
        /// <summary>
        /// Load data from a save.
        /// </summary>
        public void LoadData(object dataIn)
        {
            // The cast expects the boxed StateData returned by SaveData.
            StateData data = (StateData)dataIn;
            ClimbableState state = data.extended ? ClimbableState.Extended : ClimbableState.Retracted;
            forceNoDeploy = data.forceNoDeploy;

            if(SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject instigator))
            {
                lastInstigator = instigator;
            }

            // The reparenting under the dynamic parent waits until Start, through
            // setDynamicParentOnSetup.
            if(SaveLoadManager.TryFindGameObject(data.dynamicParentId, out dynamicParentGO))
            {
                setDynamicParentOnSetup = true;
            }

            if(SaveLoadManager.TryFindGameObject(data.dynamicChildId, out GameObject childObject))
            {
                // SetParent with true keeps the child's world position while it moves under
                // endJoint.
                childObject.transform.SetParent(endJoint, true);
            }

            if(forceNoDeploy)
            {
                gameObject.SetActive(false);
            }

            // Applied instantly, which also sets HasSetState so Start will not apply startState
            // over the loaded one.
            SetExtensionState(state, gameObject, true);
        }

        protected override void OnPreDestroy()
        {
            // The frobLink delegates were added in OnInitialize, so they are only removed when
            // initialization ran.
            if(HasInitialized)
            {
                if(frobLink)
                {
                    frobLink.RemoveMoveDirectionCondition(CanMoveDirection);
                    frobLink.RemoveMotionStartAction(OnStartMotion);
                    frobLink.RemoveMotionEndAction(OnStopMotion);
                }
            }

            SaveLoadManager.RemoveSaveObject(gameObject);

            Destroy(ropeMaterial);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            lineRenderer = GetComponent<LineRenderer>();

            collider = GetComponent<BoxCollider>();

            if(isDynamic)
            {
                ropeParenter = GetComponent<PhysicsParenter>();
                // May set forceNoDeploy and clear isDynamic, which the next check depends on.
                FindDynamicParent();
            }

            if(forceNoDeploy)
            {
                gameObject.SetActive(false);
            }

            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;

            // All point arrays share segmentCountMax and segmentCount equals it, so loops bounded
            // by segmentCount stay in range.
            segmentCount = segmentCountMax;
            segmentPoints = new Vector3[segmentCountMax];
            lineSegments = new LineSegment[segmentCountMax];

            // Starts at 0 even though the minimum is retractedLength. The first SetLength clamps
            // it into range and builds the points.
            currentLength = 0f;
            currentLengthMin = retractedLength;
            currentLengthMax = maxLength;
            wiggleTimer = wiggleTime;
            // Seeds the dynamic movement check so the first update compares against the start
            // position.
            previousPosition = tr.position;

            if(frobLink)
            {
                frobLink.AddMoveDirectionCondition(CanMoveDirection);
                frobLink.AddMotionStartAction(OnStartMotion);
                frobLink.AddMotionEndAction(OnStopMotion);
            }

            if(TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound))
            {
                entitySound.TryGetChannelSource(EntitySoundChannels.MotionBody, out motionSoundSource);
                entitySound.TryGetChannelSource(EntitySoundChannels.SFX, out soundSource);
            }

            // When the parent resolves to an entity, the save rides on that entity and the rope is
            // turned to point straight up in world space.
            if(parent && parent.TryFindEntity(out EntityBehaviour entity))
            {
                SaveLoadManager.AddSaveComponent(gameObject, entity, this);
                extendFromLoad = true;
                tr.up = Vector3.up;
            }
            else
            {
                SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Object, this);
            }
        }

        /// <summary>
        /// Returns 0 when there is no UpdatePriority.
        /// </summary>
        public override float GetUpdateIntervalTime()
        {
            float intervalTime = 0f;

            // Priority service requires camera position to not be skewed by height.
            if(UpdatePriority)
            {
                Vector3 position = GetUpdatePosition();
                // Replacing y with the camera's height leaves only the horizontal distance to
                // affect the interval.
                position.y = RenderManager.RenderCameraPosition.y;

                intervalTime = UpdatePriority.GetIntervalTime(position);
            }

            return intervalTime;
        }

        private void Start()
        {
            // HasSetState is already true if LoadData applied a state, so startState only applies
            // to an object that was not loaded.
            if(!HasSetState)
            {
                SetExtensionState(startState, gameObject, true);
            }

            if(setDynamicParentOnSetup)
            {
                // Puts the rope's parent object under the dynamic parent so it moves along with
                // it.
                parent.transform.parent = dynamicParentGO.transform;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // Order matters: points are re-anchored first, then the length advances, and the
            // renderer draws once at the end if anything changed.
            if(isDynamic)
            {
                // True when the base moved more than motionThresholdDistance since the last
                // update.
                IsInDynamicMotion = WithinDynamicMotionThreshold();
                previousPosition = tr.position;

                if(IsInDynamicMotion)
                {
                    // Rebuilds the straight line under the new anchor position and drops any sway.
                    UpdateSegmentPosition();
                }
            }

            if(InMotion)
            {
                UpdateMotion(deltaTime);
            }

            if(IsDirty)
            {
                UpdateRenderer();
                IsDirty = false;
            }
        }

        private void FixedUpdate()
        {
            float fixedDeltaTime = Time.fixedDeltaTime;

            // How long the collider should be ignored during motion.
            if(colliderDisableTimer > 0f)
            {
                colliderDisableTimer -= fixedDeltaTime;

                if(colliderDisableTimer <= 0f)
                {
                    collider.enabled = true;

                    if(climbableTrigger)
                    {
                        climbableTrigger.SetColliderEnabled(true);
                    }
                }
            }

            if(simulatePhysics)
            {
                if(wiggleTimer > 0f)
                {
                    wiggleTimer -= fixedDeltaTime;

                    if(wiggleTimer <= 0f)
                    {
                        // Starts at index 1 so the anchor is not pushed. AddForceAtSegment clamps
                        // the index in any case.
                        AddForceAtSegment(MathHelper.RandomInt(1, segmentCount), GetRandomForceDirectionXZ());
                    }
                }
            }

            if(IsInDynamicMotion)
            {
                tr.up = Vector3.up;

                // Also lowers currentLengthMax when the ground is closer than the current maximum.
                float dynamicLength = CalculateMaxLength();
                if(dynamicLength < minDynamicLength)
                {
                    ReplaceInvalidRope();
                }
                else
                {
                    SetTargetLength(dynamicLength);
                }
            }

            if(simulatePhysics)
            {
                SimulatePhysics(fixedDeltaTime);
            }

            // The collider is resized after physics, from the renderer's bounds.
            if(IsCollisionDirty)
            {
                UpdateCollision();
            }
        }

        protected override bool ShouldSleep()
        {
            // Dynamic ropes never sleep. Other ropes sleep only after SimulatePhysics reported low
            // velocity and no redraw, resize, timer or motion is pending.
            if(isDynamic)
            {
                return false;
            }

            if(!shouldSleep)
            {
                return false;
            }

            if(InMotion)
            {
                return false;
            }

            if(IsDirty)
            {
                return false;
            }

            if(IsCollisionDirty)
            {
                return false;
            }

            if(colliderDisableTimer > 0f)
            {
                return false;
            }

            if(wiggleTimer > 0f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Whether the base rope object has moved further than the motion threshold since the last update.
        /// </summary>
        private bool WithinDynamicMotionThreshold()
        {
            return Vector3.SqrMagnitude(previousPosition - tr.position) > motionThresholdDistance * motionThresholdDistance;
        }
        
        /// <summary>
        /// Registered as a frobLink condition. A positive direction asks for room to extend and a
        /// negative one for room to retract. Zero always returns false.
        /// </summary>
        public bool CanMoveDirection(int direction)
        {
            if(direction > 0)
            {
                return currentLength < currentLengthMax;
            }
            else if(direction < 0)
            {
                return currentLength > currentLengthMin;
            }

            return false;
        }

        /// <summary>
        /// Extend the rope.
        /// </summary>
        public void Extend(GameObject instigator)
        {
            SetExtensionState(ClimbableState.Extending, instigator);
        }

        /// <summary>
        /// Retract the rope.
        /// </summary>
        public void Retract(GameObject instigator)
        {
            SetExtensionState(ClimbableState.Retracting, instigator);
        }

        /// <summary>
        /// Find closest parent for the rope.
        /// </summary>
        public void FindDynamicParent()
        {
            if(parent == null)
            {
                return;
            }

            // A door uses its owner's motion transform and a moving platform uses itself. A
            // physics entity forces the rope to stay undeployed and leaves no dynamic parent, so
            // isDynamic is cleared.
            if(parent.TryGetComponentInParent(out DoorCollider doorCollider) && doorCollider.Owner != null)
            {
                dynamicParentGO = doorCollider.Owner.MotionTransform.gameObject;
            }
            else if(parent.TryGetComponentInParent(out MovingPlatform movingPlatform))
            {
                dynamicParentGO = movingPlatform.gameObject;
            }
            else if(parent.TryGetComponentInParent(out PhysicsEntity physicsEntity) || (parent.TryGetComponentInParent(out EntityListener physicsListener) && physicsListener.Entity is PhysicsEntity))
            {
                forceNoDeploy = true;
            }
            
            if(dynamicParentGO == null)
            {
                isDynamic = false;
            }
        }

        public void ToggleState(GameObject instigator)
        {
            // Each state maps to the opposite moving state, so a toggle mid-motion reverses
            // direction.
            ClimbableState nextState = currentState switch
            {
                ClimbableState.Extended => ClimbableState.Retracting,
                ClimbableState.Extending => ClimbableState.Retracting,
                ClimbableState.Retracted => ClimbableState.Extending,
                ClimbableState.Retracting => ClimbableState.Extending,
                _ => currentState
            };

            if(nextState != currentState)
            {
                SetExtensionState(nextState, instigator);
            }
        }

        private void SetExtensionState(ClimbableState nextState, GameObject instigator, bool instant = false)
        {
            float targetDistance;

            // Called for its side effect of capping currentLengthMax at the ground distance; the
            // returned value is not used here.
            CalculateMaxLength();

            if(instant)
            {
                targetDistance = nextState == ClimbableState.Extended || nextState == ClimbableState.Extending ? currentLengthMax : currentLengthMin;

                // A resting state jumps to the end length, redraws and resizes at once, syncs
                // targetLength so UpdateMotion does not move, and cancels the wiggle.
                if(nextState == ClimbableState.Extended || nextState == ClimbableState.Retracted)
                {
                    SetLength(targetDistance);
                    UpdateRenderer();
                    UpdateCollision();

                    targetLength = currentLength;
                    wiggleTimer = 0f;
                }
                else
                {
                    SetTargetLength(targetDistance);
                }
            }
            else
            {
                // A resting request is turned into motion unless the rope is already in that
                // state. For example, Extended requested while Retracted becomes Extending toward
                // currentLengthMax.
                if(nextState == ClimbableState.Extending || (nextState == ClimbableState.Extended && (!HasSetState || currentState != ClimbableState.Extended)))
                {
                    nextState = ClimbableState.Extending;
                    targetDistance = currentLengthMax;
                }
                else if(nextState == ClimbableState.Retracting || (nextState == ClimbableState.Retracted && (!HasSetState || currentState != ClimbableState.Retracted)))
                {
                    nextState = ClimbableState.Retracting;
                    targetDistance = currentLengthMin;
                }
                else
                {
                    // A repeat of the current resting state targets the current length, so no
                    // motion starts.
                    targetDistance = currentLength;
                }

                if(nextState == ClimbableState.Extending || nextState == ClimbableState.Retracting)
                {
                    SetTargetLength(targetDistance);
                }
            }

            // Sounds play only for moving states. An instant resting state is silent.
            if(nextState == ClimbableState.Extending || nextState == ClimbableState.Retracting)
            {
                if(motionSoundSource)
                {
                    motionSoundSource.Play(instigator);
                }

                if(soundSource)
                {
                    soundSource.Play(instigator);
                }
            }

            lastInstigator = instigator;
            currentState = nextState;

            HasSetState = true;

            // Wakes the rope so the update loops run the motion.
            Wake();
        }

        private void UpdateRenderer()
        {
            for(int i = 0; i < segmentCount; i++)
            {
                segmentPoints[i] = GetSegmentPoint(i);
            }

            // positionCount is only written when it differs.
            if(lineRenderer.positionCount != segmentCount)
            {
                lineRenderer.positionCount = segmentCount;
            }

            lineRenderer.SetPositions(segmentPoints);

            if(endJoint && endJointMovesWithRope)
            {
                // The end joint follows the rope's last rendered point. The points are in world
                // space, so the position is used as it is.
                Vector3 lastPoint = GetSegmentPoint(lineRenderer.positionCount - 1, true);
                endJoint.position = lastPoint;
            }
        }

        private void UpdateMotion(float deltaTime)
        {
            // When the target equals the length, the rate stays 0 and nothing moves.
            int direction = 1;
            float rate = 0f;

            if(targetLength > currentLength)
            {
                direction = 1;
                rate = extendRate;
            }
            else if(targetLength < currentLength)
            {
                direction = -1;
                rate = retractRate;
            }

            // For example, an extendRate of 2 over a 0.5 s frame adds 1 unit. SetLength clamps the
            // result to the current range.
            float length = currentLength + rate * direction * deltaTime;
            SetLength(length);

            // Reaching within 0.1 of the target settles the state and stops the motion sound.
            if(Mathf.Abs(currentLength - targetLength) < targetThreshold)
            {
                if(currentState == ClimbableState.Extending)
                {
                    currentState = ClimbableState.Extended;
                }
                else if(currentState == ClimbableState.Retracting)
                {
                    currentState = ClimbableState.Retracted;
                }

                if(motionSoundSource && motionSoundSource.IsPlaying)
                {
                    motionSoundSource.Stop();
                }

                InMotion = false;
            }
        }

        private void SimulatePhysics(float deltaTime)
        {
            float acceleration = gravity * deltaTime;
            float dampen = 1f / dampenFactor;
            float maxVelocity = 0f;

            // Skip the anchor point if the end of the rope isn't anchored.
            for(int i = 1; i < segmentCount; i++)
            {
                LineSegment segment = lineSegments[i];

                // Velocity is the last step's displacement, scaled down by the damping.
                Vector3 velocity = (segment.currentPoint - segment.lastPoint) * dampen;
                segment.lastPoint = segment.currentPoint;

                Vector3 currentPoint = segment.currentPoint;
                currentPoint.x += velocity.x;
                currentPoint.y += velocity.y + acceleration;
                currentPoint.z += velocity.z;
                segment.currentPoint = currentPoint;
                lineSegments[i] = segment;

                if(allowSleep)
                {
                    maxVelocity = Mathf.Max(maxVelocity, velocity.magnitude);
                }

                // When the end joint does not follow the rope, the loop stops after index
                // segmentCount - 2, so the last point is never integrated.
                if(!endJointMovesWithRope && i == segmentCount - 2)
                {
                    break;
                }
            }

            // When no movement occurs (or it is below a threshold) for a long enough time, sleep to save performance.
            shouldSleep = false;
            if(allowSleep)
            {
                // The largest per-step displacement is compared with Unity's physics sleep
                // threshold. shouldSleep turns on after sleepDelay seconds under it, and the timer
                // restarts.
                if(maxVelocity <= GetSleepThreshold())
                {
                    sleepTimer += deltaTime;
                    if(sleepTimer >= sleepDelay)
                    {
                        shouldSleep = true;
                        sleepTimer = 0f;
                    }
                }
                else
                {
                    sleepTimer = 0f;
                }
            }

            if(constraintIterations > 0)
            {
                for(int i = 0; i < constraintIterations; i++)
                {
                    ApplyConstraints();
                }
            }

            // Set on every step, so a simulating rope redraws on each update.
            IsDirty = true;
        }

        /// <summary>
        /// Moves each neighbouring pair along the line between them by the error in their spacing.
        /// For example, with a target of 0.2 and points 0.3 apart, the error is 0.1; an inner pair
        /// moves 0.05 each way, while the first pair moves only point 1 by 0.1 because point 0 is
        /// the anchor.
        /// </summary>
        private void ApplyConstraints()
        {
            for(int i = 0; i < segmentCount - 1; i++)
            {
                LineSegment a = lineSegments[i];
                LineSegment b = lineSegments[i + 1];

                Vector3 distanceBetween = a.currentPoint - b.currentPoint;
                float distanceMagnitude = Vector3.Magnitude(distanceBetween);
                float distancePrecision = Mathf.Abs(distanceMagnitude - currentSegmentLength);

                Vector3 direction;
                // When the pair is too far apart, the direction runs from b toward a, so adding it
                // pulls b in. When too close, it is reversed to push b out.
                if(distanceMagnitude > currentSegmentLength)
                {
                    direction = distanceBetween / distanceMagnitude;
                }
                else if(distanceMagnitude < currentSegmentLength)
                {
                    direction = -(distanceBetween / distanceMagnitude);
                }
                else
                {
                    direction.x = 0f;
                    direction.y = 0f;
                    direction.z = 0f;
                }

                Vector3 motionAmount = direction * distancePrecision;

                if(i > 0)
                {
                    motionAmount.x *= 0.5f;
                    motionAmount.y *= 0.5f;
                    motionAmount.z *= 0.5f;

                    a.currentPoint -= motionAmount;
                    b.currentPoint += motionAmount;
                }
                else
                {
                    b.currentPoint += motionAmount;
                }

                lineSegments[i] = a;
                lineSegments[i + 1] = b;

                // With a fixed end, the loop breaks before the last pair, so the final point keeps
                // its position.
                if(!endJointMovesWithRope && i == segmentCount - 3)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the nearest non-anchor point by squared distance and displaces it by force.
        /// Resetting lastPoint first turns that displacement into velocity on the next step.
        /// </summary>
        public void AddForceAtPosition(Vector3 position, Vector3 force)
        {
            if(!simulatePhysics)
            {
                return;
            }

            SetSleeping(false);

            int closestIndex = 1;
            float closestDistance = closestDistanceMaxSq; // Arbitrary large number

            for(int i = 1; i < segmentCount; i++)
            {
                float distance = Vector3.SqrMagnitude(position - lineSegments[i].currentPoint);
                if(distance < closestDistance)
                {
                    closestDistance = distance;
                    closestIndex = i;
                }

                if(!endJointMovesWithRope && i == segmentCount - 2)
                {
                    break;
                }
            }

            LineSegment segment = lineSegments[closestIndex];
            segment.lastPoint = segment.currentPoint;
            segment.currentPoint += force;
            lineSegments[closestIndex] = segment;

            Wake();
        }

        public void AddForceAtSegment(int segmentIndex, Vector3 force)
        {
            if(!simulatePhysics)
            {
                return;
            }

            SetSleeping(false);

            // Clamping lets index 0, the anchor, be moved as well.
            segmentIndex = Mathf.Clamp(segmentIndex, 0, segmentCountMax - 1);

            LineSegment segment = lineSegments[segmentIndex];
            segment.lastPoint = segment.currentPoint;
            segment.currentPoint += force;

            lineSegments[segmentIndex] = segment;

            Wake();
        }

        private Vector3 GetOriginAnchorPoint()
        {
            return tr.position;
        }

        private Vector3 GetEndAnchorPoint()
        {
            // Without an end joint, the end is taken as a point currentLength straight below the
            // anchor.
            return endJoint ? endJoint.position : GetOriginAnchorPoint() + Vector3.down * currentLength;
        }

        private Vector3 GetRandomForceDirectionXZ()
        {
            return MathHelper.RandomDirectionXZ();
        }

        private Vector3 GetSegmentPoint(int index)
        {
            return GetSegmentPoint(index, lineRenderer.useWorldSpace);
        }

        private Vector3 GetSegmentPoint(int index, bool worldSpace)
        {
            // An out-of-range index reads point 0.
            if(index < 0 || index >= segmentCountMax)
            {
                index = 0;
            }

            Vector3 position;

            if(worldSpace)
            {
                position = lineSegments[index].currentPoint;
            }
            else
            {
                // Converts the stored world point into the rope's local space for a renderer that
                // does not use world space.
                position = tr.InverseTransformPoint(lineSegments[index].currentPoint);
            }

            return position;
        }

        /// <summary>
        /// Returns the ground distance capped at maxLength. A zero mask returns maxLength.
        /// </summary>
        private float CalculateMaxLength()
        {
            float calculatedLength = maxLength;

            if(groundCheckMask != 0)
            {
                calculatedLength = Mathf.Min(CalculateDistanceToGround(), maxLength);

                if(currentLengthMax > calculatedLength)
                {
                    currentLengthMax = calculatedLength;
                }
            }

            return calculatedLength;
        }

        private void SetLength(float length)
        {
            // After clamping, an unchanged length returns early, so dirty flags and rebuilds
            // happen only on real change.
            length = Mathf.Clamp(length, currentLengthMin, currentLengthMax);
            if(Mathf.Approximately(currentLength, length))
            {
                return;
            }

            currentLength = length;

            // For example, a length of 5 with a clearance of 1 and 35 points gives 4 / 34 ≈ 0.118.
            // A length at or below the clearance gives 0, which stacks all points on the anchor.
            float segmentLength = Mathf.Max(0f, length - floorClearanceLength) / (segmentCountMax - 1);
            SetSegmentLength(segmentLength);

            IsDirty = true;
            IsCollisionDirty = true;

            Wake();
        }

        public void SetTargetLength(float length)
        {
            // Only starts motion when the gap exceeds targetThreshold. InMotion is cleared by
            // UpdateMotion, not here.
            targetLength = Mathf.Clamp(length, currentLengthMin, currentLengthMax);
            if(Mathf.Abs(targetLength - currentLength) > targetThreshold)
            {
                InMotion = true;
            }
        }

        public void AddTargetLength(float length)
        {
            SetTargetLength(currentLength + length);
        }

        /// <summary>
        /// Returns 0 at the minimum length and 1 at the maximum.
        /// </summary>
        public float GetLengthPercentage()
        {
            return (currentLength - currentLengthMin) / (currentLengthMax - currentLengthMin);
        }

        public void SetPercentageLength(float percentage)
        {
            // Mathf.Lerp clamps the percentage to the 0 to 1 range.
            float desiredLength = Mathf.Lerp(currentLengthMin, currentLengthMax, percentage);
            SetLength(desiredLength);

            // Jank, but states are interfering with button triggers.
            if(percentage >= 0f)
            {
                currentState = ClimbableState.Extended;
            }
            else
            {
                currentState = ClimbableState.Retracted;
            }
        }

        private void SetSegmentLength(float segmentLength)
        {
            if(Mathf.Approximately(currentSegmentLength, segmentLength))
            {
                return;
            }

            currentSegmentLength = segmentLength;

            Vector3 linePoint = GetOriginAnchorPoint();
            float startHeight = linePoint.y;

            // The points are rebuilt as a straight vertical line below the anchor. Any
            // current sway is lost whenever the segment length changes.
            for(int i = 0; i < segmentCount; i++)
            {
                // Point i is placed i * currentSegmentLength below the anchor, keeping the
                // anchor's x and z.
                linePoint.y = startHeight;
                startHeight -= currentSegmentLength;

                lineSegments[i].SetPoints(linePoint);
            }
        }

        /// <summary>
        /// Rebuilds the straight line with the current spacing, without marking anything dirty.
        /// </summary>
        private void AnchorSegments()
        {
            Vector3 anchorPoint = GetOriginAnchorPoint();
            float startHeight = anchorPoint.y;

            for(int i = 0; i < segmentCount; i++)
            {
                anchorPoint.y = startHeight;
                startHeight -= currentSegmentLength;

                lineSegments[i].SetPoints(anchorPoint);
            }
        }

        private void UpdateSegmentPosition()
        {
            Vector3 anchorPoint = GetOriginAnchorPoint();
            float startHeight = anchorPoint.y;

            for(int i = 0; i < segmentCount; i++)
            {
                anchorPoint.y = startHeight;
                startHeight -= currentSegmentLength;

                lineSegments[i].SetPoints(anchorPoint);
            }

            IsDirty = true;
            IsCollisionDirty = true;
        }

        private void UpdateCollision()
        {
            // Reads the renderer's local bounds, so the points must already be set. The width is
            // fixed at colliderWidth in x and z, and only the height follows the rope.
            Bounds bounds = lineRenderer.localBounds;
            Vector3 middle = bounds.center;
            Vector3 size = bounds.size;

            colliderSize.x = colliderWidth;
            colliderSize.y = size.y;
            colliderSize.z = colliderWidth;

            collider.center = middle;
            collider.size = colliderSize;

            if(climbableTrigger)
            {
                climbableTrigger.SetCollisionSize(middle, colliderSize);
            }

            IsCollisionDirty = false;
        }

        private float CalculateDistanceToGround()
        {
            float distance = maxLength;

            // The shared hit value is replaced by the raycast's out parameter.
            RaycastHit hit = ReusableArrayHolder.RaycastHits[0];
            // Casts straight down from the anchor, ignoring triggers. When nothing is hit,
            // maxLength is returned.
            if(UnityEngine.Physics.Raycast(GetOriginAnchorPoint(), Vector3.down, out hit, maxLength, groundCheckMask, QueryTriggerInteraction.Ignore))
            {
                distance = hit.distance;
            }

            return distance;
        }

        private float GetSleepThreshold()
        {
            return UnityEngine.Physics.sleepThreshold;
        }

        public void OnStartMotion(GameObject instigator)
        {
            // Frob motion start plays the motion sound only if it is not already playing.
            if(motionSoundSource && !motionSoundSource.IsPlaying)
            {
                motionSoundSource.Play(instigator);
            }
        }

        public void OnStopMotion(GameObject instigator)
        {
            if(motionSoundSource && motionSoundSource.IsPlaying)
            {
                motionSoundSource.Stop();
            }
        }

        /// <summary>
        /// Disables the collider and climb trigger. FixedUpdate turns them back on after
        /// disableColliderTime.
        /// </summary>
        public void ApplyCollisionIgnoreTime()
        {
            if(collider)
            {
                collider.enabled = false;
            }

            if(climbableTrigger)
            {
                climbableTrigger.SetColliderEnabled(false);
            }

            colliderDisableTimer = disableColliderTime;

            Wake();
        }

        /// <summary>
        /// Gets the parenter for physics on a rope.
        /// </summary>
        public bool TryGetPhysicParenter(out PhysicsParenter parenter)
        {
            parenter = null;

            // Returns a parenter only for dynamic ropes.
            if(isDynamic && ropeParenter != null)
            {
                parenter = ropeParenter;
            }

            return parenter != null;
        }

        private void ReplaceInvalidRope()
        {
            // Deactivates the rope rather than destroying it.
            gameObject.SetActive(false);
        }
    }
}
