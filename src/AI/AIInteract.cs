/*
 * Handles an AI's interaction with doors and nearby objects. It owns a single AIDoorTask created
 * at initialization and queues open and close actions on it. It remembers the next door to open,
 * so each time mobility sets a goal and the path is no longer pending, that door is queued again.
 * It also answers reach checks: squared 3D distance against the config's touch range, and the XZ
 * angle from the AI's forward direction against the touch angle.
 */
using System;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIInteract : Entity.EntityComponent
    {
        [SerializeField] private AIInteractConfig config;

        private const float doorCheckTime = 0.25f;
        
        private bool isOpeningDoor;
        private bool closesDoors;
        private bool doorHandleWarning;
        private bool doHandleJiggle;
        private bool isJigglingHandle;
        private bool waitingOnOtherAI;

        private float openDoorTimer;
        private float doorWaitTimer;
        private float doorCheckTimer;
        private float jiggleHandleTimer;

        private Door nextDoor;
        private AIDoorTask doorTask;
        private Vector3 facePoint;
        private AIEntity self;
        
        [Serializable]
        public class DoorSettings
        {
            public bool canOpen;
            public bool ignoreLocks = true;
            public bool ignoreCloseInCombat = true;
            public float openTime = 2.50f;
            public float openTimeCombat = 1.50f;
            public bool handleWarning = true;
            public float warningWaitTime = 3.00f;
        }
        
        /// <summary>
        /// True while opening a door or jiggling a handle.
        /// </summary>
        public bool IsInteracting => isOpeningDoor || isJigglingHandle;
        public bool CanInteract => config.CanInteract;
        public bool CanUseDoors => config.Doors.CanOpen;
        public bool AlwaysTryToDestroyDoors => config.Doors.AlwaysTryToBreakDoor;
        
        public bool ClosesDoors
        {
            get => closesDoors;
            set => closesDoors = value;
        }
        
        public bool DoorHandleWarning
        {
            get => doorHandleWarning;
            set => doorHandleWarning = value;
        }

        public bool HandleWarning => config.Doors.HandleWarning;
        public float HandleWarningTime => config.Doors.WarningWaitTime;

        public bool IsAttackingDoor
        {
            get
            {
                // Requires interaction to be allowed, a pending door action, and that action being
                // an attack on the door.
                return TryGetDoorTask(out var doorTask) && doorTask.HasDoorAction() && doorTask.IsAttackingDoor;
            }
        }

        protected override void OnEntityInitialize()
        {
            self = entityBehaviour as AIEntity;
            doorTask = new AIDoorTask(null, self);
            if (self.HasComponent(AIComponentFlags.Mobility))
            {
                // Hooks goal changes so OnPathUpdate can re-queue the remembered door.
                self.Mobility.OnSetGoal += OnPathUpdate;
            }
        }

        public AIDoorTask GetDoorTask()
        {
            // Initializes on demand, so doorTask exists even if this is called before
            // OnEntityInitialize.
            if (!HasInitialized) TryInitialize();
            return doorTask;
        }

        public bool TryGetDoorTask(out AIDoorTask task)
        {
            TryInitialize();
            // Unlike GetDoorTask, this hands out the task only when the config allows interaction.
            if (config.CanInteract)
            {
                task = doorTask;
                return true;
            }

            task = null;
            return false;
        }

        public void ClearDoorTask()
        {
            doorTask.ClearActions();
            nextDoor = null;
        }

        /// <summary>
        /// Returns whether this AI should close doors.
        /// </summary>
        public bool ShouldCloseDoor(Door door)
        {
            // False only while the Think component is in a search state; the door argument is not
            // consulted.
            if (self.HasComponent(AIComponentFlags.Think) && self.Think.InSearchState)
            {
                return false;
            }
            return true;
        }

        public bool TryOpenDoor(Door door)
        {
            // nextDoor is kept even when the action is not added, so OnPathUpdate retries it
            // later.
            nextDoor = door;
            return doorTask.TryAddDoorAction(door, AIDoorActions.Open);
        }

        public bool TryCloseDoor(Door door)
        {
            // Closing the remembered door cancels its pending re-open.
            if (nextDoor == door) nextDoor = null;
            return doorTask.TryAddDoorAction(door, AIDoorActions.Close);
        }

        public void UseDoor(Door door, bool open = true)
        {
            if (open)
            {
                TryOpenDoor(door);
                return;
            }

            TryCloseDoor(door);
        }

        public bool CanTouch(GameObject obj)
        {
            var selfPos = self.Position;
            var objPos = obj.transform.position;
            var dir = MathHelper.DirectionXZ(selfPos, objPos);
            var forward = self.ForwardDirection;
            
            var distanceSqr = Vector3.SqrMagnitude(selfPos - objPos);
            var heightDiff = MathHelper.DistanceY(selfPos, objPos);
            var angle = MathHelper.AngleXZ(forward, dir);

            // Distance is full 3D and compared squared, which avoids a square root. The angle uses
            // only the XZ plane, so height never affects it.
            return distanceSqr <= config.TouchRangeSqr && angle <= config.TouchAngle;
        }

        public bool WithinTouchRange(GameObject obj)
        {
            return WithinTouchRange(obj.transform.position);
        }
        
        public bool WithinTouchRange(Vector3 point)
        {
            var selfPos = self.Position;
            
            var distanceSqr = Vector3.SqrMagnitude(selfPos - point);
            var heightDiff = MathHelper.DistanceY(selfPos, point);

            return distanceSqr <= config.TouchRangeSqr;
        }

        public bool WithinTouchAngle(GameObject obj)
        {
            return WithinTouchAngle(obj.transform.position);
        }
        
        public bool WithinTouchAngle(Vector3 point)
        {
            var selfPos = self.Position;
            // The direction runs from self to the point, as in CanTouch.
            var dir = MathHelper.DirectionXZ(selfPos, point);
            var angle = MathHelper.AngleXZ(self.ForwardDirection, dir);
            return angle <= config.TouchAngle;
        }

        private void OnPathUpdate()
        {
            // Waits until the path has been computed. If the remembered door cannot be queued, it
            // is forgotten.
            if (self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.PathPending) return;
            
            if (!doorTask.TryAddDoorAction(nextDoor, AIDoorActions.Open))
            {
                nextDoor = null;
            }
        }
        
    }
}
