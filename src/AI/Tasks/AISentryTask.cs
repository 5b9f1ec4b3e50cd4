/*
 * Drives a stationary sentry that turns but never walks. On each tick of the tree from BuildTree,
 * UpdateSentryState reads the sense component's most detected enemy and sets currentState to Scan,
 * Alert or Detected, and a selector then runs that state's update. Each update method runs its
 * state's entry work on the first call, stopping the previous state's ambient sound through
 * TryExit, and then sets a stopped move goal that changes only the facing. Scan sweeps between two
 * edges built in the constructor or spins continuously, Alert faces a heard sound or the target's
 * last position (optionally clamped to the arc), and Detected faces the target directly.
 */
using System;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.AI;

namespace Elnevel.AI.Tasks
{
    [Serializable]
    public class AISentryTask : AITask
    {
        /// <summary>
        /// The behaviour chosen from sensing; UpdateSentryState writes it each tick and the
        /// selector runs the one branch whose condition matches it.
        /// </summary>
        private enum SentryState
        {
            Scan, Alert, Detected
        }

        // New BT Parameters:
        private GameObject target;              // the target object
        /// <summary>
        /// Exactly one of these three is set by the matching Initialize method. They record which
        /// state last ran its entry work, so an update method that finds its own flag false
        /// initializes first, and TryExit uses them to stop the previous state's sound.
        /// </summary>
        private bool isScanning;       // Scanning animation state
        private bool isAlert;          // Alerted animation state
        private bool isDetecting;      // Detecting animation state

        private SentryState currentState;

        // current move goal and attack target
        private AIMoveGoal moveGoal;
        /// <summary>
        /// The facing at construction; both edges are measured from it, so the sweep arc stays
        /// fixed to the spawn orientation.
        /// </summary>
        private Vector3 restDirection;
        private Vector3 leftEdge;
        private Vector3 rightEdge;
        /// <summary>
        /// Bisects the arc and is oriented toward restDirection's side.
        /// </summary>
        private Vector3 middleVector;
        /// <summary>
        /// Half-width of the arc in radians, measured from middleVector to rightEdge.
        /// </summary>
        private float middleAngle;
        private bool isReflexAngle;

        // sentry detect info and settings
        private AIDetectInfo detection;
        private SentrySettings settings;

        // atomic state data: all state data substates must be atomic. do not reference handles of any kind.
        private class StateData
        {
            public SentryState sentryState;                        // sentry overall state
            /// <summary>
            /// onStandby is not stored; LoadData rebuilds it from a positive standbyTimer.
            /// </summary>
            public float standbyTimer;                             // current standing time
            public bool clockwise;                                 // rotation direction
            public float alertTimer;                               // current alert grace time
            public bool hasHeardDisturbanceThisCycle;              // whether a sound has been detected this cycle
            public bool hasSeenTargetThisCycle;                    // whether the target has been seen this cycle
            public bool hasDiedDown;                               // whether the alerted cycle has died down yet
            public Vector3 heardPosition;                          // location of the last heard disturbance
            public bool goingToCheckpoint;                         // whether we are moving to the checkpoint or to the edges
        }

        private bool hasTarget;                                    // whether we have a target
        /// <summary>
        /// Ping-pong only: true after a standby ends, while the sentry turns to middleVector before
        /// heading for the new edge.
        /// </summary>
        private bool goingToCheckpoint;                            // whether we are going to middle vector as part of reset
        private bool onStandby;                                    // on standby
        private float standbyTimer;                                // current standby timer
        /// <summary>
        /// True while heading for the right edge, false for the left; it flips each time a standby
        /// ends and is kept through ResetTask.
        /// </summary>
        private bool clockwise;                                    // start direction flag
        private float alertTimer;                                  // current alert timer
        /// <summary>
        /// Grants one alert grace period per loss of contact: set when the timer starts, cleared
        /// whenever a target is found again.
        /// </summary>
        private bool hasDiedDown;                                  // flag declaring the sentry has rested from an alert when a target doesn't stay in view
        private bool hasHeardDisturbanceThisCycle;                 // has the sentry heard something this cycle?
        private bool hasSeenTargetThisCycle;                       // has the sentry seen something this cycle?
        private Vector3 heardPosition;                             // where was this heard?
        /// <summary>
        /// Set when the detected source has an AIReactionTarget that yields a reaction for this
        /// owner; cleared only when no target is found or on reset.
        /// </summary>
        private bool hasReactTarget;                               // is the target detected one of react component

