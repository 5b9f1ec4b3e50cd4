/*
 * Works out the world point that aiming code should aim at for a given GameObject. AimHandler
 * checks in order: the player, which gives the camera position, then an AimTarget component, then
 * an entity's model aim point or entity position, and finally the plain transform position.
 * AimTarget computes its point from a physics listener centre, a renderer-bounds centre, or an
 * offset from a target transform. Its Awake must run before its point or transform properties are
 * read, because Awake fills in the target and the physics mode. AimTargetConfig holds a shared
 * string id, and AimTargetLink pairs a config with a target in serialized data.
 */
using System;
using UnityEngine;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;

namespace Elnevel
{
    public static class AimHandler
    {
        public static Vector3 GetAimTarget(GameObject obj)
        {
            PlayerEntity player = GameManager.Player;
            if (obj == player.gameObject) // always target camera for player
            {
                return player.mainCameraTr.position;
            }

            // the enemy has a model and the model has requested a head-position.
            if (obj.TryGetComponent(out AimTarget aimTarget))
            {
                return aimTarget.TargetPoint;
            }

            // fall back on transform position.
            return obj.transform.position;
        }

        /// <summary>
        /// Unlike GetAimTarget, this has no player case. aimTarget comes back null whenever the
        /// point comes from an entity or the transform, so callers can tell which source was used.
        /// </summary>
        public static Vector3 TryFindAimTargetAndPoint(GameObject obj, out AimTarget aimTarget)
        {
            // the enemy has a model and the model has requested a head-position.
            if (obj.TryGetComponent(out aimTarget))
            {
                return aimTarget.TargetPoint;
            }

            // if no aim target exists, use the entity's aim point
            if (obj.TryFindEntity(out EntityBehaviour entity))
            {
                // Uses Unity's object truth test, so a destroyed model counts as missing and the
                // entity position is used instead.
                if (entity.Model)
                {
                    return entity.Model.GetAimPoint();
                }
                else
                {
                    return entity.Position;
                }
            }

            aimTarget = null;
            return obj.transform.position;
        }

        /// <summary>
        /// Head, Torso and Feet map to the flag of the same name; every other value falls through
        /// to Body.
        /// </summary>
        static EntityModelPhysicsFlags ToPhysicsFlags(this AimTargetType aimType)
        {
            return aimType switch
            {
                AimTargetType.Head => EntityModelPhysicsFlags.Head,
                AimTargetType.Torso => EntityModelPhysicsFlags.Torso,
                AimTargetType.Feet => EntityModelPhysicsFlags.Feet,
                _ => EntityModelPhysicsFlags.Body,
            };
        }
    }

    public class AimTarget : MonoBehaviour
    {
        [SerializeField] AimTargetConfig config = null;
        [SerializeField] Transform target = null;
        [SerializeField] Vector3 offset = Vector3.zero;
        [SerializeField] RendererGroup rendererGroup = null;
        /// <summary>
        /// Only used when no physModel is assigned and rendererGroup is set.
        /// </summary>
        [SerializeField] bool getBoundsCenter = false;
        [SerializeField] PhysicsListener physModel = null;
        [SerializeField] Collider[] ignoreColliders = null;
        

        // State
        bool isPhysics = false;
        /// <summary>
        /// TransformPoint returns a world-space point, so this holds where the offset point was in
        /// the world when Start ran.
        /// </summary>
        Vector3 startLocalPosition;
        Entity.EntityBehaviour owner = null;
        AITargetSize targetSize = AITargetSize.All;


        public Vector3 TargetPoint => GetTargetPosition();
        public Vector3 TargetDirection => target.forward;
        public Quaternion TargetRotation => target.rotation;
        public Transform TargetTransform => target;
        public Collider[] IgnoreColliders => ignoreColliders;
        public AimTargetConfig Config => config;
        /// <summary>
        /// Is an empty string when no config asset is assigned.
        /// </summary>
        public string TargetId => config ? config.TargetId : string.Empty;
        public AITargetSize TargetSize => targetSize;

        void Awake()
        {
            // Falls back to this object's own transform, so the direction, rotation and point
            // properties always have a transform to read.
            if (target == null)
            {
                target = transform;
            }
            // The physics mode is cached only once, here, so assigning physModel after Awake does
            // not switch GetTargetPosition to the physics centre.
            isPhysics = physModel != null;
        }

        void Start()
        {
            startLocalPosition = target.TransformPoint(offset);
        }

        /// <summary>
        /// The offset is read again on every TargetPoint call, so a change shows up on the next
        /// read.
        /// </summary>
        public void SetOffsetPosition(Vector3 offset)
        {
            this.offset = offset;
        }

        public void SetEntityOwner(Entity.EntityBehaviour entity)
        {
            owner = entity;
        }

        /// <summary>
        /// Unity's null check makes an owner that has been destroyed report false.
        /// </summary>
        public bool TryGetEntityOwner(out Entity.EntityBehaviour entity)
        {
            if (owner)
            {
                entity = owner;
                return true;
            }
            entity = null;
            return false;
        }

        /// <summary>
        /// Sources are tried in order: the physics centre, then the renderer bounds centre, then
        /// the transform offset.
        /// </summary>
        Vector3 GetTargetPosition()
        {
            if (isPhysics)
            {
                return physModel.Center;
            } else if (getBoundsCenter && rendererGroup)
            {
                return rendererGroup.GetBounds().center;
            }
            else
            {
                // The offset is local to target, so its rotation and scale apply. Example: offset
                // (0, 1.6, 0) on an unrotated, unscaled target at (10, 0, 0) gives (10, 1.6, 0).
                return target.TransformPoint(offset);
            }
        }
    }

    /// <summary>
    /// A shared asset whose id lets several AimTargets be grouped or looked up by name.
    /// </summary>
    [CreateAssetMenu(fileName = "AimTarget", menuName = "Entity/Aim Target")]
    public class AimTargetConfig : ScriptableObject
    {
        [SerializeField] string targetId;
        public string TargetId => targetId;
    }

    [Serializable]
    public class AimTargetLink
    {
        [SerializeField] AimTargetConfig config;
        [SerializeField] AimTarget target;

        public AimTargetConfig Config => config;
        public AimTarget Target => target;
    }
}
