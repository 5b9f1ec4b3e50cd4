/*
 * Base for lockable entities: it keeps an array of frob handles, a condition delegate consulted
 * through CanLockState and a change delegate raised through OnChangeLockState. SetLockState(bool),
 * Lock and Unlock all forward to the five-argument SetLockState, which does nothing here, so the
 * actual locking and the fail hooks come from derived classes. InitializeHandles must run before
 * the handle helpers, which rotate or animate every handle alike, have any effect.
 */
using Elnevel.Entity;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
    namespace World
    {
        public class LockEntity : EntityBehaviour
        {
            /// <summary>
            /// Stays zero until InitializeHandles runs, so both handle loops below do nothing
            /// before that call.
            /// </summary>
            protected int HandleCount { get; set; }

            //this is called when the player tries to change the state, so we can test game conditions on whether we can be lock state.
            public Func<bool> CanLockStateEvent;

            //event that bubbles up when the lock state changes
            //so that we can re-render or process other components that talk to locks
            public Action<bool> OnChangeLockStateEvent;

            [SerializeField] FrobHandle[] handles;

            protected const string handleJiggleAnimId = "anim_jiggle_locked";
            private static PropertyName entityTypeId = "entity_lock";

            protected override void OnPreDestroy()
            {
                // Clearing both delegates on destroy drops every subscriber this lock still
                // references.
                CanLockStateEvent = null;
                OnChangeLockStateEvent = null;
            }

            public override PropertyName GetEntityTypeId()
            {
                return entityTypeId;
            }

            protected void InitializeHandles()
            {
                HandleCount = handles.Length;
            }

            protected bool CanLockState()
            {
                // With no subscriber the invoke yields null and locking is allowed; with several
                // subscribers only the last one's return value counts.
                bool? result = CanLockStateEvent?.Invoke();
                return result != null ? result.Value : true;
            }

            protected void OnChangeLockState(bool value)
            {
                OnChangeLockStateEvent?.Invoke(value);
            }

            public virtual void SetLockState(bool locked)
            {
                // Applies the state instantly, silently and without linked locks, with this object
                // as the instigator.
                SetLockState(locked, gameObject, true, false, false);
            }

            public virtual void Lock(GameObject instigator, bool instant, bool playSound, bool includeLinked)
            {
                SetLockState(true, instigator, instant, playSound, includeLinked);
            }

            public virtual void Unlock(GameObject instigator, bool instant, bool playSound, bool includeLinked)
            {
                SetLockState(false, instigator, instant, playSound, includeLinked);
            }

            /// <summary>
            /// Every Lock, Unlock and SetLockState overload ends here; this class leaves it empty
            /// for subclasses to fill.
            /// </summary>
            public virtual void SetLockState(bool locked, GameObject instigator, bool instant, bool playSound, bool includeLinked)
            {
            }

            protected virtual void OnLockFail(GameObject instigator, bool playSound)
            {
            }

            protected virtual void OnUnlockFail(GameObject instigator, bool playSound)
            {
            }

            public void SetHandleRotationAmount(float amount, GameObject instigator, bool instant, bool playSound)
            {
                if (HandleCount > 0)
                {
                    for(int i = 0; i < HandleCount; ++i)
                    {
                        // Each handle gets the same rotation percentage, instigator, instant and
                        // sound flags.
                        handles[i].SetRotatorPercentage(amount, instigator, instant, playSound);
                    }
                }
            }

            public void PlayHandleAnimation(string animationId, GameObject instigator)
            {
                if (HandleCount > 0)
                {
                    for (int i = 0; i < HandleCount; ++i)
                    {
                        handles[i].PlayAnimation(animationId, instigator);
                    }
                }
            }
        }
    }
}
