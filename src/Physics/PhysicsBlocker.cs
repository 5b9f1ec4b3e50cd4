/*
 * Records colliders on blockLayer that touch this object's colliders or triggers, minus an exclude
 * list, storing each one's bounds center at the moment it was added. Blocker storage is created on
 * the first add; subclasses read blockerList and blockerDict, and listeners learn of changes
 * through OnAddBlocker and OnRemoveBlocker. When a blocker belongs to an entity with health,
 * OnBlockerKilled is subscribed to that entity's OnKilled event so the dead entity's colliders are
 * dropped without waiting for an exit callback. Entry points call Initialize when it has not run,
 * so Unity callbacks or SetActive arriving before Awake still work.
 */
using Elnevel.Entity;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Physics
{
    public class PhysicsBlocker : MonoBehaviour
    {
        /// <summary>
        /// Fire only when a collider is newly added or actually removed, not when a stored center
        /// is updated.
        /// </summary>
        public System.Action<Collider> OnAddBlocker;
        public System.Action<Collider> OnRemoveBlocker;

        [SerializeField]
        private LayerMask blockLayer;
        [SerializeField]
        private Collider[] colliders;
        [SerializeField]
        private Collider[] excludeColliders;
        /// <summary>
        /// Only compared against 360: any value below it turns WithinBlockAngle into a front-half
        /// test, and the size of the value is otherwise not used.
        /// </summary>
        [SerializeField]
        private float blockAngle = 360f;
        [SerializeField]
        private bool debugMode;

        private const int maxContactPoints = 4;

        private HashSet<Collider> excludeColliderHash;
        /// <summary>
        /// Insertion order is kept so DoorBlocker scans blockers oldest first; blockerDict maps
        /// each to its stored bounds center.
        /// </summary>
        protected List<Collider> blockerList;
        protected Dictionary<Collider, Vector3> blockerDict;
        private ContactPoint[] contactPoints;

        private Transform tr;

        private bool HasInitialized { get; set; }
        private bool HasExcludeColliders { get; set; }
        protected bool HasBlockerData { get; set; }
        private int ColliderCount { get; set; }

        private void Awake()
        {
            if (!HasInitialized) Initialize();
        }

        private void Initialize()
        {
            tr = GetComponent<Transform>();

            // A null colliders array counts as zero colliders.
            ColliderCount = (colliders != null) ? colliders.Length : 0;

            int excludeColliderLength = excludeColliders.Length;
            if(excludeColliderLength > 0)
            {
                excludeColliderHash = new HashSet<Collider>();
                for (int i = 0; i < excludeColliderLength; i++) excludeColliderHash.Add(excludeColliders[i]);
                HasExcludeColliders = true;
            }

            contactPoints = new ContactPoint[maxContactPoints];

            HasInitialized = true;
        }

        private void CreateBlockerData()
        {
            blockerList = new List<Collider>();
            blockerDict = new Dictionary<Collider, Vector3>();
            HasBlockerData = true;
        }

        /// <summary>
        /// Empties both collections without firing OnRemoveBlocker or unsubscribing kill handlers;
        /// HasBlockerData stays true.
        /// </summary>
        public void ClearBlockerData()
        {
            if (HasBlockerData)
            {
                blockerList.Clear();
                blockerDict.Clear();
            }
        }

        /// <summary>
        /// Deactivating also forgets every current blocker, since no exit callbacks will follow
        /// once the colliders are off.
        /// </summary>
        public void SetActive(bool isActive)
        {
            if (!HasInitialized) Initialize();

            for (int i = 0; i < ColliderCount; i++)
                colliders[i].enabled = isActive;

            if (!isActive) ClearBlockerData();
        }

        /// <summary>
        /// Averages the bounds centers of the configured colliders. Example: centers (0,0,0) and
        /// (2,0,0) give (1,0,0); with no colliders the transform position is used.
        /// </summary>
        private Vector3 GetBoundsCenter()
        {
            Vector3 center;
            center.x = 0f;
            center.y = 0f;
            center.z = 0f;

            if(ColliderCount > 0)
            {
                for(int i = 0; i < ColliderCount; i++)
                    center += colliders[i].bounds.center;
                center /= ColliderCount;
            }
            else
            {
                center = tr.position;
            }

            return center;
        }

        /// <summary>
        /// With an angle below 360, passes when the target lies ahead of or beside the motion.
        /// Example: a target straight ahead gives a positive dot and true; one directly behind
        /// gives a negative dot and false. Only the sign matters, so moveDirection need not be
        /// normalized.
        /// </summary>
        protected bool WithinBlockAngle(Vector3 targetCenter, Vector3 motionCenter, Vector3 moveDirection)
        {
            if(blockAngle < 360f)
            {
                float dot = Vector3.Dot((targetCenter - motionCenter).normalized, moveDirection);
                return dot >= 0f;
            }

            return true;
        }

        private bool IsExcluded(Collider collider)
        {
            if (!HasInitialized) Initialize();

            if (HasExcludeColliders && excludeColliderHash.Contains(collider)) return true;

            return false;
        }

        /// <summary>
        /// A collider already present only has its center updated, with no event and no second kill
        /// subscription.
        /// </summary>
        private void AddBlocker(Collider collider, Vector3 normal)
        {
            if (!HasInitialized) Initialize();
            if (!HasBlockerData) CreateBlockerData();
            if (blockerDict.ContainsKey(collider))
            {
                blockerDict[collider] = normal;
            }
            else
            {
                blockerDict.Add(collider, normal);
                blockerList.Add(collider);
                if (collider.gameObject.TryFindEntity(out EntityBehaviour entity) && entity.HasComponent(EntityComponentFlags.Health))
                {
                    entity.Health.OnKilled += OnBlockerKilled;
                }
                OnAddBlocker?.Invoke(collider);
            }
        }

        private void RemoveBlocker(Collider collider)
        {
            if (!HasInitialized || !HasBlockerData) return;

            if (blockerDict.ContainsKey(collider))
            {
                blockerDict.Remove(collider);
                blockerList.Remove(collider);
                if (collider.gameObject.TryFindEntity(out EntityBehaviour entity) && entity.HasComponent(EntityComponentFlags.Health))
                {
                    entity.Health.OnKilled -= OnBlockerKilled;
                }
                OnRemoveBlocker?.Invoke(collider);
            }
        }

        /// <summary>
        /// Removes the colliders the dead entity most likely registered: an AI's mobility collider
        /// and model contact trigger, or any other entity's physics collider.
        /// </summary>
        private void OnBlockerKilled(DamageEventInfo damageEvent)
        {
            if (!HasInitialized || !HasBlockerData) return;

            GameObject target = damageEvent.target;
            if (target && target.TryFindEntity(out EntityBehaviour entity))
            {
                if (entity is AIEntity ai && ai.Mobility && ai.Mobility.Collider)
                {
                    RemoveBlocker(ai.Mobility.Collider);

                    if (ai.Model && ai.Model.ContactTrigger)
                        RemoveBlocker(ai.Model.ContactTrigger);
                }
                else
                {
                    if(entity.PhysicsBehaviour) RemoveBlocker(entity.PhysicsBehaviour.Collider);
                }
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!HasInitialized) Initialize();

            GameObject go = collision.collider.gameObject;
            if (!LayerHelper.Contains(blockLayer, go) || IsExcluded(collision.collider)) return;

            collision.GetContacts(contactPoints);
            // Despite the variable name, the stored value is the colliding collider's bounds
            // center, which WithinBlockAngle later compares against.
            Vector3 normal = collision.collider.bounds.center;
            AddBlocker(collision.collider, normal);
        }

        private void OnCollisionExit(Collision collision)
        {
            if (!HasInitialized) Initialize();

            GameObject go = collision.collider.gameObject;
            if (!LayerHelper.Contains(blockLayer, go) || IsExcluded(collision.collider)) return;

            RemoveBlocker(collision.collider);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!HasInitialized) Initialize();

            if (!IsExcluded(other))
            {
                // For an AI entity, the layer test uses the AI's own GameObject rather than the
                // collider's, so child colliders on other layers still count.
                if(ColliderExtensions.TryFindEntity(other, out EntityBehaviour entity) && entity is AIEntity ai)
                {
                    if (!LayerHelper.Contains(blockLayer, ai.gameObject))
                        return;
                }
                else
                {
                    GameObject go = other.gameObject;
                    if (!LayerHelper.Contains(blockLayer, go))
                        return;
                }
                Vector3 center = other.bounds.center;
                AddBlocker(other, center);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!HasInitialized) Initialize();

            if (!IsExcluded(other))
            {
                if (ColliderExtensions.TryFindEntity(other, out EntityBehaviour entity) && entity is AIEntity ai)
                {
                    if (!LayerHelper.Contains(blockLayer, ai.gameObject))
                        return;
                }
                else
                {
                    GameObject go = other.gameObject;
                    if (!LayerHelper.Contains(blockLayer, go))
                        return;
                }
                // Uses the same exclusion and layer tests as OnTriggerEnter, so a collider leaves
                // only by the route it entered.
                RemoveBlocker(other);
            }
        }
    }
}
