/*
 * Links several BreakableEntity objects so that a hit or break on one can spread to the rest,
 * through their OnBreakableTakeDamage and OnBreakableBreak events. ShareDamage passes each hit on
 * to every other intact member. ShareBreak, or reaching breakCount broken members, kills the rest.
 * isSharingDamage and isSharingBreak keep the nested events this causes from spreading again. The
 * group reports updates and its full break to outside listeners, and keeps its nav obstacle active
 * until every member is broken.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.Entity
{
    public class BreakableGroup : EntityBehaviour
    {
        [Header("Breakable")]
        [SerializeField] private BreakableEntity[] breakables;
        [SerializeField, EnumMask] private BreakableGroupFlags groupFlags;
        /// <summary>
        /// Number of broken members that makes the group kill the remaining ones.
        /// </summary>
        [SerializeField] private int breakCount;

        [SerializeField] private NavMeshObstacle navObstacle;

        private List<BreakableEntity> breakableList;

        private bool isSharingDamage;
        private bool isSharingBreak;

        public System.Action<EntityBehaviour> OnBreakableDamage;
        public System.Action<EntityBehaviour> OnBreakableGroupBreak;
        public System.Action OnBreakableUpdate;

        /// <summary>
        /// True only when every member is broken; an empty group counts as not broken.
        /// </summary>
        public bool IsBroken
        {
            get
            {
                TryInitialize();
                int count = breakableList.Count;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (!breakableList[i].IsBroken) return false;
                    }
                    return true;
                }
                return false;
            }
        }

        private int BreakCount
        {
            get
            {
                TryInitialize();
                int count = 0;
                int cur = breakableList.Count;
                if (cur > 0)
                {
                    for (int i = 0; i < cur; i++)
                    {
                        if (breakableList[i].IsBroken) count++;
                    }
                }
                return count;
            }
        }

        protected override void OnInitialize()
        {
            // Only the serialized members are hooked here; others join through AddBreakable.
            breakableList = new List<BreakableEntity>();
            int count = breakables.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    AddBreakable(breakables[i]);
                }
            }
        }

        /// <summary>
        /// There is no duplicate check: a breakable added twice is listed and subscribed twice, so
        /// its events are handled twice.
        /// </summary>
        public void AddBreakable(BreakableEntity breakable)
        {
            if (breakable == null) return;

            TryInitialize();

            breakable.OnBreakableTakeDamage += OnBreakableDamageEvent;
            breakable.OnBreakableBreak += OnBreakableBreakEvent;

            breakableList.Add(breakable);
        }

        public void RemoveBreakable(BreakableEntity breakable)
        {
            // Before initialization there is nothing to unhook, so the call does nothing.
            if (HasInitialized)
            {
                breakable.OnBreakableTakeDamage -= OnBreakableDamageEvent;
                breakable.OnBreakableBreak -= OnBreakableBreakEvent;

                breakableList.Remove(breakable);
            }
        }

        /// <summary>
        /// True when any bit of the given flags is set in the mask.
        /// </summary>
        private bool HasGroupFlag(BreakableGroupFlags flags) => (groupFlags & flags) != 0;

        public void ApplyBreakableState()
        {
            bool isBroken = IsBroken;

            if (navObstacle)
            {
                // The obstacle blocks navigation until every member is broken.
                navObstacle.gameObject.SetActive(!isBroken);
            }
        }

        #region Breakable Events

        private void OnBreakableDamageEvent(DamageEventInfo damageEvent)
        {
            if (HasInitialized)
            {
                if (HasGroupFlag(BreakableGroupFlags.ShareDamage) && !isSharingDamage)
                {
                    // The member that was hit is skipped by comparing its GameObject with the
                    // event target.
                    GameObject targetObject = damageEvent.target;
                    isSharingDamage = true;

                    int count = breakableList.Count;
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            BreakableEntity breakable = breakableList[i];
                            // Already-broken members take no shared damage; the damage they take
                            // raises this event again, which does not share it further.
                            if (breakable.gameObject != targetObject 
                                && !breakable.IsBroken
                                && breakable.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                            {
                                health.TakeDamage(damageEvent);
                            }
                        }
                    }
                    isSharingDamage = false;
                }

                // Raised for every member hit, including the nested ones that sharing causes.
                OnBreakableUpdate?.Invoke();

                OnBreakableDamage?.Invoke(this);
            }
        }

        private void OnBreakableBreakEvent(DamageEventInfo damageEvent)
        {
            if (HasInitialized)
            {
                // Breaks the rest on ShareBreak, or once breakCount members are
                // broken; a breakCount of zero disables the second case.
                bool shouldBreak = (HasGroupFlag(BreakableGroupFlags.ShareBreak) 
                    || (breakCount > 0 && BreakCount >= breakCount));

                // The kills below raise their own break events back into this method; the guard
                // keeps those from starting another round.
                if (shouldBreak && !isSharingBreak)
                {
                    GameObject targetObject = damageEvent.target;
                    isSharingBreak = true;

                    int count = breakableList.Count;
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            BreakableEntity breakable = breakableList[i];
                            if (breakable.gameObject != targetObject 
                                && !breakable.IsBroken
                                && breakable.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                            {
                                health.Kill(damageEvent);
                            }
                        }
                    }
                    isSharingBreak = false;
                }

                OnBreakableUpdate?.Invoke();

                // Nested break events run while isSharingBreak is set, so only the outer call
                // reports the group break, after its loop has broken every member. Example: with
                // three members and ShareBreak, one breaks, the other two are killed, and
                // OnBreakableGroupBreak fires in the outer call.
                if (IsBroken && !isSharingBreak)
                {
                    OnBreakableGroupBreak?.Invoke(this);
                }

                // Runs on every member break, nested ones included.
                ApplyBreakableState();
            }
        }
        #endregion
    }
}
