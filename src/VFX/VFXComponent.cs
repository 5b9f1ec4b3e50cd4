/*
 * Base for the VFX components. It owns the play state and timer and exposes Play, Pause, UnPause,
 * Stop and Clear, each of which updates state and calls a matching virtual method that subclasses
 * fill in. Play runs only if the component isn't set to ignore play. It then initializes lazily,
 * resets activeTimer and marks the component playing before calling OnPlay, so overrides see fresh
 * state. The base update advances activeTimer scaled by playbackSpeed and speedModifier and ends
 * play at delay plus duration, after which ShouldSleep reports true. The Set methods only store
 * values for subclasses to apply.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    public abstract class VFXComponent : GameLoopComponent
    {
        /// <summary>
        /// Either this field or the IgnorePlay play flag makes the component refuse Play.
        /// </summary>
        [SerializeField] protected bool ignorePlay;
        /// <summary>
        /// Read by ParticleFX's shape methods, where a locked axis keeps its current shape scale.
        /// </summary>
        [SerializeField] protected bool lockXScale;
        [SerializeField] protected bool lockYScale;
        [SerializeField] protected bool lockZScale;

        // Playback
        [SerializeField] [EnumMask]
        protected VFXComponentPlayFlags playFlags = VFXComponentPlayFlags.IncludeChildren;
        [SerializeField] protected float playbackSpeed = 1f;
        [SerializeField] protected float delay;
        [SerializeField] protected float duration;

        // =============================================================================
        // Local fields
        // =============================================================================
        protected bool isPlaying;
        protected bool isPaused;
        protected float activeTimer;
        protected float playTimer;
        protected float lastPlayTime;

        // Cache
        protected Bounds customBounds;
        protected Vector3 targetDirection;

        protected float intensityModifier = 1f;
        protected float scaleModifier = 1f;
        protected float speedModifier = 1f;
        protected Color colorModifier = Color.white;

        public float Delay => delay;
        public float Duration => duration;
        public VFXComponentPlayFlags PlayFlags => playFlags;

        // ========================================================================================
        //  CONTROLS
        // ========================================================================================
        private bool AllowPlay()
        {
            // Check for play component
            if(HasPlayFlags(VFXComponentPlayFlags.IgnorePlay) || ignorePlay)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The ignore settings are checked only when the caller's flags include IgnorePlay. Play(0)
        /// starts even an ignored component, while Play(IgnorePlay) respects the ignore setting.
        /// </summary>
        private bool AllowPlay(VFXComponentPlayFlags allowFlags)
        {
            // Check for play component
            if(allowFlags != 0 && (allowFlags & VFXComponentPlayFlags.IgnorePlay) != 0)
            {
                if(HasPlayFlags(VFXComponentPlayFlags.IgnorePlay) || ignorePlay)
                {
                    return false;
                }
            }

            return true;
        }

        public void Play()
        {
            if(!AllowPlay())
                return;

            PlayComponent();
        }

        public void Play(VFXComponentPlayFlags allowFlags)
        {
            // Check for play component
            if(!AllowPlay(allowFlags))
                return;

            PlayComponent();
        }

        private void PlayComponent()
        {
            // Play may come before any update, so initialization is forced here; Stop and Clear do
            // the same so that subclass caches exist.
            TryInitialize();

            activeTimer = 0;
            lastPlayTime = Time.time;
            isPlaying = true;
            isPaused = false;
            // State is set before OnPlay so that overrides see activeTimer 0 and isPlaying true;
            // Wake follows once the subclass has set up.
            OnPlay();
            Wake();
        }

        public void Pause()
        {
            if(isPlaying && !isPaused)
            {
                isPaused = true;
                OnPaused();
            }
        }

        public void UnPause()
        {
            if(isPaused)
            {
                // OnResume runs while isPaused is still true.
                OnResume();
                isPaused = false;
            }
        }

        public void Stop()
        {
            Stop(VFXComponentStopFlags.Stop);
        }

        public void Stop(VFXComponentStopFlags flags)
        {
            TryInitialize();

            // isPlaying is cleared after OnStop whatever the override does.
            OnStop(flags);
            isPlaying = false;
        }

        public void Clear()
        {
            TryInitialize();

            OnClear();
        }

        public virtual void SetColorModifier(Color color)
        {
            colorModifier = color;
        }

        public virtual void SetIntensityModifier(float value)
        {
            intensityModifier = value;
        }

        public virtual void SetSpeedModifier(float value)
        {
            speedModifier = value;
        }

        public virtual void SetScaleModifier(float value)
        {
            scaleModifier = value;
        }

        public virtual void SetShapeBounds(Bounds bounds)
        {
            customBounds = bounds;
        }

        public virtual void ResetShapeBounds()
        {
        }

        public virtual void SetTargetDirection(Vector3 direction)
        {
            targetDirection = direction;
        }

        // Update the play timer
        protected override void OnUpdate(float deltaTime)
        {
            if(isPlaying && !isPaused)
            {
                // With playbackSpeed 2 and speedModifier 0.5, activeTimer tracks real time, so
                // with delay 0.5 and duration 1 play ends after 1.5 s.
                activeTimer += deltaTime * playbackSpeed * speedModifier;

                if(activeTimer >= delay + duration)
                {
                    isPlaying = false;
                }
            }
        }

        /// <summary>
        /// A paused effect keeps isPlaying true, so it does not sleep.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return isPlaying ? false : true;
        }

        protected bool HasPlayFlags(VFXComponentPlayFlags flags)
        {
            // True if any bit of flags is set in playFlags, not only when all of them are.
            return (playFlags & flags) != 0;
        }

        // ========================================================================================
        //  EVENTS
        // ========================================================================================
        protected virtual void OnPlay()
        {
        }

        protected virtual void OnPaused()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnStop(VFXComponentStopFlags flags)
        {
        }

        protected virtual void OnClear()
        {
        }

        protected ParticleSystemStopBehavior GetStopBehaviour(VFXComponentStopFlags flags)
        {
            // Any value other than exactly StopAndClear, including combined values, maps to
            // StopEmitting.
            switch(flags)
            {
                case VFXComponentStopFlags.Stop:
                    return ParticleSystemStopBehavior.StopEmitting;

                case VFXComponentStopFlags.StopAndClear:
                    return ParticleSystemStopBehavior.StopEmittingAndClear;

                default:
                    return ParticleSystemStopBehavior.StopEmitting;
            }
        }
    }
}
