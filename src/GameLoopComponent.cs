/*
 * Base component for behaviours that do their per-frame work in OnUpdate at a throttled rate.
 * Initialization runs once, either from Awake unless AllowAwakeInitialization refuses, or later
 * through TryInitialize; until then Update does nothing. Each Update counts intervalTimer down.
 * When it reaches zero, Update calls OnUpdate with the elapsed time, asks the optional priority
 * config for the next interval (which can depend on distance to the render camera), and may then
 * disable the component through TrySleep. Enabling the component resets the interval, so the next
 * Update runs OnUpdate at once.
 */
using UnityEngine;

namespace Elnevel
{
    public class GameLoopComponent : MonoBehaviour
    {
        [SerializeField] private bool initializeOnAwake = true;

        [SerializeField] private GameLoopPriorityModeConfig updatePriority;

        [SerializeField] private bool updateWhilePaused = false;

        protected bool HasUpdatePriority { get; private set; }

        protected GameLoopPriorityModeConfig UpdatePriority { get { return updatePriority; } }

        protected bool HasInitialized { get; private set; }

        protected bool HasCachedComponents { get; private set; }

        private float intervalTime;

        private float intervalTimer;

        protected Transform tr;

        protected virtual void OnEnable()
        {
            RefreshPriority();
        }

        private void Awake()
        {
            if(!HasInitialized)
            {
                if(AllowAwakeInitialization())
                {
                    Initialize();
                }
                else
                {
                    // Components that defer initialization still cache their Transform here, so tr
                    // is set before a later TryInitialize.
                    CacheComponents();
                }
            }
        }

        private void Initialize()
        {
            HasInitialized = true;
            OnPreInitialize();
            CacheComponents();
            // Must be set before the next line, which consults the config only when this is true;
            // the config reads tr, cached just above.
            HasUpdatePriority = updatePriority != null;
            intervalTime = GetUpdateIntervalTime();
            intervalTimer = intervalTime;
            OnInitialize();
        }

        protected virtual void CacheComponents()
        {
            if(HasCachedComponents)
            {
                return;
            }

            tr = GetComponent<Transform>();

            HasCachedComponents = true;
        }

        protected virtual bool AllowAwakeInitialization()
        {
            return initializeOnAwake;
        }

        protected virtual void OnPreInitialize()
        {
        }

        protected virtual void OnInitialize()
        {
        }

        public void TryInitialize()
        {
            if(HasInitialized == false)
            {
                Initialize();
            }
        }

        public virtual void OnLoadComplete()
        {
        }

        public void RefreshPriority()
        {
            intervalTimer = 0;
            intervalTime = 0;
        }

        public virtual float GetUpdateIntervalTime()
        {
            var interval = 0.0f;

            if (HasUpdatePriority == true)
            {
                interval = updatePriority.GetIntervalTime(GetUpdatePosition());
            }

            return interval;
        }

        protected virtual Vector3 GetUpdatePosition()
        {
            return tr.position;
        }

        protected float GetTimeSinceLastUpdate(float deltaTime)
        {
            // With a positive interval, OnUpdate is told the full interval rather than the last
            // frame's delta, e.g. 0.5 for a 0.5 interval even if each frame took 0.016.
            if (intervalTime > 0)
            {
                return intervalTime;
            }
            else
            {
                return deltaTime;
            }
        }
        
        public void ForceUpdate()
        {
            // Passes the time already counted down in the current interval: with a 0.5 interval
            // and 0.2 left this is 0.3.
            var deltaTime = intervalTime - intervalTimer;
            OnUpdate(deltaTime);
        }

        protected virtual void OnUpdate(float deltaTime)
        {
        }

        /// <summary>
        /// Defaults to true, so a subclass that does not override this disables itself after its
        /// first OnUpdate.
        /// </summary>
        protected virtual bool ShouldSleep()
        {
            return true;
        }

        public void TrySleep()
        {
            if(ShouldSleep())
            {
                SetSleeping(true);
            }
        }

        public void SetSleeping(bool sleep)
        {
            // Sleeping is just disabling the component, which stops Unity calling Update; waking
            // re-enables it, and OnEnable resets the interval.
            enabled = !sleep;
        }

        public void Wake()
        {
            SetSleeping(false);
        }

        private void Update()
        {
            if ((GameManager.IsPaused && updateWhilePaused == false) || HasInitialized == false)
            {
                return;
            }
            else
            {
                var deltaTime = Time.deltaTime;

                // The timer is decremented only while positive.
                if (intervalTimer > 0)
                {
                    intervalTimer -= deltaTime;
                }

                if (intervalTimer <= 0)
                {
                    var elapsedTime = GetTimeSinceLastUpdate(deltaTime);
                    OnUpdate(elapsedTime);
                    intervalTime = GetUpdateIntervalTime();
                    // The new interval is added rather than assigned, so overshoot carries over:
                    // with a 0.1 interval and the timer at -0.02, the next update waits 0.08.
                    intervalTimer += intervalTime;

                    TrySleep();
                }
            }
        }

        protected virtual void OnDestroy()
        {
            if (HasInitialized == true)
            {
                // Only initialized components remove themselves from the game loop manager.
                GameManager.GameLoopManager.RemoveComponent(this);
                OnPreDestroy();
            }
        }

        protected virtual void OnPreDestroy()
        {
        }
    }
}