        public AISentryTask(AISentryConfig config, AIEntity ai) : base(config, ai)
        {
            // Tasks are made while the entity initializes its components, before it fills its
            // component flags, so the sentry component is looked up directly.
            if (ai.TryGetComponent(out AISentry sentry))
            {
                settings = sentry.settings;
            }
            else
            {
                // Without an AISentry component the defaults of a new SentrySettings are used.
                settings = new SentrySettings();
            }

            moveGoal = new AIMoveGoal(ai.Position);

            // prepare limited angle movement logic
            restDirection = ai.ForwardDirection;
            // Both rotations are yaw about world up; MoveAngles (45, 45), for example, puts the
            // edges 45 degrees to either side of restDirection.
            leftEdge = Vector3.Normalize(Quaternion.Euler(0.0f, -settings.MoveAngles.x, 0.0f) * restDirection);
            rightEdge = Vector3.Normalize(Quaternion.Euler(0.0f, settings.MoveAngles.y, 0.0f) * restDirection);
            middleVector = Vector3.Normalize(leftEdge + rightEdge);
            // The edge sum is zero when the edges are exactly opposite (180 degrees in total), and
            // Unity's Normalize returns zero for it; a vector perpendicular to the right edge in
            // the owner's horizontal plane is taken instead, and the next check orients it.
            if(middleVector == Vector3.zero)
            {
                middleVector = Vector3.Cross(owner.Transform.up, rightEdge);
            }
            // When the arc exceeds 180 degrees the edge sum points backward. For example,
            // MoveAngles (120, 120) gives edges at -120 and +120, whose sum points straight back,
            // so it is flipped to restDirection.
            if(Vector3.Dot(middleVector, restDirection) < 0.0f)
            {
                middleVector = -middleVector;
                isReflexAngle = true;
            }

            // For that example, middleAngle = acos(cos 120°) ≈ 2.09 radians; for (45, 45) it is
            // π/4. ClampMovement compares against it.
            middleAngle = Mathf.Acos(Vector3.Dot(middleVector, rightEdge));;
        }

        // SAVE/LOAD
        public override bool ShouldSave => true;

        /// <summary>
        /// Copies the state, timers and flags into a value-only StateData. hasTarget,
        /// hasReactTarget, target, detection and the three animation flags are not saved; later
        /// sensing and updates rebuild them.
        /// </summary>
        public override object SaveData()
        {
            return new StateData()
            {
                sentryState = currentState,
                standbyTimer = standbyTimer,
                clockwise = clockwise,
                alertTimer = alertTimer,
                hasDiedDown = hasDiedDown,
                hasHeardDisturbanceThisCycle = hasHeardDisturbanceThisCycle,
                hasSeenTargetThisCycle = hasSeenTargetThisCycle,
                heardPosition = heardPosition,
                goingToCheckpoint = goingToCheckpoint
            };
        }

        public override void LoadData(object dataIn)
        {
            // dataIn must be a StateData produced by SaveData; any other type makes the cast
            // throw.
            StateData data = (StateData)dataIn;
            currentState = data.sentryState;
            standbyTimer = data.standbyTimer;
            clockwise = data.clockwise;
            alertTimer = data.alertTimer;
            hasDiedDown = data.hasDiedDown;
            hasHeardDisturbanceThisCycle = data.hasHeardDisturbanceThisCycle;
            hasSeenTargetThisCycle = data.hasSeenTargetThisCycle;
            heardPosition = data.heardPosition;
            goingToCheckpoint = data.goingToCheckpoint;
            // A standby ends with the timer below zero, so only a save taken during a pause turns
            // onStandby on again.
            if(standbyTimer > 0.0f)
            {
                onStandby = true;
            }
        }

        // ACCESSORS
        public bool HasTarget => hasTarget;
        /// <summary>
        /// Both read the sensed state, not which branch has run its entry work.
        /// </summary>
        public bool HasSentryDetected => currentState == SentryState.Detected;
        public bool IsScanning => currentState == SentryState.Scan;

