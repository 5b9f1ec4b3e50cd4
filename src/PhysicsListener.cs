/*
 * Tracks what an object's collider is touching in three kinds: water volumes, climbables and
 * rigidbody platforms. Other code reads this through flag queries, Try-getters and the
 * OnEnterWater/OnExitWater callbacks. Unity collision and trigger messages feed the Add methods,
 * gated by CanTrack on entry. They feed the Remove methods on exit, gated by the active flags.
 * FindOverlapWater and FindOverlapClimbables poll for overlaps directly. Four flag sets share the
 * state: trackFlags and ignoreTrackFlags decide what may be recorded, activePhysicsFlags says what
 * is touched now, and PhysicsCacheFlags says which collections exist. Collections are created
 * lazily on first contact, so they are null before then, and readers such as OnUpdate and
 * TryGetActiveWater check the matching active flag first.
 */
using Elnevel.World;
using Elnevel.Entity;
using Elnevel.Physics;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel
{
    public class PhysicsListener : ColliderController
    {
        // Callbacks
        public Action OnEnterWater;
        /// <summary>
        /// OnEnterWater fires when the first cell of a Water is entered and OnExitWater when its
        /// last touched cell is left, so neither fires per cell, and ClearWaterTouch raises
        /// neither.
        /// </summary>
        public Action OnExitWater;

        /// <summary>
        /// Handed to each PhysicsBehaviour that starts touching this body and passed again when it
        /// stops; OnInitialize fills it from the same GameObject if it was left unassigned.
        /// </summary>
        [SerializeField]
        private PhysicsParenter parenter;
        [SerializeField]
        private PhysicsReporterMode physicsReporterMode;
        /// <summary>
        /// Kinds this listener may record; Platform is off by default, so rigidbody contacts are
        /// ignored unless it is added through SetTrackFlags or AddTrackFlags.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private PhysicsTrackFlags trackFlags = PhysicsTrackFlags.Water | PhysicsTrackFlags.Climbables;
        [SerializeField]
        private bool debugMode;

        /// <summary>
        /// Kinds suppressed on top of trackFlags; they only block new entries, since the exit
        /// handlers test activePhysicsFlags instead.
        /// </summary>
        private PhysicsTrackFlags ignoreTrackFlags;
        /// <summary>
        /// Kinds touched right now; a bit is set by the first recorded touch of that kind and
        /// cleared when its collection empties or is cleared.
        /// </summary>
        private PhysicsTrackFlags activePhysicsFlags;
        /// <summary>
        /// Base value that TryGetWaterFlowForce adds each water's flow onto.
        /// </summary>
        private Vector3 waterFlowForce;

        /// <summary>
        /// Per touched Water, the number of its cells in contact; the list keeps entry order for
        /// TryGetActiveWater.
        /// </summary>
        private List<Water> waterTouchList;
        private Dictionary<Water, int> waterTouchDict;
        /// <summary>
        /// The hash gives fast membership and the list gives entry order; they are added to,
        /// removed from and cleared together.
        /// </summary>
        private HashSet<ClimbableEntity> climbableTouchHash;
        private List<ClimbableEntity> climbableTouchList;
        /// <summary>
        /// Behaviours of touching rigidbodies, kept in step with physicsTouchList; this hash is
        /// what TouchingPhysicsSet hands out.
        /// </summary>
        private HashSet<PhysicsBehaviour> physicsTouchHash;
        private List<PhysicsBehaviour> physicsTouchList;
        /// <summary>
        /// Contact normal per behaviour, written on collision enter.
        /// </summary>
        private Dictionary<PhysicsBehaviour, Vector3> physicsNormalsDict;
        /// <summary>
        /// Colliders of each touching rigidbody currently in contact, so a body with several
        /// colliders stays tracked until the last one separates.
        /// </summary>
        private Dictionary<Rigidbody, HashSet<Collider>> rigidbodyTouchDict;

        public bool OnClimbable
        {
            get { return HasPhysicsFlags(PhysicsTrackFlags.Climbables); }
        }

        public bool InWater
        {
            get { return HasPhysicsFlags(PhysicsTrackFlags.Water); }
        }

        /// <summary>
        /// Returns the live set, not a copy, and null before the first rigidbody contact creates
        /// the platform collections.
        /// </summary>
        public HashSet<PhysicsBehaviour> TouchingPhysicsSet
        {
            get { return physicsTouchHash; }
        }

        public Dictionary<PhysicsBehaviour, Vector3> TouchingPhysicsNormalsSet
        {
            get { return physicsNormalsDict; }
        }

        public PhysicsReporterMode ReporterMode
        {
            get { return physicsReporterMode; }
        }

        public PhysicsParenter PhysicsParenter
        {
            get { return parenter; }
        }

        public PhysicsTrackFlags TrackFlags
        {
            get { return trackFlags; }
        }

        /// <summary>
        /// Kinds whose collections have been allocated; bits are only ever added.
        /// </summary>
        private PhysicsTrackFlags PhysicsCacheFlags { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Unity's bool conversion treats a destroyed or unassigned parenter as missing; if the
            // GameObject has no PhysicsParenter, it stays null.
            if (!parenter)
            {
                parenter = GetComponent<PhysicsParenter>();
            }
        }

        /// <summary>
        /// Prunes platform touches whose behaviour was destroyed or deactivated, or has a Health
        /// component reporting death. It iterates backwards because RemoveAt and RemovePhysicsTouch
        /// both shrink the list, which a forward loop would respond to by skipping the next
        /// element.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (HasPhysicsFlags(PhysicsTrackFlags.Platform) && physicsTouchList.Count > 0)
            {
                for (int i = physicsTouchList.Count - 1; i >= 0; i--)
                {
                    PhysicsBehaviour behaviour = physicsTouchList[i];
                    // A destroyed behaviour compares equal to null, so it is removed by index, and
                    // VerifyPhysicsTouch then sweeps destroyed entries from the dictionary and
                    // hash.
                    if (behaviour == null)
                    {
                        physicsTouchList.RemoveAt(i);
                        VerifyPhysicsTouch();
                    }
                    else if (!behaviour.gameObject.activeInHierarchy
                        || (behaviour.EntityBehaviour.HasComponent(EntityComponentFlags.Health) && behaviour.EntityBehaviour.Health.IsDead))
                    {
                        // Releases the whole body at once, however many of its colliders are still
                        // in contact.
                        RemovePhysicsTouch(behaviour.Rigidbody);
                    }
                }
            }
        }

        private void VerifyPhysicsTouch()
        {
            // ToList copies the matching keys first, because removing from a Dictionary while
            // enumerating its keys throws.
            foreach (Rigidbody body in rigidbodyTouchDict.Keys.Where(key => key == null || !key).ToList())
            {
                rigidbodyTouchDict.Remove(body);
            }
            // Both tests go through Unity's object overloads, so destroyed objects still
            // referenced by the set are removed too.
            physicsTouchHash.RemoveWhere(item => item == null || !item);
        }

        /// <summary>
        /// Reports that it must not sleep while any platform behaviour is tracked; otherwise the
        /// base class decides.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (HasPhysicsFlags(PhysicsTrackFlags.Platform) && physicsTouchList.Count > 0)
            {
                return false;
            }
            return base.ShouldSleep();
        }

        /// <summary>
        /// Behaviours already tracked are left alone: they keep the parenter given on entry and are
        /// later released with whichever parenter is set then.
        /// </summary>
        public void SetPhysicsParenter(PhysicsParenter parenter)
        {
            this.parenter = parenter;
        }

        public void SetPhysicsReporterMode(PhysicsReporterMode reporterMode)
        {
            physicsReporterMode = reporterMode;
        }

        /// <summary>
        /// True when any bit of flags is tracked and none of its bits is ignored. Example: with
        /// trackFlags Water|Climbables and Climbables ignored, CanTrack(Water) is true but
        /// CanTrack(Water|Climbables) is false.
        /// </summary>
        public bool CanTrack(PhysicsTrackFlags flags)
        {
            return HasTrackFlags(flags) && !HasIgnoreFlags(flags);
        }

        public bool HasTrackFlags(PhysicsTrackFlags flags)
        {
            return (trackFlags & flags) != 0;
        }

        /// <summary>
        /// Replaces the whole set; touches already recorded for kinds now removed remain until
        /// their exit or ClearTracking.
        /// </summary>
        public void SetTrackFlags(PhysicsTrackFlags flags)
        {
            trackFlags = flags;
        }

        public void AddTrackFlags(PhysicsTrackFlags flags)
        {
            trackFlags |= flags;
        }

        public bool HasIgnoreFlags(PhysicsTrackFlags flags)
        {
            return (ignoreTrackFlags & flags) != 0;
        }

        /// <summary>
        /// With clear set, current touches of those kinds are dropped first, so InWater or
        /// OnClimbable can turn false at once instead of waiting for exit messages; before
        /// initialization only the ignore bits are added.
        /// </summary>
        public void AddIgnoreFlags(PhysicsTrackFlags flags, bool clear)
        {
            if (clear)
            {
                ClearTracking(flags);
            }
            ignoreTrackFlags |= flags;
        }

        public void RemoveIgnoreFlags(PhysicsTrackFlags flags)
        {
            ignoreTrackFlags &= ~flags;
        }

        /// <summary>
        /// Any-bit test on what is touched now; OnClimbable and InWater are built on it.
        /// </summary>
        public bool HasPhysicsFlags(PhysicsTrackFlags flags)
        {
            return (activePhysicsFlags & flags) != 0;
        }

        private void AddPhysicsFlags(PhysicsTrackFlags flags)
        {
            activePhysicsFlags |= flags;
        }

        private void RemovePhysicsFlags(PhysicsTrackFlags flags)
        {
            activePhysicsFlags &= ~flags;
        }

        public void WakeTouching()
        {
            // The flag check keeps the list from being read before it exists.
            if (HasPhysicsFlags(PhysicsTrackFlags.Platform))
            {
                int count = physicsTouchList.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        physicsTouchList[i].WakeRigidbody();
                    }
                }
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name, so the argument is tested here, not the
        /// tracked set. Each kind is cleared independently, so a mixed mask clears several kinds,
        /// and nothing happens before initialization.
        /// </summary>
        public void ClearTracking(PhysicsTrackFlags trackFlags)
        {
            if (!HasInitialized)
            {
                return;
            }
            if ((trackFlags & PhysicsTrackFlags.Platform) != 0)
            {
                ClearPlatformTouch();
            }
            if ((trackFlags & PhysicsTrackFlags.Water) != 0)
            {
                ClearWaterTouch();
            }
            if ((trackFlags & PhysicsTrackFlags.Climbables) != 0)
            {
                ClearClimbableTouch();
            }
        }

        private bool HasPhysicsCache(PhysicsTrackFlags flags)
        {
            return (PhysicsCacheFlags & flags) != 0;
        }

        /// <summary>
        /// Creates all four platform collections together; its only caller checks
        /// PhysicsCacheFlags, so this runs once.
        /// </summary>
        private void CreatePlatformTouchCache()
        {
            physicsTouchList = new List<PhysicsBehaviour>();
            physicsTouchHash = new HashSet<PhysicsBehaviour>();
            physicsNormalsDict = new Dictionary<PhysicsBehaviour, Vector3>();
            rigidbodyTouchDict = new Dictionary<Rigidbody, HashSet<Collider>>();
            PhysicsCacheFlags |= PhysicsTrackFlags.Platform;
        }

        /// <summary>
        /// Records one rigidbody contact; contacts without a rigidbody are ignored. The collider
        /// joins its body's set even when no PhysicsBehaviour is found. Only a behaviour's first
        /// contact registers it, parents it, sets Platform and wakes this object, so a second
        /// collider of the same body just grows the set.
        /// </summary>
        private void AddPhysicsCollisionTouch(Collision collision)
        {
            Collider hitCollider = collision.collider;
            Rigidbody body = collision.rigidbody;
            if (body)
            {
                if (!HasPhysicsCache(PhysicsTrackFlags.Platform))
                {
                    CreatePlatformTouchCache();
                }

                HashSet<Collider> colliders;
                if (rigidbodyTouchDict.TryGetValue(body, out colliders))
                {
                    colliders.Add(hitCollider);
                }
                else
                {
                    colliders = new HashSet<Collider> { hitCollider };
                    rigidbodyTouchDict.Add(body, colliders);
                }

                PhysicsBehaviour behaviour;
                if (GameObjectExtensions.TryFindEntityComponent<PhysicsBehaviour>(collision.gameObject, out behaviour))
                {
                    if (!physicsTouchHash.Contains(behaviour))
                    {
                        physicsTouchList.Add(behaviour);
                        physicsTouchHash.Add(behaviour);
                        behaviour.SetPhysicsParenter(parenter, true);
                        if (!HasPhysicsFlags(PhysicsTrackFlags.Platform))
                        {
                            AddPhysicsFlags(PhysicsTrackFlags.Platform);
                        }
                        Wake();
                    }

                    // The normal is refreshed on every enter, even for behaviours already tracked.
                    // It comes from the first contact that names the hit collider on either side,
                    // negated when that is otherCollider; if no contact names it, the earlier
                    // entry stays.
                    int contactCount = collision.contactCount;
                    if (contactCount > 0)
                    {
                        for (int i = 0; i < contactCount; i++)
                        {
                            ContactPoint contact = collision.GetContact(i);
                            if (contact.otherCollider == hitCollider)
                            {
                                physicsNormalsDict[behaviour] = -contact.normal;
                                return;
                            }
                            if (contact.thisCollider == hitCollider)
                            {
                                physicsNormalsDict[behaviour] = contact.normal;
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike RemovePhysicsTouch, this removes the behaviour only when the last collider of
        /// the body separates.
        /// </summary>
        private void RemovePhysicsCollisionTouch(Collision collision)
        {
            Collider hitCollider = collision.collider;
            Rigidbody body = collision.rigidbody;
            HashSet<Collider> colliders;
            if (body && rigidbodyTouchDict.TryGetValue(body, out colliders))
            {
                // Example: a body touching with colliders A and B stays tracked after A exits,
                // since its set still holds B; B's exit empties the set and releases the
                // behaviour.
                colliders.Remove(hitCollider);
                if (colliders.Count > 0)
                {
                    return;
                }
                rigidbodyTouchDict.Remove(body);

                PhysicsBehaviour behaviour;
                if (GameObjectExtensions.TryFindEntityComponent<PhysicsBehaviour>(collision.gameObject, out behaviour))
                {
                    behaviour.SetPhysicsParenter(parenter, false);
                    physicsTouchHash.Remove(behaviour);
                    physicsTouchList.Remove(behaviour);
                    // Platform is cleared only when no behaviour at all is left.
                    if (physicsTouchHash.Count <= 0)
                    {
                        RemovePhysicsFlags(PhysicsTrackFlags.Platform);
                    }
                }
            }
        }

        /// <summary>
        /// Releases a body immediately, whatever colliders are still in contact, and OnUpdate uses
        /// it for deactivated or dead behaviours; it reads rigidbodyTouchDict directly, so the
        /// platform collections must already exist.
        /// </summary>
        public void RemovePhysicsTouch(Rigidbody rigidbody)
        {
            if (rigidbody && rigidbodyTouchDict.ContainsKey(rigidbody))
            {
                rigidbodyTouchDict.Remove(rigidbody);

                PhysicsBehaviour behaviour;
                if (GameObjectExtensions.TryFindEntityComponent<PhysicsBehaviour>(rigidbody.gameObject, out behaviour))
                {
                    behaviour.SetPhysicsParenter(parenter, false);
                    physicsTouchHash.Remove(behaviour);
                    physicsTouchList.Remove(behaviour);
                    if (physicsTouchHash.Count <= 0)
                    {
                        RemovePhysicsFlags(PhysicsTrackFlags.Platform);
                    }
                }
            }
        }

        /// <summary>
        /// Releases each tracked behaviour that still exists from the parenter, then empties all
        /// four platform collections, normals included, and clears Platform; nothing happens before
        /// initialization or with no platform touch active.
        /// </summary>
        public void ClearPlatformTouch()
        {
            if (!HasInitialized)
            {
                return;
            }
            if (HasPhysicsFlags(PhysicsTrackFlags.Platform))
            {
                for (int i = 0; i < physicsTouchList.Count; i++)
                {
                    if (physicsTouchList[i])
                    {
                        physicsTouchList[i].SetPhysicsParenter(parenter, false);
                    }
                }
                physicsTouchHash.Clear();
                physicsTouchList.Clear();
                physicsNormalsDict.Clear();
                rigidbodyTouchDict.Clear();
                RemovePhysicsFlags(PhysicsTrackFlags.Platform);
            }
        }

        private void CreateClimbableTouchCache()
        {
            climbableTouchHash = new HashSet<ClimbableEntity>();
            climbableTouchList = new List<ClimbableEntity>();
            PhysicsCacheFlags |= PhysicsTrackFlags.Climbables;
        }

        /// <summary>
        /// Gives the earliest entered climbable still touched, since List.Remove keeps the order of
        /// the rest.
        /// </summary>
        public bool TryGetActiveClimbable(out ClimbableEntity climbable)
        {
            if (HasPhysicsFlags(PhysicsTrackFlags.Climbables) && climbableTouchList.Count > 0)
            {
                climbable = climbableTouchList[0];
                return true;
            }
            climbable = null;
            return false;
        }

        /// <summary>
        /// Repeats are ignored through the hash; the result is true in every case.
        /// </summary>
        private bool AddClimbableTouch(ClimbableEntity climbable)
        {
            if (!HasPhysicsCache(PhysicsTrackFlags.Climbables))
            {
                CreateClimbableTouchCache();
            }
            if (!climbableTouchHash.Contains(climbable))
            {
                climbableTouchHash.Add(climbable);
                climbableTouchList.Add(climbable);
                if (!HasPhysicsFlags(PhysicsTrackFlags.Climbables))
                {
                    AddPhysicsFlags(PhysicsTrackFlags.Climbables);
                }
            }
            return true;
        }

        /// <summary>
        /// Reached only from OnTriggerExit after the Climbables flag check, so both collections
        /// exist here.
        /// </summary>
        private void RemoveClimbableTouch(ClimbableEntity climbable)
        {
            climbableTouchHash.Remove(climbable);
            climbableTouchList.Remove(climbable);
            if (climbableTouchList.Count <= 0)
            {
                RemovePhysicsFlags(PhysicsTrackFlags.Climbables);
            }
        }

        public void ClearClimbableTouch()
        {
            if (!HasInitialized)
            {
                return;
            }
            if (HasPhysicsFlags(PhysicsTrackFlags.Climbables))
            {
                climbableTouchHash.Clear();
                climbableTouchList.Clear();
                RemovePhysicsFlags(PhysicsTrackFlags.Climbables);
            }
        }

        /// <summary>
        /// Polls for climbable triggers already overlapping the collider, independent of trigger
        /// messages. Hits beyond the 10-entry buffer are dropped. Repeat hits on one climbable are
        /// harmless, since AddClimbableTouch ignores duplicates.
        /// </summary>
        public void FindOverlapClimbables()
        {
            if (!CanTrack(PhysicsTrackFlags.Climbables))
            {
                return;
            }

            Collider[] results = new Collider[10];
            int hitCount = 0;
            LayerMask mask = LayerHelper.CreateMask(new LayerTypes[] { LayerTypes.Trigger });
            switch (ColliderType)
            {
                case ColliderTypes.Box:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc((BoxCollider)Collider, results, mask);
                    break;
                case ColliderTypes.Sphere:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc((SphereCollider)Collider, results, mask);
                    break;
                case ColliderTypes.Character:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc((CharacterController)Collider, results, mask);
                    break;
                case ColliderTypes.Capsule:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc((CapsuleCollider)Collider, results, mask);
                    break;
                default:
                    // Other collider types fall back to a 2-unit sphere at the transform with no
                    // layer mask, so every nearby collider is checked for a ClimbableTrigger.
                    hitCount = UnityEngine.Physics.OverlapSphereNonAlloc(transform.position, 2f, results);
                    break;
            }

            if (hitCount > 0)
            {
                for (int i = 0; i < hitCount; i++)
                {
                    ClimbableTrigger trigger;
                    if (results[i].TryGetComponent<ClimbableTrigger>(out trigger) && trigger.Owner)
                    {
                        AddClimbableTouch(trigger.Owner);
                    }
                }
            }
        }

        private void CreateWaterTouchCache()
        {
            waterTouchList = new List<Water>();
            waterTouchDict = new Dictionary<Water, int>();
            PhysicsCacheFlags |= PhysicsTrackFlags.Water;
        }

        public bool TryGetActiveWater(out Water waterVolume)
        {
            // The first entry is the earliest entered Water still touched.
            if (HasPhysicsFlags(PhysicsTrackFlags.Water) && waterTouchList.Count > 0)
            {
                waterVolume = waterTouchList[0];
                return true;
            }
            waterVolume = null;
            return false;
        }

        /// <summary>
        /// Adds the flow of every touched Water that reports one onto waterFlowForce. It returns
        /// true only if at least one did; force still holds the base value otherwise. Example:
        /// flows (1,0,0) and (0,0,2) on a zero base give (1,0,2).
        /// </summary>
        public bool TryGetWaterFlowForce(out Vector3 force)
        {
            bool hasFlow = false;
            force = waterFlowForce;
            if (HasPhysicsFlags(PhysicsTrackFlags.Water))
            {
                int count = waterTouchList.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 flow;
                        if (waterTouchList[i].TryGetFlowForce(out flow))
                        {
                            force += flow;
                            hasFlow = true;
                        }
                    }
                }
            }
            return hasFlow;
        }

        /// <summary>
        /// Counts touches per Water so overlapping cells of one volume act as a single entry.
        /// Example: entering two cells of one Water gives a count of 2 but only one OnWaterEnter
        /// and OnEnterWater.
        /// </summary>
        private void AddWaterTouch(Water water)
        {
            // The collections are recreated whenever the Water flag is clear, so each new first
            // entry starts from fresh, empty collections.
            if (!HasPhysicsFlags(PhysicsTrackFlags.Water))
            {
                CreateWaterTouchCache();
            }

            int touchCount;
            if (waterTouchDict.TryGetValue(water, out touchCount))
            {
                touchCount++;
                waterTouchDict[water] = touchCount;
                return;
            }

            waterTouchDict.Add(water, 1);
            waterTouchList.Add(water);
            water.OnWaterEnter(gameObject);
            OnEnterWater?.Invoke();
            if (!HasPhysicsFlags(PhysicsTrackFlags.Water))
            {
                AddPhysicsFlags(PhysicsTrackFlags.Water);
            }
        }

        /// <summary>
        /// Only the exit that brings a count to zero removes the Water and raises OnWaterExit and
        /// OnExitWater; Waters not in the dictionary are ignored.
        /// </summary>
        private void RemoveWaterTouch(Water water)
        {
            int touchCount;
            if (waterTouchDict.TryGetValue(water, out touchCount))
            {
                touchCount--;
                if (touchCount > 0)
                {
                    waterTouchDict[water] = touchCount;
                    return;
                }

                waterTouchDict.Remove(water);
                waterTouchList.Remove(water);
                water.OnWaterExit(gameObject);
                OnExitWater?.Invoke();
                if (waterTouchList.Count <= 0)
                {
                    RemovePhysicsFlags(PhysicsTrackFlags.Water);
                }
            }
        }

        /// <summary>
        /// Polls water cells on the Water layer that overlap the collider. Each hit cell adds one
        /// touch to its owner, as a trigger enter would, so calling this while already touching
        /// raises those counts further.
        /// </summary>
        public void FindOverlapWater()
        {
            if (!CanTrack(PhysicsTrackFlags.Water))
            {
                return;
            }

            Collider[] results = new Collider[10];
            int hitCount = 0;
            LayerMask mask = LayerHelper.CreateMask(new LayerTypes[] { LayerTypes.Water });
            switch (ColliderType)
            {
                case ColliderTypes.Box:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc(this.GetCollider<BoxCollider>(), results, mask);
                    break;
                case ColliderTypes.Sphere:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc(this.GetCollider<SphereCollider>(), results, mask);
                    break;
                case ColliderTypes.Character:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc(this.GetCollider<CharacterController>(), results, mask);
                    break;
                case ColliderTypes.Capsule:
                    hitCount = ColliderExtensions.OverlapBoundsNonAlloc(this.GetCollider<CapsuleCollider>(), results, mask);
                    break;
                default:
                    // Same sphere fallback as FindOverlapClimbables, again with no layer mask.
                    hitCount = UnityEngine.Physics.OverlapSphereNonAlloc(transform.position, 2f, results);
                    break;
            }

            if (hitCount > 0)
            {
                for (int i = 0; i < hitCount; i++)
                {
                    WaterCell cell;
                    if (results[i].TryGetComponent<WaterCell>(out cell) && cell.Owner)
                    {
                        AddWaterTouch(cell.Owner);
                    }
                }
            }
        }

        /// <summary>
        /// Drops all water touches without calling OnWaterExit on the volumes or raising
        /// OnExitWater; nothing happens before initialization.
        /// </summary>
        public void ClearWaterTouch()
        {
            if (!HasInitialized)
            {
                return;
            }
            if (HasPhysicsFlags(PhysicsTrackFlags.Water))
            {
                waterTouchList.Clear();
                waterTouchDict.Clear();
                RemovePhysicsFlags(PhysicsTrackFlags.Water);
            }
        }

        /// <summary>
        /// Water cells hit as solid colliders are counted like trigger cells, and rigidbody
        /// contacts are recorded when Platform tracking is allowed.
        /// </summary>
        public void OnCollisionEnter(Collision collision)
        {
            Collider hitCollider = collision.collider;
            WaterCell cell;
            if (CanTrack(PhysicsTrackFlags.Water) && hitCollider.TryGetComponent<WaterCell>(out cell) && cell.Owner)
            {
                AddWaterTouch(cell.Owner);
            }
            if (CanTrack(PhysicsTrackFlags.Platform))
            {
                AddPhysicsCollisionTouch(collision);
            }
        }

        /// <summary>
        /// Exits test the active flag rather than CanTrack, so touches recorded before a kind was
        /// ignored or untracked are still removed.
        /// </summary>
        public void OnCollisionExit(Collision collision)
        {
            Collider hitCollider = collision.collider;
            WaterCell cell;
            if (HasPhysicsFlags(PhysicsTrackFlags.Water) && hitCollider.TryGetComponent<WaterCell>(out cell) && cell.Owner)
            {
                RemoveWaterTouch(cell.Owner);
            }
            if (HasPhysicsFlags(PhysicsTrackFlags.Platform))
            {
                RemovePhysicsCollisionTouch(collision);
            }
        }

        /// <summary>
        /// A collider carrying both a WaterCell and a ClimbableTrigger counts as both.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            WaterCell cell;
            if (CanTrack(PhysicsTrackFlags.Water) && other.TryGetComponent<WaterCell>(out cell) && cell.Owner)
            {
                AddWaterTouch(cell.Owner);
            }
            ClimbableTrigger trigger;
            if (CanTrack(PhysicsTrackFlags.Climbables) && other.TryGetComponent<ClimbableTrigger>(out trigger) && trigger.Owner)
            {
                AddClimbableTouch(trigger.Owner);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            WaterCell cell;
            if (HasPhysicsFlags(PhysicsTrackFlags.Water) && other.TryGetComponent<WaterCell>(out cell) && cell.Owner)
            {
                RemoveWaterTouch(cell.Owner);
            }
            ClimbableTrigger trigger;
            if (HasPhysicsFlags(PhysicsTrackFlags.Climbables) && other.TryGetComponent<ClimbableTrigger>(out trigger) && trigger.Owner)
            {
                RemoveClimbableTouch(trigger.Owner);
            }
        }

        /// <summary>
        /// Unity stores these values as integers in serialized data, so renumbering them changes
        /// what saved components mean.
        /// </summary>
        public enum PhysicsReporterMode
        {
            Default = 0,
            IncludeChildCollisions = 1,
            IncludeChildCollisionsContinuous = 2,
            Ignore = 3,
        }
    }
}
