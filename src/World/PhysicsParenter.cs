/*
 * Carries touching physics objects and a touching player along with this object's motion. Each
 * FixedUpdate compares the current world pose with the pose recorded on the previous physics step.
 * When the pose changed, it rotates each tracked physics object around the old position by the
 * rotation delta and then shifts it by the move delta; LateUpdate does the same for the player
 * through its mobility component. Start finds the PhysicsListener on the same object, registers
 * this parenter with it and adds reporters to child colliders; the listener's touching sets supply
 * the objects to move. Both loops skip while a savegame loads and wait one call before recording a
 * first pose.
 */
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.World
{
    /// <summary>
    /// Order 1 makes this component's callbacks run after components left at the default order of
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class PhysicsParenter : MonoBehaviour
    {
        /// <summary>
        /// The threshold is a dot product of -0.75 between the normalized move direction and the
        /// normal stored for the object.
        /// </summary>
        [Tooltip("If true, the collision normal of objects will be checked against the movement direction so this parenter can't 'drag' items behind it.")]
        [SerializeField]
        private bool useNormalCheck;
        [SerializeField]
        private bool forceNoSetup;

        private PhysicsListener physListener;
        private PlayerMobility playerMovement;
        /// <summary>
        /// The per-frame pair and the per-physics-step pair are kept apart because the two loops
        /// run at different rates, and each must measure its own delta since its own previous call.
        /// </summary>
        private Vector3 lastPosition;
        private Vector3 lastFixedPosition;
        private Quaternion lastRotation;
        private Quaternion lastFixedRotation;
        private bool isPlayerTouching;
        private bool initialized;
        private bool initializedFixed;
        /// <summary>
        /// With a value of 1, the first call only decrements the counter and the second records the
        /// baseline pose and returns. Movement is carried from the third call on, and this replaces
        /// the pose seeded in Start.
        /// </summary>
        private int framesBeforeFixedInit = 1;
        private int framesBeforeInit = 1;


        //
        // Public methods
        //

        public void SetUseNormalCheck(bool useNormalCheck) { this.useNormalCheck = useNormalCheck; }

        /// <summary>
        /// Stores the player's mobility component for LateUpdate; passing false stops the carrying
        /// but keeps the reference. The player must not be null because its movement field is read
        /// unconditionally.
        /// </summary>
        public void SetPlayerTouching(PlayerEntity player, bool isTouching)
        {
            playerMovement = player.movement;
            isPlayerTouching = isTouching;
        }

        //
        // Internal methods
        //

        private void FixedUpdate()
        {
            if (GameManager.StartBehaviour.IsLoadingState || GameManager.SaveLoadManager.RestoringPersistentState)
            {
                // Don't update to world while loading savegame
                return;
            }

            // physListener is only assigned in Start from a component on this GameObject, so
            // without one this logs an error on every physics step.
            if (physListener == null)
            {
                Debug.LogError($"The Physics Parenter on {gameObject.name} has no physics listener attached!");
                return;
            }

            Vector3 position;
            Quaternion rotation;
            transform.GetPositionAndRotation(out position, out rotation);

            if (initializedFixed == false)
            {
                if (framesBeforeFixedInit > 0)
                {
                    --framesBeforeFixedInit;
                    return;
                }

                lastFixedPosition = position;
                lastFixedRotation = rotation;
                initializedFixed = true;
                return;
            }

            Vector3 moveDelta = position - lastFixedPosition;
            // Left-multiplying gives the world-space turn from the old rotation to the new one;
            // for example, yawing from 30° to 50° yields 20° about Y.
            Quaternion rotDelta = rotation * Quaternion.Inverse(lastFixedRotation);

            // Unity compares Vector3 and Quaternion values with a small tolerance, so very small
            // motions count as none.
            if (moveDelta != Vector3.zero || rotDelta != Quaternion.identity)
            {
                if (physListener != null && physListener.TouchingPhysicsSet != null && physListener.TouchingPhysicsSet.Count > 0)
                {
                    // Destroyed objects compare equal to null under Unity's overloaded operator
                    // and are pruned before the loop reads their transforms.
                    physListener.TouchingPhysicsSet.RemoveWhere(p => p == null || p.transform == null);

                    // A pure rotation gives a zero direction, so the dot product is 0 and every
                    // object is carried even with the normal check on.
                    Vector3 moveDir = moveDelta.normalized;
                    foreach (PhysicsBehaviour physObj in physListener.TouchingPhysicsSet)
                    {
                        Vector3 normal;
                        // An object is moved if the check is off, if no normal is recorded for it,
                        // or if the dot product is at least -0.75; moving exactly opposite the
                        // normal gives -1 and leaves the object behind.
                        if (!useNormalCheck || !physListener.TouchingPhysicsNormalsSet.TryGetValue(physObj, out normal) || Vector3.Dot(moveDir, normal) >= -0.75f)
                        {
                            // Matrix math
                            Vector3 objPos;
                            Quaternion objRot;
                            physObj.Transform.GetPositionAndRotation(out objPos, out objRot);

                            // No local conversion needed
                            Vector3 newObjPos = objPos - lastFixedPosition;
                            // The object's offset from the old pivot is rotated and added back,
                            // and the move delta is applied afterwards. Example: pivot at the
                            // origin, object at (1,0,0), 90° about Y and a move of (0,0,2) gives
                            // (0,0,-1) and then (0,0,1).
                            newObjPos = rotDelta * newObjPos;
                            newObjPos += lastFixedPosition;

                            // Prepending rotDelta keeps the object's orientation relative to this
                            // object.
                            physObj.MoveToRotation(rotDelta * objRot);
                            physObj.MoveToPosition(newObjPos + moveDelta);
                        }
                    }
                }
            }

            // The pose is recorded even when nothing is touching, so the next delta spans only one
            // step.
            lastFixedPosition = position;
            lastFixedRotation = rotation;
        }

        private void LateUpdate()
        {
            if (GameManager.StartBehaviour.IsLoadingState || GameManager.SaveLoadManager.RestoringPersistentState)
            {
                // Don't update to world while loading savegame
                return;
            }

            Vector3 position;
            Quaternion rotation;
            transform.GetPositionAndRotation(out position, out rotation);

            if (initialized == false)
            {
                if (framesBeforeInit > 0)
                {
                    --framesBeforeInit;
                    return;
                }

                lastPosition = position;
                lastRotation = rotation;
                initialized = true;
                return;
            }

            Vector3 moveDelta = position - lastPosition;
            Quaternion rotDelta = rotation * Quaternion.Inverse(lastRotation);

            if (moveDelta != Vector3.zero || rotDelta != Quaternion.identity)
            {
                // Move player to new world pos
                if (isPlayerTouching == true)
                {
                    // Matrix math
                    Vector3 playerPos = playerMovement.transform.position;
                    playerPos -= lastPosition;
                    playerPos = rotDelta * playerPos;
                    playerPos += lastPosition;
                    playerPos += moveDelta;

                    // Move receives a displacement, so the target position is converted back into
                    // an offset from the player's current position.
                    playerMovement.Move(playerPos - playerMovement.transform.position);
                }
            }

            lastPosition = position;
            lastRotation = rotation;
        }

        private void Start()
        {
            physListener = GetComponent<PhysicsListener>();
            if (physListener)
            {
                physListener.SetPhysicsParenter(this);

                // If our listener's reporter mode is turned off, do nothing
                if (physListener.ReporterMode != PhysicsListener.PhysicsReporterMode.Ignore)
                {
                    Collider[] physColliders = GetComponentsInChildren<Collider>();
                    foreach (Collider col in physColliders)
                    {
                        // Colliders on this GameObject itself are skipped; only colliders on
                        // children receive a reporter.
                        if (col.gameObject != gameObject)
                        {
                            if (!col.gameObject.TryGetComponent(out Rigidbody rigid) || rigid.isKinematic)
                            {
                                // Kinematic and rigidless colliders might need listeners, but rigid bodies come with their own
                                col.gameObject.AddComponent<PhysicsListenerReporter>().SetPhysicsListener(physListener);
                            }
                        }
                    }
                }
            }

            // Both pose pairs are seeded here, though the delayed initialization in each loop
            // overwrites them.
            transform.GetPositionAndRotation(out lastPosition, out lastRotation);
            lastFixedPosition = lastPosition;
            lastFixedRotation = lastRotation;
        }

        /// <summary>
        /// Stops tracking the object by handing its Rigidbody to the listener; this does nothing if
        /// no listener was found. physObj must not be null.
        /// </summary>
        public void RemoveParenting(PhysicsBehaviour physObj)
        {
            if (physListener)
            {
                physListener.RemovePhysicsTouch(physObj.Rigidbody);
            }
        }
    }

}