        // CONFIG
        private AISentryConfig config => taskConfig as AISentryConfig;

        // BUILD TASK TREE
        public override ITaskTreeNode BuildTree()
        {
            // Main runs UpdateSentryState as a condition that always passes, then a selector tries
            // the Scan, Alert and Detected sequences in order. Their conditions are mutually
            // exclusive over the three states, so one branch's update runs per tick, and each
            // returns Running.
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder.Sequence("Main").Condition("UpdateSentryState", (float t) =>
            {
                return UpdateSentryState();
            }).Selector("SelectSentryState").Sequence("Scan").Condition("ShouldScan", (float t) =>
            {
                return ShouldScan();
            }).Do("UpdateScan", (float t) =>
            {
                return UpdateScan();
            }).End().Sequence("Alert").Condition("ShouldBeAlert", (float t) =>
            {
                return ShouldBeAlert();
            }).Do("UpdateScan", (float t) =>
            {
                return UpdateAlert();
            }).End().Sequence("Detected").Condition("ShouldScan", (float t) =>
            {
                return HasDetected();
            }).Do("UpdateScan", (float t) =>
            {
                return UpdateDetect();
            }).End().End().End().Build();
        }

        // SENSE
        private bool UpdateSentryState()
        {
            if(TryFindSearchTarget(out target))
            {
                // Weaker detections go to Alert and clear hasSeenTargetThisCycle, so the memory
                // rule in CanEnterDetection only holds a sentry that is already Detected.
                if(CanEnterDetection(detection))
                {
                    currentState = SentryState.Detected;
                    hasSeenTargetThisCycle = true;
                }
                else
                {
                    currentState = SentryState.Alert;
                    hasSeenTargetThisCycle = false;
                }
            }
            else
            {
                // already alerted
                if(alertTimer > 0.0f)
                {
                    alertTimer -= deltaTime;
                    currentState = SentryState.Alert;
                }
                else
                {
                    // should we stay alerted?
                    if(hasHeardDisturbanceThisCycle && currentState == SentryState.Alert)
                    {
                        // Keeps Alert with no timer until UpdateAlert turns to the heard position
                        // and clears the flag.
                        return true;
                    }
                    else if(!hasDiedDown && currentState != SentryState.Scan)
                    {
                        // Trace with AlertTimer 3: a target lost from Detected starts a 3 second
                        // Alert here. When it runs out hasDiedDown is still true, so the next tick
                        // falls through to Scan. Finding any target in between clears hasDiedDown
                        // and earns a new grace period.
                        alertTimer = config.AlertTimer;
                        hasDiedDown = true;
                        currentState = SentryState.Alert;
                    }
                    else
                    {
                        hasTarget = false;
                        currentState = SentryState.Scan;
                    }
                }
            }

            // Always true, so the Main sequence always continues to the selector.
            return true;
        }

        /// <summary>
        /// Rules are checked in order and the first match decides. The argument is the field, which
        /// TryFindSearchTarget has just set to a non-null value.
        /// </summary>
        private bool CanEnterDetection(AIDetectInfo detection)
        {
            // detection must be trusted
            if(detection.level < AIDetectLevel.High)
            {
                // Anything below High stays at Alert, whatever sense produced it.
                return false;
            }

            // check react component
            if(hasReactTarget)
            {
                return true;
            }

            // if we detect something with eyes
            if(detection.HasSenseFlags(AIDetectSenseFlags.LOS)
                && detection.sightLevel == AIDetectLevel.High)
            {
                return true;
            }

            // if we know it HAD eyes and left
            if(hasSeenTargetThisCycle
                && detection.HasMemoryFlags(AIDetectSenseFlags.LOS))
            {
                // Keeps a sentry that reached Detected by high sight in that state after line of
                // sight breaks, for as long as the sense still remembers LOS.
                return true;
            }

            return false;
        }

