/*
 * Drives an AI agent through doors on its route: opening them (unlocking with a key or auto-unlock
 * when allowed), jiggling handles, attacking doors it cannot open, and closing and relocking doors
 * behind it. Outside code sets a target with TryAddDoorAction or AddDoorAction. BuildTree then
 * returns a tree that, on each tick, checks IsReady and TryValidateDoorActions and runs the open,
 * close or relock branch that fits the current action flags. The steps share one reused moveGoal,
 * a set of latch flags (reachedDoor, facedDoor, usedHandle) and countdown timers that ShouldWait
 * decrements, and ClearActions resets most of this state. Doors whose target is cleared through
 * ClearActions go into encounteredDoors, which TryHandleDoorStuck and HandleInaccessibleDoor
 * consult when the same door comes up again.
 */
using System;
using System.Collections.Generic;
using NewBlood;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Physics;
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.AI.Tasks
{
    [Serializable]
    public class AIDoorTask : AITask
    {
        /// <summary>
        /// Length of the pathPoints buffer handed to GetNextPathPoints, so IsDoorOnPath(Door) only
        /// checks the upcoming path points that fit in it.
        /// </summary>
        private const int pathSegmentCount = 8;
        /// <summary>
        /// Height added to the owner position and to each path point before casting, so door probes
        /// run 2 units above the ground rather than along the floor.
        /// </summary>
        private const float doorHeightCheck = 2f;
        /// <summary>
        /// A door that is not in motion and has an OpenAmount of at least 0.8 counts as open in
        /// IsValidDoorAction, ShouldOpenDoor and OpenDoor.
        /// </summary>
        private const float doorOpenThreshold = 0.8f;
        /// <summary>
        /// Delay between a locked-handle jiggle with no key and the obstacle vocal cue, counted
        /// down in ShouldWait.
        /// </summary>
        private const float cueTime = 0.75f;
        /// <summary>
        /// WaitForAction holds the agent in place for this long after a locked-handle jiggle.
        /// </summary>
        private const float handleTime = 1.25f;
        /// <summary>
        /// How long HandleInaccessibleDoor keeps the agent standing at a door it can neither open
        /// nor destroy before it moves on to the leash-return logic.
        /// </summary>
        private const float outOfReachTime = 1f;
        /// <summary>
        /// Extra wait after outOfReachTime before the agent leaves, so the handle jiggle plays for
        /// a minimum time first.
        /// </summary>
        private const float returnToLeashDelay = 0.25f;
        /// <summary>
        /// OpenDoor sets unlockTimer to 0.5 and waitTimer to 1. ShouldWait counts both down, tries
        /// the unlock after about 0.5 s and releases the agent after about 1 s.
        /// </summary>
        private const float unlockDelay = 0.5f;
        private const float unlockTime = 1f;
        /// <summary>
        /// Invoked only when HandleInaccessibleDoor sends the agent back toward its leash point.
        /// </summary>
        public Action OnDoorTaskCancelled;
        /// <summary>
        /// Animation ids passed to Door.PlayHandleAnimation: the locked id for a blocked attempt on
        /// a locked door, the warning id for the alert warning in UseHandle.
        /// </summary>
        private const string handleLockedAnimId = "anim_jiggle_locked";
        private const string handleWarningAnimId = "anim_jiggle_warning";
        /// <summary>
        /// Every door whose target is cleared through ClearActions is added here, and nothing in
        /// this class removes entries. A later attempt on a listed door that can't be opened or
        /// destroyed is cancelled by TryHandleDoorStuck.
        /// </summary>
        private readonly HashSet<Door> encounteredDoors = new HashSet<Door>();
        /// <summary>
        /// Latch so UseHandle acts once per target. It is reset on retarget, in ClearActions and
        /// when OpenDoor finishes.
        /// </summary>
        private bool usedHandle;
        private bool hasTarget;
        /// <summary>
        /// Limits the obstacle cue to one per locked door. Only a successful OpenDoor resets it.
        /// </summary>
        private bool hasPlayedCue;
        private bool outOfReach;
        /// <summary>
        /// True while the agent stands at an inaccessible door. IsReady then lets it act during
        /// combat actions, and MoveToDoor and FaceDoor skip their work.
        /// </summary>
        private bool inOutOfReachAction;
        private bool isAttackingDoor;
        private bool returningToLeash;
        /// <summary>
        /// Set when TryAddDoorAction rebuilds a path to the combat target that still crosses the
        /// current door. It is cleared again once the new target is stored.
        /// </summary>
        private bool pathRefreshed;
        /// <summary>
        /// Set when ShouldWait's unlock succeeds, so CloseDoor queues a Lock action for the same
        /// door.
        /// </summary>
        private bool shouldRelock;
        /// <summary>
        /// Latches that let MoveToDoor and FaceDoor succeed immediately once reached or faced,
        /// without re-checking range or angle.
        /// </summary>
        private bool reachedDoor;
        private bool facedDoor;
        /// <summary>
        /// When set, doorLeashPoint replaces the mobility leash goal as the place the agent returns
        /// to from an inaccessible door.
        /// </summary>
        private bool hasDoorLeash;
        private float outOfReachTimer;
        private float returnToLeashTimer;
        private float cueTimer;
        private float waitTimer;
        private float unlockTimer;
        /// <summary>
        /// targetDoor is the door being worked on. lastDoor holds the previous target (null if it
        /// was cleared during retargeting) and blocks re-targeting it while the agent is backing
        /// off.
        /// </summary>
        private Door targetDoor;
        private Door lastDoor;
        /// <summary>
        /// Filled through the TryGetKey out parameter in ShouldAttackDoor, UseHandle and
        /// ShouldRelock. Unlocking and relocking require this item to still belong to the owner
        /// unless the door auto-unlocks for AI.
        /// </summary>
        private InventoryItem keyItem;
        private Vector3[] pathPoints;
        /// <summary>
        /// Point WaitForAction keeps the agent facing. FaceDoor and AttackDoor set it.
        /// </summary>
        private Vector3 faceTarget;
        private Vector3 doorLeashPoint;
        /// <summary>
        /// One goal reused by every step. Apart from FaceDoor, which calls Clear, each step
        /// overwrites only some fields, so the rest carry over from the previous step.
        /// </summary>
        private AIMoveGoal moveGoal;
        private AIPathInfo lastPath;
        /// <summary>
        /// Speed recorded when an Open target is replaced. ShouldWarn skips the handle warning if
        /// it was VeryFast or higher.
        /// </summary>
        private AIMoveSpeedType lastMoveSpeed;
        /// <summary>
        /// Bit flags. Several actions (for example Open with Close, or Close replaced by Lock) can
        /// be pending on one door.
        /// </summary>
        private AIDoorActions targetAction;

        public bool HasTarget => hasTarget;
        public bool IsAttackingDoor => isAttackingDoor;
        public Door TargetDoor => targetDoor;
        public Door LastDoor => lastDoor;

        /// <summary>
        /// The path buffer is allocated once here so the per-tick path checks don't allocate.
        /// </summary>
        public AIDoorTask(AITaskConfig config, AIEntity ai)
            : base(config, ai)
        {
            pathPoints = new Vector3[pathSegmentCount];
        }

        /// <summary>
        /// The root sequence stops unless the agent is ready and the target still validates. The
        /// DoAction selector then tries the open branch, then close, then relock. In the open
        /// branch each Do that returns Failure ends the tick's run, and the next tick starts again
        /// from the top. The reachedDoor, facedDoor and usedHandle latches let it pass
        /// already-completed steps quickly.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            return builder
                .Sequence("UseDoor")
                .Condition("InControl", t => IsReady())
                .Condition("ValidateActions", t => TryValidateDoorActions())
                .Selector("DoAction")
                .Sequence(nameof(OpenDoor))
                .Condition("OpenDoorAction", t => HasAction(AIDoorActions.Open))
                .Do(nameof(MoveToDoor), t => MoveToDoor())
                .Do(nameof(FaceDoor), t => FaceDoor())
                .Do("DoorInaccessible", t => HandleInaccessibleDoor())
                .Do(nameof(WaitForAction), t => WaitForAction())
                .Selector("TryHandle")
                .Opposite("CanUseHandle", t => CanUseHandles())
                .Do("Handle", t => UseHandle())
                .End()
                .Selector("DoorReaction")
                .Sequence("TryOpenDoor")
                .Condition("ShouldOpen", t => ShouldOpenDoor())
                .Do(nameof(OpenDoor), t => OpenDoor())
                .End()
                .Sequence("TryAttackDoor")
                .Condition("ShouldAttack", t => ShouldAttackDoor())
                .Do("BreakDoor", t => AttackDoor())
                .End()
                .End()
                .End()
                .Sequence("CloseDoor")
                .Condition("CloseDoorAction", t => HasAction(AIDoorActions.Close))
                .Condition(nameof(ShouldCloseDoor), t => ShouldCloseDoor())
                .Do("CloseDoor", t => CloseDoor())
                .End()
                .Sequence("RelockDoor")
                .Condition(nameof(ShouldRelock), t => ShouldRelock())
                .Do("Relock", t => RelockDoor())
                .End()
                .End()
                .End()
                .Build();
        }

        /// <summary>
        /// A combat action in progress normally blocks door work. The exception is while the agent
        /// is stuck at an inaccessible door or heading back to its leash, so that flow can finish.
        /// </summary>
        private bool IsReady()
        {
            if (!owner.InControl)
            {
                return false;
            }

            if (owner.Sense.IsSurprised)
            {
                return false;
            }

            if (owner.Combat.InAction && !inOutOfReachAction && !returningToLeash)
            {
                return false;
            }

            return true;
        }

        public bool HasAction(AIDoorActions action)
        {
            // True if any requested bit is set. Passing combined flags therefore means "any of
            // these".
            return (targetAction & action) != AIDoorActions.None;
        }

        public void AddDoorAction(Door door, AIDoorActions action)
        {
            // Discards TryAddDoorAction's result for callers that don't care whether the target
            // was taken.
            TryAddDoorAction(door, action);
        }

        /// <summary>
        /// Returns false without changing the target for an invalid action, a stuck door (which
        /// also cancels the task), a repeat of the exact current door and action, or the previous
        /// door while the agent is backing off. Otherwise it resets out-of-reach state and stores
        /// the new target.
        /// </summary>
        public bool TryAddDoorAction(Door door, AIDoorActions action)
        {
            if (!IsValidDoorAction(door, action))
            {
                return false;
            }

            if (TryHandleDoorStuck(door))
            {
                return false;
            }

            if (hasTarget && targetDoor == door && action == targetAction)
            {
                return false;
            }

            if (lastDoor == door)
            {
                // Don't try to interact with the previous door again (it messes with locking)
                if (returningToLeash || inOutOfReachAction)
                {
                    return false;
                }
            }

            // Any new target ends the previous door's out-of-reach and leash-return handling.
            inOutOfReachAction = false;
            outOfReachTimer = 0f;
            returnToLeashTimer = 0f;
            returningToLeash = false;
            // When an Open target is being replaced, the agent re-paths to its combat target. If
            // the old door still lies on that path the path is kept, otherwise the old target is
            // cleared. Either way the agent is stopped instantly at its current position.
            if (hasTarget && HasAction(AIDoorActions.Open))
            {
                AIPathInfo path;
                if (owner.Targeting.HasTarget
                    && owner.Mobility.TryCreatePath(owner.Targeting.GetTargetPosition(), out path)
                    && IsDoorOnPath(targetDoor, path.points))
                {
                    lastPath = path;
                    pathRefreshed = true;
                }
                else
                {
                    ClearActions();
                }

                // Captured before stopping, so ShouldWarn sees the speed the agent was moving at
                // when it met the door.
                lastMoveSpeed = owner.Mobility.MoveSpeed;
                moveGoal.target = owner.Position;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                if (!pathRefreshed)
                {
                    lastPath = owner.Mobility.MoveGoal.path;
                }

                owner.Mobility.SetMoveGoal(moveGoal, instant: true, invokeOnPathChanged: true);
            }

            // If ClearActions ran just above, targetDoor is already null here, so lastDoor becomes
            // null.
            lastDoor = targetDoor;
            targetDoor = door;
            targetAction = action;
            hasTarget = true;
            pathRefreshed = false;
            reachedDoor = false;
            facedDoor = false;
            usedHandle = false;
            hasDoorLeash = false;
            doorLeashPoint = Vector3.zero;
            // Interrupts a combat action only while the agent is moving, so a stationary attack is
            // not cut short by a new door target.
            if (owner.Combat.InAction && owner.Mobility.MoveSpeed != AIMoveSpeedType.Stopped)
            {
                owner.Combat.Interrupt();
            }

            return true;
        }

        /// <summary>
        /// Clears only the given bits. For example, removing Open from Open|Close keeps the target
        /// with Close pending. Removing the last bit drops the whole target.
        /// </summary>
        public void RemoveDoorAction(AIDoorActions action)
        {
            targetAction &= ~action;
            if (targetAction == AIDoorActions.None)
            {
                ClearActions();
            }
        }

        /// <summary>
        /// Records the door as encountered before forgetting it, and releases the door's interactor
        /// only if this owner holds it. shouldRelock, keyItem, hasPlayedCue and the wait, cue and
        /// unlock timers are left as they are.
        /// </summary>
        public void ClearActions()
        {
            if (targetDoor != null)
            {
                encounteredDoors.Add(targetDoor);
            }

            hasTarget = false;
            if (targetDoor && targetDoor.AIInteractor == owner)
            {
                targetDoor.SetAIInteractor(null);
            }

            targetDoor = null;
            targetAction = AIDoorActions.None;
            returningToLeash = false;
            returnToLeashTimer = 0f;
            outOfReachTimer = 0f;
            inOutOfReachAction = false;
            reachedDoor = false;
            isAttackingDoor = false;
            facedDoor = false;
            usedHandle = false;
        }

        public bool HasDoorAction()
        {
            return hasTarget && targetAction != AIDoorActions.None;
        }

        /// <summary>
        /// An invalid pending action clears the target and returns false, so the tree stops for
        /// this tick.
        /// </summary>
        private bool TryValidateDoorActions()
        {
            if (hasTarget && targetAction != AIDoorActions.None)
            {
                if (IsValidDoorAction(targetDoor, targetAction))
                {
                    return true;
                }
                else
                {
                    ClearActions();
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first matching flag is checked, in the order Open, Close, Lock, so Open|Close
        /// is validated as Open alone. A null door or None returns false.
        /// </summary>
        private bool IsValidDoorAction(Door door, AIDoorActions action)
        {
            if (door && action != AIDoorActions.None)
            {
                if (!door.HasAIInteractFlags())
                {
                    return false;
                }

                if (door.Health && door.Health.IsDead)
                {
                    return false;
                }


                // The door must be openable or destroyable by this agent at all, whatever the
                // action.
                if (!CanOpenDoor(door) && !CanDestroyDoor(door))
                {
                    return false;
                }

                if ((action & AIDoorActions.Open) != 0)
                {
                    if (!door.HasAIInteractFlags(DoorAIInteractFlags.Open))
                    {
                        return false;
                    }

                    // A door that has stopped moving and is at least 0.8 open already counts as
                    // open, so the current target's Open flag is dropped here instead of being
                    // retried every tick.
                    if (!door.InMotion && door.OpenAmount >= doorOpenThreshold)
                    {
                        // Only the current target's Open bit is dropped. A different, already-open
                        // door is simply refused.
                        if (hasTarget && targetDoor == door)
                        {
                            RemoveDoorAction(AIDoorActions.Open);
                        }
                        return false;
                    }

                    // Only re-add if it's on our path
                    if (!hasTarget && !IsDoorOnPath(door))
                    {
                        return false;
                    }

                    return true;
                }

                if ((action & AIDoorActions.Close) != 0)
                {
                    // Close is refused for the current target while its Open is still pending, so
                    // an agent never tries to close a door it is passing through.
                    if (hasTarget && targetDoor == door && HasAction(AIDoorActions.Open))
                    {
                        return false;
                    }

                    if (!door.HasAIInteractFlags(DoorAIInteractFlags.Close))
                    {
                        return false;
                    }

                    if (!owner.Interact.CanUseDoors)
                    {
                        return false;
                    }

                    if (door.IsClosing)
                    {
                        return false;
                    }
                    if (door.OpenAmount <= 0f)
                    {
                        return false;
                    }
                    // Agents in combat or searching leave doors open.
                    if (owner.Targeting.HasTarget || owner.Sense.HasSensedCombat)
                    {
                        return false;
                    }

                    if (owner.Think.InSearchState)
                    {
                        return false;
                    }

                    if (!ShouldCloseDoor(door))
                    {
                        return false;
                    }

                    return true;
                }

                if ((action & AIDoorActions.Lock) != 0)
                {
                    // Lock is valid for any unlocked door. Key and interactor checks happen later
                    // in ShouldRelock.
                    if (door.IsLocked)
                    {
                        return false;
                    }

                    return true;
                }
            }

            return false;
        }

        public bool HasEncounteredDoor(Door door)
        {
            return encounteredDoors.Contains(door);
        }

        /// <returns>true if <paramref name="door"/> is on the navmesh path</returns>
        private bool IsDoorOnPath(Door door)
        {
            int pathPointCount = owner.Mobility.GetNextPathPoints(pathPoints);
            float raycastHeight = doorHeightCheck;
            float forwardDist = owner.Mobility.AgentRadius + 1.5f; // So long as this works it should catch doors on navmesh that AI walk into

            // Check around first since LinecastAll misleading seems to ignore hits if they are inside the collider when cast?
            Vector3 from = owner.Transform.position;
            Vector3 direction = owner.Transform.forward;
            from.y += raycastHeight;

            Vector3 start, end;

            // A shared static buffer, so each cast's hits are checked immediately before the next
            // cast overwrites them.
            RaycastHit[] hits = ReusableArrayHolder.RaycastHits;

            int maxHits = UnityEngine.Physics.RaycastNonAlloc(from, direction, hits, forwardDist,
                LayerHelper.DoorCheckAI, QueryTriggerInteraction.Collide);

            if (CheckHitsForDoor(door, hits, maxHits))
            {
                return true;
            }

            if (pathPointCount > 1)
            {
                for (int i = 0; i < pathPointCount - 1; i++)
                {
                    start = pathPoints[i];
                    start.y += raycastHeight;
                    end = pathPoints[i + 1];
                    end.y += raycastHeight;

                    maxHits = LinecastNonAlloc(start, end, hits, LayerHelper.DoorCheckAI, QueryTriggerInteraction.Collide);
                    if (CheckHitsForDoor(door, hits, maxHits))
                    {
                        return true;
                    }
                }
            }
            else if (pathPointCount > 0)
            {
                start = owner.Position;
                start.y += raycastHeight;
                end = pathPoints[0];
                end.y += raycastHeight;

                maxHits = LinecastNonAlloc(start, end, hits, LayerHelper.DoorCheckAI, QueryTriggerInteraction.Collide);
                if (CheckHitsForDoor(door, hits, maxHits))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same forward ray and segment checks as the overload above, but against the given points
        /// and ignoring triggers. There is no segment from the owner to the first point, so an
        /// array with fewer than two points is checked by the forward ray alone.
        /// </summary>
        public bool IsDoorOnPath(Door door, Vector3[] points)
        {
            Vector3 start;
            Vector3 end;
            float raycastHeight = doorHeightCheck;
            float forwardDist = owner.Mobility.AgentRadius + 1.5f;

            // Check around first since LinecastAll misleading seems to ignore hits if they are inside the collider when cast?
            Vector3 from = owner.Transform.position;
            Vector3 direction = owner.Transform.forward;
            from.y += raycastHeight;

            RaycastHit[] hits = ReusableArrayHolder.RaycastHits;
            int maxHits = UnityEngine.Physics.RaycastNonAlloc(from, direction, hits, forwardDist,
                LayerHelper.DoorCheckAI, QueryTriggerInteraction.Ignore);
            if (CheckHitsForDoor(door, hits, maxHits))
            {
                return true;
            }

            for (int i = 0; i < points.Length - 1; i++)
            {
                start = points[i];
                start.y += raycastHeight;
                end = points[i + 1];
                end.y += raycastHeight;

                maxHits = LinecastNonAlloc(start, end, hits, LayerHelper.DoorCheckAI, QueryTriggerInteraction.Ignore);
                if (CheckHitsForDoor(door, hits, maxHits))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CheckHitsForDoor(Door door, RaycastHit[] hits, int hitCount)
        {
            // Only the first hitCount entries come from the latest cast. Entries past that are
            // left over from earlier casts.
            for (int i = 0; i < hitCount; i++)
            {
                if (HasFoundDoor(door, hits[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Emulates a linecast with a raycast of the segment's length. For example, start (0,2,0)
        /// and end (3,2,4) give distance 5 and direction (0.6,0,0.8). A zero-length segment keeps a
        /// zero direction and distance 0.
        /// </summary>
        private int LinecastNonAlloc(Vector3 start, Vector3 end, RaycastHit[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 direction = end - start;
            float distance = direction.magnitude;
            if (distance > float.Epsilon)
            {
                direction /= distance;
            }

            return UnityEngine.Physics.RaycastNonAlloc(start, direction, results, distance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// A hit counts if its DoorBlocker or DoorCollider belongs to the door, or if that
        /// component's owner lists the door among its ConnectedDoors (so a linked door triggers a
        /// match). A blocker is checked before a collider.
        /// </summary>
        private bool HasFoundDoor(Door door, in RaycastHit hit)
        {
            if (hit.collider.TryGetComponent(out DoorBlocker doorBlocker)) // Check ignore blocker here
            {
                int index = -1;
                if (doorBlocker.Owner != null)
                {
                    index = Array.IndexOf(doorBlocker.Owner.ConnectedDoors, door);
                }
                return index >= 0 || doorBlocker.Owner == door;
            }
            else if (hit.collider.TryGetComponent(out DoorCollider doorCollider))
            {
                int index = -1;
                if (doorCollider.Owner != null)
                {
                    index = Array.IndexOf(doorCollider.Owner.ConnectedDoors, door);
                }
                return index >= 0 || doorCollider.Owner == door;
            }

            return false;
        }

        /// <summary>
        /// Returns true while the agent must hold still. It also advances the cue and unlock
        /// timers, but only when the Open action is pending and the earlier checks didn't return.
        /// While the door is moving or another living AI is using it, those timers pause.
        /// </summary>
        private bool ShouldWait()
        {
            if (returningToLeash || inOutOfReachAction)
            {
                return true;
            }

            if (HasAction(AIDoorActions.Open))
            {
                if (targetDoor.InMotion)
                {
                    return true;
                }

                if (targetDoor.AIInteractor && targetDoor.AIInteractor != owner
                    && targetDoor.AIInteractor.Health.IsAlive && !ShouldAttackDoor())
                {
                    return true;
                }

                if (cueTimer > 0f)
                {
                    // Uses the same tick in which the timer crosses zero to play the cue, so it
                    // fires once per cueTimer setting.
                    cueTimer -= deltaTime;
                    if (cueTimer <= 0f)
                    {
                        PlayDoorObstacleSoundCue();
                    }
                }

                if (unlockTimer > 0f)
                {
                    unlockTimer -= deltaTime;
                    if (unlockTimer <= 0f)
                    {
                        // When the delay expires, the unlock is attempted only if the door
                        // auto-unlocks for AI or the remembered key still belongs to the owner.
                        // Success marks the door for relocking after it is closed.
                        if (targetDoor.AutoUnlockForAI || (keyItem && keyItem.Owner == owner))
                        {
                            if (targetDoor.TryUnlock(owner.gameObject))
                            {
                                shouldRelock = true;
                            }
                        }
                    }
                }

                // Checked last, so the timers above keep ticking while waitTimer holds the agent.
                // A remaining 0.02 goes negative here and still returns true one final time.
                if (waitTimer > 0f)
                {
                    waitTimer -= deltaTime;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// While waiting, the agent stops at the aim point facing faceTarget. Failure ends this
        /// tick's sequence, so UseHandle and the open/attack steps don't run until the wait is
        /// over.
        /// </summary>
        private TaskTreeStatus WaitForAction()
        {
            if (ShouldWait())
            {
                Vector3 aimPoint = GetAimPoint();
                moveGoal.face.faceType = AIFaceType.SetPosition;
                moveGoal.face.target = faceTarget;
                moveGoal.target = aimPoint;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                owner.Mobility.SetMoveGoal(moveGoal);

                return TaskTreeStatus.Failure;
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Refuses while the door is already opening, held by another AI, not openable by this
        /// agent, or already open past the threshold.
        /// </summary>
        private bool ShouldOpenDoor()
        {
            if (hasTarget && HasAction(AIDoorActions.Open))
            {
                if (targetDoor.IsOpening)
                {
                    return false;
                }

                if (targetDoor.AIInteractor && targetDoor.AIInteractor != owner)
                {
                    return false;
                }

                if (!CanOpenDoor(targetDoor))
                {
                    return false;
                }

                if (!targetDoor.InMotion && targetDoor.OpenAmount >= doorOpenThreshold)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Agents set to always try destroying doors refuse to open destroyable ones, which sends
        /// them to the attack branch. A locked door is openable only if it auto-unlocks for AI or
        /// the owner can unlock it.
        /// </summary>
        private bool CanOpenDoor(Door door)
        {
            if (!owner || !owner.HasComponent(AIComponentFlags.Interact) || !owner.Interact.CanUseDoors)
            {
                return false;
            }

            if (owner.Interact.AlwaysTryToDestroyDoors && CanDestroyDoor(door))
            {
                return false;
            }

            if (!door || (door.IsLocked && !door.AutoUnlockForAI && !door.CanUnlock(owner.gameObject)))
            {
                return false;
            }

            return true;
        }

        private bool CanDestroyDoor(Door door)
        {
            // Destroyable means a valid AI target that also has a Health component.
            return door.IsValidAITarget && door.Health;
        }

        /// <summary>
        /// For doors with a move action, an unblocked door or one this owner is opening is never
        /// attacked. Otherwise a destroyable door is attacked when it is locked with no key,
        /// blocked, or the agent can't use doors. The TryGetKey call also fills keyItem as a side
        /// effect.
        /// </summary>
        private bool ShouldAttackDoor()
        {
            if (hasTarget && HasAction(AIDoorActions.Open))
            {
                if (targetDoor.HasMoveAction)
                {
                    if (!targetDoor.IsBlocked || (targetDoor.IsOpening && targetDoor.AIInteractor == owner))
                    {
                        return false;
                    }
                }

                if (CanDestroyDoor(targetDoor))
                {
                    if ((targetDoor.IsLocked && !targetDoor.TryGetKey(owner.gameObject, true, out keyItem))
                        || targetDoor.IsBlocked || !owner.Interact.CanUseDoors)
                    {
                        // Need to destroy it anyway
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Waits for any current combat action to end. Finishes when the door is open or dead, and
        /// otherwise approaches and starts an attack, returning Failure every tick until one of
        /// those holds.
        /// </summary>
        private TaskTreeStatus AttackDoor()
        {
            if (owner.Combat.InAction)
            {
                return TaskTreeStatus.Failure;
            }

            if (targetDoor.IsOpen || targetDoor.Health.IsDead)
            {
                // Clears the target fields directly rather than through ClearActions, so the door
                // isn't added to encounteredDoors and its interactor isn't reset here.
                hasTarget = false;
                targetAction = AIDoorActions.None;
                isAttackingDoor = false;
                if (owner.HasComponent(AIComponentFlags.Sound) && owner.Sounds.TryGetBestAmbientCue(out EntitySoundCue cue))
                {
                    owner.Sounds.PlaySoundCue(cue, EntitySoundChannels.Ambient);
                }

                return TaskTreeStatus.Success;
            }

            Vector3 aimPoint = GetAimPoint();
            Vector3 navMeshTargetPos = aimPoint;
            // Snaps the aim point to the navmesh within 3 units and keeps the raw point if no
            // navmesh is found.
            if (NavMesh.SamplePosition(navMeshTargetPos, out NavMeshHit navMeshHit, 3f, owner.Mobility.AreaMask))
            {
                navMeshTargetPos = navMeshHit.position;
            }

            bool inAttackRange = false;
            bool targetDoorIsValidAI = targetDoor.IsValidAITarget;

            faceTarget = navMeshTargetPos;
            // Three cases: in attack range, stop and face the door; a path exists, run to it; no
            // path, stand still with the path cleared.
            if (owner.Combat.InAttackRange(aimPoint, AITargetSize.All, AITargetTypes.Door, false))
            {
                moveGoal.target = navMeshTargetPos;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.face = new AIFaceGoal(AIFaceType.SetPosition, navMeshTargetPos);
                inAttackRange = true;
            }
            else if (owner.Mobility.TryCreatePath(navMeshTargetPos, out moveGoal.path))
            {
                moveGoal.target = navMeshTargetPos;
                moveGoal.speed = AIMoveSpeedType.Fast;
                moveGoal.accelerationMod = 1f;
                moveGoal.speedMod = 1f;
                moveGoal.face = new AIFaceGoal(AIFaceType.MoveDirection);
            }
            else
            {
                moveGoal.target = owner.Position;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.face.faceType = AIFaceType.MoveDirection;
                moveGoal.path.Clear();
            }

            owner.Mobility.SetMoveGoal(moveGoal, instant: true, invokeOnPathChanged: true);

            if (inAttackRange)
            {
                // The flag depends on IsValidAITarget, read before the move goal was applied:
                // Pathable for valid targets, Unreachable otherwise.
                AIMotionPathableFlags checkFlags = AIMotionPathableFlags.None;
                if (targetDoorIsValidAI)
                {
                    checkFlags |= AIMotionPathableFlags.Pathable;
                }
                else
                {
                    checkFlags |= AIMotionPathableFlags.Unreachable;
                }
                owner.Combat.GetAttacksInRange(targetDoor.gameObject, aimPoint, AITargetSize.All, AITargetTypes.Door,
                    1f, owner.Mobility.CanMove, checkFlags, 0f);
                owner.Combat.StartAttack(targetDoor.gameObject, aimPoint);
                isAttackingDoor = true;
                if (owner.HasComponent(AIComponentFlags.Sound) && owner.Sounds.TryGetSound(AISoundCues.Ambient_Combat, out SoundAsset ambientSoundAsset)
                    && owner.Sounds.TryGetChannelSource(EntitySoundChannels.Ambient, out SoundSource channelSoundSource))
                {
                    // Restarts the ambient combat sound only if the channel is idle or playing a
                    // different asset, so repeated ticks don't restart it.
                    if (!channelSoundSource.IsPlaying || channelSoundSource.Asset != ambientSoundAsset)
                    {
                        owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Combat, EntitySoundChannels.Ambient);
                    }
                }
            }

            return TaskTreeStatus.Failure;
        }

        /// <summary>
        /// Succeeds once the aim point is within touch range and latches reachedDoor so later ticks
        /// skip the check. Until then it runs toward the door, at VeryFast when the agent has a
        /// target or has sensed combat.
        /// </summary>
        private TaskTreeStatus MoveToDoor()
        {
            if (inOutOfReachAction || returningToLeash)
            {
                return TaskTreeStatus.Success;
            }

            Vector3 aimPoint = GetAimPoint();
            if (reachedDoor || owner.Interact.WithinTouchRange(aimPoint))
            {
                reachedDoor = true;
                return TaskTreeStatus.Success;
            }

            moveGoal.speed = owner.Targeting.HasTarget || owner.Sense.HasSensedCombat ? AIMoveSpeedType.VeryFast : AIMoveSpeedType.Fast;
            moveGoal.speedMod = 1f;
            moveGoal.accelerationMod = 1f;
            moveGoal.target = aimPoint;
            moveGoal.face.faceType = AIFaceType.MoveDirection;
            moveGoal.face.faceSpeedMod = 1f;
            owner.Mobility.SetMoveGoal(moveGoal);

            return TaskTreeStatus.Failure;
        }

        /// <summary>
        /// Always returns Success. If the agent isn't yet within touch angle, it issues a
        /// stop-and-turn goal and marks the door faced in the same tick, so the turn continues
        /// while later steps run and WaitForAction keeps facing faceTarget.
        /// </summary>
        private TaskTreeStatus FaceDoor()
        {
            TaskTreeStatus nextStatus = TaskTreeStatus.Success;
            if (inOutOfReachAction || returningToLeash)
            {
                return nextStatus;
            }

            Vector3 aimPoint = GetAimPoint();
            if (facedDoor || owner.Interact.WithinTouchAngle(aimPoint))
            {
                if (!facedDoor)
                {
                    faceTarget = aimPoint;
                    facedDoor = true;
                }

                return nextStatus;
            }

            moveGoal.Clear();
            moveGoal.speed = AIMoveSpeedType.Stopped;
            moveGoal.face.faceType = AIFaceType.SetPosition;
            moveGoal.face.target = aimPoint;
            owner.Mobility.SetMoveGoal(moveGoal);
            faceTarget = aimPoint;
            facedDoor = true;
            return nextStatus;
        }

        private bool CanUseHandles()
        {
            if (owner.Interact.CanUseDoors && targetDoor && targetDoor.HasHandles)
            {
                if (!owner.Interact.AlwaysTryToDestroyDoors || !CanDestroyDoor(targetDoor))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a locked door without auto-unlock: if the agent has a key and another object locked
        /// the door, it skips the jiggle unless hostile to that object. If it has a key and no
        /// other locker, it skips the jiggle when calm. Otherwise it jiggles, waits handleTime and,
        /// with no key, schedules the obstacle cue once. An unlocked door may instead get an alert
        /// warning jiggle.
        /// </summary>
        private TaskTreeStatus UseHandle()
        {
            if (usedHandle)
            {
                return TaskTreeStatus.Success;
            }

            if (targetDoor.IsLocked && !targetDoor.AutoUnlockForAI)
            {
                bool hasKey = targetDoor.TryGetKey(owner.gameObject, true, out keyItem) || targetDoor.AutoUnlockForAI;
                if (hasKey)
                {
                    if (targetDoor.TryGetLockInstigator(true, out GameObject instigator) && instigator != owner.gameObject)
                    {
                        if (!owner.Targeting.IsHostileTowards(instigator))
                        {
                            return TaskTreeStatus.Success;
                        }
                    }
                    else if (owner.Sense.AlertLevel <= AIAlertLevel.None)
                    {
                        return TaskTreeStatus.Success;
                    }
                }

                // Claims the door so other AI wait in ShouldWait rather than acting on it at the
                // same time.
                targetDoor.SetAIInteractor(owner);
                targetDoor.PlayHandleAnimation(handleLockedAnimId, 1f, false, owner.gameObject);
                waitTimer = handleTime;
                usedHandle = true;
                if (!hasKey && !hasPlayedCue)
                {
                    cueTimer = cueTime;
                    hasPlayedCue = true;
                }

                return TaskTreeStatus.Failure;
            }
            else if (ShouldWarn())
            {
                // An agent already in combat goes straight through without a warning.
                if (owner.Targeting.HasTarget || owner.Sense.HasSensedCombat)
                {
                    return TaskTreeStatus.Success;
                }

                // Play handle animation and alert nearby AI
                targetDoor.PlayHandleAnimation(handleWarningAnimId, 1f, true, owner.gameObject);
                waitTimer = owner.Interact.HandleWarningTime;
                targetDoor.SetAIInteractor(owner);

                // Stop and wait
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.speedMod = 1f;
                moveGoal.face.faceType = AIFaceType.SetPosition;
                moveGoal.face.target = GetAimPoint();
                owner.Mobility.SetMoveGoal(moveGoal);
                usedHandle = true;
                return TaskTreeStatus.Running;
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Applies only to a door this agent can neither open nor destroy. For up to outOfReachTime
        /// it stands facing the door and tries the handle once, recording a leash point if the door
        /// was met before. After that it reacts to visible enemies or leaves. With the constants,
        /// the agent waits about 1 + 0.25 seconds before leaving.
        /// </summary>
        private TaskTreeStatus HandleInaccessibleDoor()
        {
            if (!CanOpenDoor(targetDoor) && !CanDestroyDoor(targetDoor))
            {
                if (outOfReachTimer < outOfReachTime)
                {
                    if (!inOutOfReachAction && CanUseHandles())
                    {
                        // Return to where they started opening the door to use the handle
                        // Should prevent weird AI always traversing around large geometry while patrolling rather than just going back the way they came
                        // Ideally this is actually only the point they diverted from navmesh to this part but in lieu of that...
                        if (encounteredDoors.Contains(targetDoor))
                        {
                            // A door seen before means the agent has come back to it, so it
                            // returns to this spot instead of the mobility leash goal.
                            hasDoorLeash = true;
                            doorLeashPoint = owner.transform.position;
                        }

                        UseHandle();
                    }

                    moveGoal.speed = AIMoveSpeedType.Stopped;
                    moveGoal.face.faceType = AIFaceType.SetPosition;
                    moveGoal.face.target = TargetDoor.TargetPoint;
                    owner.Mobility.SetMoveGoal(moveGoal, instant: true, invokeOnPathChanged: false);
                    inOutOfReachAction = true;

                    // Uses Time.deltaTime rather than the task's deltaTime field.
                    outOfReachTimer += Time.deltaTime;
                    return TaskTreeStatus.Failure;
                }
                else
                {
                    if (returningToLeash)
                    {
                        // Check for enemy / players to retaliate on
                        if (owner.HasComponent(AIComponentFlags.Sense))
                        {
                            // Shouldn't 'see' them through handle view so use low FOV here
                            AIDetectInfo sense = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, 3f);

                            if (sense != null && sense.sightLevel > AIDetectLevel.None)
                            {
                                ClearActions();
                                return TaskTreeStatus.Success;
                            }
                        }

                        if (owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget)
                        {
                            GameObject target = owner.Targeting.GetTarget();
                            // A target that isn't hidden cancels the door task, returning Failure.
                            if (!GameManager.AIManager.IsHidden(target, out _))
                            {
                                ClearActions();
                                return TaskTreeStatus.Failure;
                            }
                        }

                        return TaskTreeStatus.Success;
                    }
                    else
                    {
                        // Return to door leash
                        if (!returningToLeash && owner.Mobility.HasLeashGoal && !owner.Combat.InAction && owner.Combat.DelayTime < float.Epsilon)
                        {
                            // Wait for handle animation to play for minimum time to give the sense of door disagreement
                            if (returnToLeashTimer < returnToLeashDelay)
                            {
                                returnToLeashTimer += Time.deltaTime;
                                return TaskTreeStatus.Failure;
                            }

                            returningToLeash = true;
                            inOutOfReachAction = false;
                            outOfReachTimer = 0f;

                            // Should prevent weird AI always traversing around large geometry while patrolling rather than just going back the way they came
                            Vector3 returnPosition = hasDoorLeash ? doorLeashPoint : owner.Mobility.LeashGoal.target;
                            // If the agent is already within stopping distance of the return
                            // point, it is given Stopped instead of Fast.
                            bool returnedToLeashAndDoor = Vector3.SqrMagnitude(returnPosition - owner.Position) < owner.Mobility.StoppingDistanceSq;
                            moveGoal.target = returnPosition;
                            moveGoal.speed = returnedToLeashAndDoor ? AIMoveSpeedType.Stopped : AIMoveSpeedType.Fast;
                            moveGoal.speedMod = 1f;
                            moveGoal.accelerationMod = 1f;
                            moveGoal.face.faceType = AIFaceType.MoveDirection;
                            moveGoal.face.faceSpeedMod = 1f;
                            owner.Mobility.SetMoveGoal(moveGoal);
                            // Releases the door so other AI aren't kept waiting on an interactor
                            // that has left.
                            if (targetDoor && targetDoor.AIInteractor == owner)
                            {
                                targetDoor.SetAIInteractor(null);
                            }

                            OnDoorTaskCancelled?.Invoke();
                            return TaskTreeStatus.Failure;
                        }
                        else
                        {
                            // Can't get door action and we're not following them, our goal is invalid, try to open/handle next time we see it
                            return TaskTreeStatus.Failure;
                        }
                    }
                }
            }
            else
            {
                // Check if we can finally reach the door after waiting
                returningToLeash = false;
                returnToLeashTimer = 0f;
                inOutOfReachAction = false;
                outOfReachTimer = 0f;
                return TaskTreeStatus.Success;
            }
        }

        /// <summary>
        /// A warning requires the HandleWarning setting, a handle not yet used, an alert agent that
        /// arrived below VeryFast and not in combat, and no key in hand for a locked door.
        /// </summary>
        private bool ShouldWarn()
        {
            if (owner.Interact.HandleWarning)
            {
                if (!owner.Interact.CanUseDoors)
                {
                    return false;
                }

                if (usedHandle)
                {
                    return false;
                }

                if (owner.Sense.AlertLevel <= AIAlertLevel.None)
                {
                    return false;
                }

                if (lastMoveSpeed >= AIMoveSpeedType.VeryFast)
                {
                    return false;
                }

                if (owner.Targeting.HasTarget || owner.Sense.HasSensedCombat)
                {
                    return false;
                }

                if (targetDoor.IsLocked && !targetDoor.AutoUnlockForAI && keyItem)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A door already encountered that still can't be opened or destroyed cancels the whole
        /// task. The agent's move goal is replaced with standing still at its current position, so
        /// it doesn't keep walking into the door.
        /// </summary>
        private bool TryHandleDoorStuck(Door door)
        {
            if (encounteredDoors.Contains(door))
            {
                if (!CanOpenDoor(door) && !CanDestroyDoor(door))
                {
                    // Fully cancel task and movement
                    owner.Mobility.ClearMoveGoal();
                    AIMoveGoal goal = new AIMoveGoal(owner.transform.position, AIMoveSpeedType.Stopped);
                    owner.Mobility.SetMoveGoal(goal, instant: false, invokeOnPathChanged: false);
                    ClearActions();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If the door is moving, the agent holds still. If it is closed below the threshold, the
        /// agent claims it and either starts the unlock timers (the unlock itself happens later in
        /// ShouldWait) or opens it. Success comes once the door reaches 0.8 open, dropping only the
        /// Open bit so a pending Close or Lock stays.
        /// </summary>
        private TaskTreeStatus OpenDoor()
        {
            if (targetDoor.InMotion)
            {
                // Wait until fully open
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.speedMod = 1f;
                moveGoal.face.faceType = AIFaceType.MoveDirection;
                owner.Mobility.SetMoveGoal(moveGoal);
            }
            else if (targetDoor.OpenAmount < doorOpenThreshold)
            {
                targetDoor.SetAIInteractor(owner);
                if (targetDoor.IsLocked)
                {
                    if (keyItem && keyItem.ItemType.UseSound)
                    {
                        owner.Sounds.PlaySound(keyItem.ItemType.UseSound, EntitySoundChannels.SFX);
                    }

                    unlockTimer = unlockDelay;
                    waitTimer = unlockTime;
                }
                else
                {
                    // Make sure >= 0.8f open
                    targetDoor.Open(owner.gameObject);
                }
            }

            if (targetDoor.OpenAmount >= doorOpenThreshold)
            {
                RemoveDoorAction(AIDoorActions.Open);
                hasPlayedCue = false;
                usedHandle = false;
                return TaskTreeStatus.Success;
            }

            return TaskTreeStatus.Failure;
        }

        private bool ShouldCloseDoor()
        {
            if (!hasTarget)
            {
                return false;
            }

            return ShouldCloseDoor(targetDoor);
        }

        /// <summary>
        /// Keeps doors open during combat or search, for agents that can't interact, and for doors
        /// flagged Blocked. Otherwise any door that is even slightly open qualifies.
        /// </summary>
        private bool ShouldCloseDoor(Door door)
        {
            if (owner.Targeting.HasTarget || owner.Sense.HasSensedCombat)
            {
                return false;
            }

            if (owner.HasComponent(AIComponentFlags.Think) && owner.Think.InSearchState)
            {
                // Keep doors open when performing a search so that scary door shenanigans dont occur disrupting the search, new component needed
                return false;
            }

            if (!owner.Interact.CanInteract)
            {
                return false;
            }

            if ((door.GetObstructFlags(-1) & DoorObstructFlags.Blocked) != 0)
            {
                return false;
            }

            return door.OpenAmount > 0;
        }

        /// <summary>
        /// If this agent unlocked the door, or the door starts locked and auto-unlocks for AI, a
        /// Lock is queued before Close is removed. AddDoorAction replaces the flags with Lock, so
        /// removing Close leaves Lock pending. If the add fails, removing Close leaves None and
        /// clears the target.
        /// </summary>
        private TaskTreeStatus CloseDoor()
        {
            targetDoor.Close(owner.gameObject);
            if (shouldRelock || (targetDoor.AutoUnlockForAI && targetDoor.StartLocked))
            {
                AddDoorAction(targetDoor, AIDoorActions.Lock);
                shouldRelock = false;
            }
            RemoveDoorAction(AIDoorActions.Close);
            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Waits until Open and Close are both gone and the door is fully shut. It drops Lock if
        /// the door is already locked or another AI holds it. Unless the door auto-unlocks for AI,
        /// the agent must still own a key, and a lost key is looked up again or the Lock is
        /// dropped.
        /// </summary>
        private bool ShouldRelock()
        {
            if (hasTarget && HasAction(AIDoorActions.Lock))
            {
                if (HasAction(AIDoorActions.Open) || HasAction(AIDoorActions.Close) || targetDoor.OpenAmount > 0)
                {
                    return false;
                }

                if (targetDoor.IsLocked)
                {
                    RemoveDoorAction(AIDoorActions.Lock);
                    return false;
                }

                if (targetDoor.AIInteractor && targetDoor.AIInteractor != owner)
                {
                    RemoveDoorAction(AIDoorActions.Lock);
                    return false;
                }
                
                if (targetDoor.AutoUnlockForAI)
                {
                    return true;
                }

                if (keyItem == null || (keyItem && keyItem.Owner != owner))
                {
                    if (targetDoor.TryGetKey(owner.gameObject, false, out keyItem))
                    {
                        return true;
                    }
                    else
                    {
                        // Can't get the key anymore
                        RemoveDoorAction(AIDoorActions.Lock);
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The Lock flag is removed whether or not TryLock succeeds, so a failed lock isn't
        /// retried. If no other bits remain, the target is cleared.
        /// </summary>
        private TaskTreeStatus RelockDoor()
        {
            targetDoor.TryLock(owner.gameObject);
            RemoveDoorAction(AIDoorActions.Lock);
            shouldRelock = false;
            return TaskTreeStatus.Success;
        }

        private Vector3 GetAimPoint()
        {
            // Aims at the door model's aim point when a model exists, otherwise at the door's
            // position.
            return targetDoor.Model ? targetDoor.Model.GetAimPoint() : targetDoor.Position;
        }

        /// <summary>
        /// The vocal cue is directed at the combat target if there is one, else at the current
        /// search target, else at the agent itself.
        /// </summary>
        private void PlayDoorObstacleSoundCue()
        {
            GameObject cueTarget = owner.gameObject;
            if (owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget)
            {
                cueTarget = owner.Targeting.GetTarget();
            }
            else if (owner.HasComponent(AIComponentFlags.Think) && owner.Think.IsSearching && owner.Think.TryGetSearchTask(out AISearchTask searchTask))
            {
                cueTarget = searchTask.SearchTarget;
            }
            owner.Sounds.PlaySoundCue(AISoundCues.Vocal_React_Obstacle_Door, EntitySoundChannels.Vocal, cueTarget);
        }
    }
}