        private bool TryFindSearchTarget(out GameObject target)
        {
            // Asks for the most detected enemy within config.LostContactTime. Any result above
            // None counts as a target, clears hasDiedDown and returns true. Without a Sense
            // component or a usable result, target, detection and hasReactTarget are cleared and
            // false is returned.
            if(owner.HasComponent(AIComponentFlags.Sense))
            {
                // get most detected target
                AIDetectInfo detectionUpdate = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, config.LostContactTime);
                if(detectionUpdate != null && detectionUpdate.level != AIDetectLevel.None)
                {
                    // update search target properties
                    this.detection = detectionUpdate;
                    hasDiedDown = false;
                    hasTarget = true;
                    target = this.detection.target;

                    // handle react targets and heard disturbances
                    AIReactionTarget react;
                    AIReactCondition condition;
                    if(detectionUpdate.source.TryGetComponent<AIReactionTarget>(out react)
                        && react.TryGetReaction(owner, out condition))
                    {
                        hasReactTarget = true;
                    }
                    else if (currentState != SentryState.Detected && detection.HasSenseFlags(AIDetectSenseFlags.Heard) && !detection.HasSenseFlags(AIDetectSenseFlags.Seen))
                    {
                        // A sound-only contact outside Detected records a heard position flattened
                        // onto the sentry's plane and clears the detection's memory flags; Alert
                        // then turns toward that position.
                        hasHeardDisturbanceThisCycle = true;
                        heardPosition = TransformPointToSentryPlane(detection.lastPosition);
                        detection.ClearMemoryFlags();
                    }

                    return true;
                }
            }

            hasReactTarget = false;
            target = null;
            detection = null;
            return false;
        }

        /// <summary>
        /// Returns to Scan with timers and flags cleared; clockwise, heardPosition and the
        /// animation flags are kept. InitializeScan calls it, so every entry into Scan wipes alert
        /// and standby progress.
        /// </summary>
        public void ResetTask()
        {
            target = null;
            hasTarget = false;
            alertTimer = 0.0f;
            standbyTimer = 0.0f;
            onStandby = false;
            hasDiedDown = false;
            hasHeardDisturbanceThisCycle = false;
            hasSeenTargetThisCycle = false;
            hasReactTarget = false;
            goingToCheckpoint = false;
            currentState = SentryState.Scan;
        }

        // CONDITIONS
        private bool ShouldScan()
        {
            return currentState == SentryState.Scan;
        }

        private bool ShouldBeAlert()
        {
            return currentState == SentryState.Alert;
        }

        private bool HasDetected()
        {
            return currentState == SentryState.Detected;
        }

        // STATE UPDATE METHODS
        private void TryExit()
        {
            // The three flags are exclusive, so at most one exit runs; each one stops the ambient
            // channel before the next state sets its own cue.
            if (isScanning)
            {
                OnExitScan();
                return;
            }

            if (isAlert)
            {
                OnExitAlert();
                return;
            }

            if (isDetecting)
            {
                OnExitDetect();
                return;
            }
        }

        private Vector3 TransformPointToSentryPlane(Vector3 vector)
        {
            // Goes to local space, zeroes the local height and comes back, projecting the point
            // onto the sentry's horizontal plane through its pivot. A point 2 units above that
            // plane returns with the same local x and z and local y 0, so facing toward it stays
            // level.
            Vector3 flattened = owner.Transform.InverseTransformPoint(vector);
            flattened.y = 0.0f;
            return owner.Transform.TransformPoint(flattened);
        }

        // SCAN STATE
        private void InitializeScan()
        {
            TryExit();
            ResetTask();
            isScanning = true;
            isAlert = false;
            isDetecting = false;

            if (owner.HasModel)
            {
                // Return to normal idle
                owner.Model.ResetMotionLayerPosition();
            }

            if(owner.HasComponent(AIComponentFlags.Sound))
            { 
                owner.Sounds.SetSoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
                owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
            }

            // Immediately begin to reset if we are already facing the goal when the state starts.
            Vector3 vector = clockwise ? rightEdge : leftEdge;
            // ResetTask has just cleared onStandby, so this only tests facing. Within about 8
            // degrees of the current edge (dot above 0.99) the edge counts as reached, and
            // OnStandbyEnd turns the sweep around at once instead of pausing at an edge the sentry
            // already faces.
            if(!(onStandby) && Vector3.Dot(vector, owner.ForwardDirection) + 0.01f > 1.0f)
            {
                OnStandbyEnd();
            }
        }

        private void OnExitScan()
        {
            if(owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.StopChannel(EntitySoundChannels.Ambient);
            }
        }

        private TaskTreeStatus UpdateScan()
        {
            // The first call only initializes and returns Running without a new move goal; later
            // calls keep the owner stopped and set only its facing.
            if (!isScanning)
            {
                InitializeScan();
                return TaskTreeStatus.Running;
            }

            moveGoal = new AIMoveGoal
            {
                speed = AIMoveSpeedType.Stopped,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(AIFaceType.SetDirection, GetScanGoal(settings.MoveType))
            };

            owner.Mobility.SetMoveGoal(moveGoal);
            return TaskTreeStatus.Running;
        }

        private Vector3 GetScanGoal(SentryMoveType type)
        {
            // Move types other than PingPong and Looping keep the current forward, so the sentry
            // holds its facing.
            Vector3 goal = owner.ForwardDirection;
            switch (type)
            {
                case SentryMoveType.PingPong:
                    goal = GetPingPongGoal();
                    break;

                case SentryMoveType.Looping:
                    goal = GetLoopingGoal();
                    break;
            }
            return goal;
        }

        /// <summary>
        /// Reads settings.Clockwise, not the clockwise field that the ping-pong sweep flips.
        /// </summary>
        private Vector3 GetLoopingGoal()
        {
            // positive one if we are going clockwise
            float direction = settings.Clockwise ? 1 : -1;
            // The goal is always 90 degrees ahead of the current facing, so the goal keeps moving
            // and the sentry spins without ever arriving. Positive yaw, toward the right edge, is
            // used for clockwise.
            return Quaternion.Euler(0.0f, direction * 90.0f, 0.0f) * owner.ForwardDirection;
        }

        // Returns the current goal based on current scanning direction
        private Vector3 GetPingPongGoal()
        {
            // The cycle: turn to the current edge; within about 8 degrees start a StandbyTime
            // pause that holds the current forward; when the timer drops below zero, reverse
            // direction and turn to middleVector first, then to the other edge. With StandbyTime 2
            // the sentry rests about 2 seconds at each edge. Going through the middle keeps the
            // turn on the arc's side, which matters when the edges are more than 180 degrees
            // apart.
            Vector3 vector = clockwise ? rightEdge : leftEdge;
            if(goingToCheckpoint)
            {
                if((Vector3.Dot(middleVector, owner.ForwardDirection) + 0.01f) > 1.0f)
                {
                    goingToCheckpoint = false;
                    return vector;
                }
                return middleVector;
            }
            else
            {
                // if we have reached our edge, start standby timer
                if(!(onStandby) && Vector3.Dot(vector, owner.ForwardDirection) + 0.01f > 1.0f)
                {
                    OnStandbyStart();
                }

                // if we are on standby, update the timer
                if(onStandby)
                {
                    standbyTimer -= deltaTime;
                    if(standbyTimer < 0.0f)
                    {
                        OnStandbyEnd();
                    }

                    // The tick that ends the pause still returns the current forward; the new goal
                    // applies from the next tick.
                    return owner.ForwardDirection;
                }
            }

            return vector;
        }

        private void OnStandbyStart()
        {
            standbyTimer = settings.StandbyTime;
            onStandby = true;
        }

        private void OnStandbyEnd()
        {
            // standbyTimer is left below zero, which LoadData reads as not on standby.
            onStandby = false;
            clockwise = !clockwise;
            goingToCheckpoint = true;
        }

        // ALERT STATE
        private void InitializeAlert()
        {
            TryExit();
            isScanning = false;
            isAlert = true;
            isDetecting = false;

            if (owner.HasAIModel)
            {
                // Alert animation
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
            }

            if(owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.SetSoundCue(AISoundCues.Ambient_Alerted, EntitySoundChannels.Ambient);
                owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
            }
        }

        private void OnExitAlert()
        {
            if(owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.StopChannel(EntitySoundChannels.Ambient);
            }
        }

        /// <summary>
        /// Clamps movement
        /// </summary>
        private Vector3 ClampMovement(Vector3 direction)
        {
            switch (settings.MoveType)
            {
                // if we are looping, the goal should be unchanged
                case SentryMoveType.Looping:
                    return direction;

                default:
                    break;
            }

            // dot product against left and right vector gives us closest direction in terms of angles
            float dotLeft = Vector3.Dot(leftEdge, direction);
            float dotRight = Vector3.Dot(rightEdge, direction);

            // if the target available direction is within the movement circumference
            float angle = Mathf.Acos(Vector3.Dot(middleVector, direction));
            // Inside the arc when the angle from middleVector is below the half-width; both are in
            // radians, and direction must be unit length for Acos to give an angle. Example: with
            // edges at ±45 degrees and a direction 60 degrees to the right, 60 > 45, and dotRight
            // = cos 15° exceeds dotLeft = cos 105°, so rightEdge is returned.
            if (angle < middleAngle)
            {
                return direction;
            }

            // closer to left than right
            if (dotLeft > dotRight)
            {
                return leftEdge;
            }
            else
            {
                return rightEdge;
            }
        }

        private TaskTreeStatus UpdateAlert()
        {
            if (!isAlert)
            {
                InitializeAlert();
                return TaskTreeStatus.Running;
            }

            Vector3 goal = GetAlertGoal();

            // turn off heard flag when target direction is reached
            if(hasHeardDisturbanceThisCycle)
            {
                // Within about 8 degrees of the goal the heard flag clears, which lets
                // UpdateSentryState leave Alert. Because the goal may be clamped, a sound outside
                // the arc clears once the sentry faces the nearer edge.
                float alibiAngle = Vector3.Dot(goal, owner.ForwardDirection) + 0.01f;
                if(alibiAngle > 1.0f)
                {
                    hasHeardDisturbanceThisCycle = false;
                }
            }

            moveGoal = new AIMoveGoal
            {
                speed = AIMoveSpeedType.Stopped,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(AIFaceType.SetDirection, goal)
            };

            owner.Mobility.SetMoveGoal(moveGoal);
            return TaskTreeStatus.Running;
        }

        private Vector3 GetAlertGoal()
        {
            Vector3 direction = owner.ForwardDirection;
            // A heard position takes precedence over a seen target, and with neither the sentry
            // keeps its facing. heardPosition was already flattened when it was stored.
            if(hasHeardDisturbanceThisCycle)
            {
                // define direction to the thing the sentry heard
                direction = Vector3.Normalize(heardPosition - owner.Position);
            }
            else
            {
                // target and detection are set together, so detection is non-null here; Unity's
                // null check also treats a destroyed target as null.
                if(target != null)
                {
                    direction = Vector3.Normalize(TransformPointToSentryPlane(detection.lastPosition) - owner.Position);
                }
            }

            // Clamping applies only when the config enables it; otherwise Alert may face outside
            // the arc.
            if(config.ClampMovement)
            {
                direction = ClampMovement(direction);
            }

            return direction;
        }

        // DETECT STATE
        private void InitializeDetect()
        {
            TryExit();
            isScanning = false;
            isAlert = false;
            isDetecting = true;

            if (owner.HasAIModel)
            {
                // Detect animation
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Combat);
            }

            if(owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.SetSoundCue(AISoundCues.Ambient_Combat, EntitySoundChannels.Ambient);
                owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
            }

            // cancel alert timer
            alertTimer = 0.0f;
        }

        private void OnExitDetect()
        {
            if(owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.StopChannel(EntitySoundChannels.Ambient);
            }
        }

        private TaskTreeStatus UpdateDetect()
        {
            if (!isDetecting)
            {
                InitializeDetect();
                return TaskTreeStatus.Running;
            }

            // Unity's bool conversion is false for a null or destroyed object; the previous move
            // goal is then left in place.
            if(!target)
            {
                return TaskTreeStatus.Running;
            }

            // Unlike Alert, the direction is not flattened or clamped, so it keeps the height
            // difference to the target.
            moveGoal = new AIMoveGoal
            {
                speed = AIMoveSpeedType.Stopped,
                speedMod = 1.0f,
                accelerationMod = 1.0f,
                face = new AIFaceGoal(AIFaceType.SetDirection, Vector3.Normalize(detection.lastPosition - owner.Position))
            };
            // Only Detected sets faceSpeedMod, taking it from config.DetectSpeedModifier.
            moveGoal.face.faceSpeedMod = config.DetectSpeedModifier;

            owner.Mobility.SetMoveGoal(moveGoal);
            return TaskTreeStatus.Running;
        }
    }
}
