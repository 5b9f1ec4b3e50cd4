/*
 * Coordinates one visual effect made of VFXComponent parts plus an optional light, sound, looping
 * sound and recycler, and forwards play, pause, stop and modifier calls to every part. Play either
 * starts the parts at once, or marks the system playing and wakes it so OnUpdate can count down
 * the start delay, the sound delay and the lifetime. The second path is taken when delays, a
 * lifetime or target following are set. CacheComponents builds the part list, and Play and Stop
 * call TryInitialize first. Pooled instances get OnRent when taken and go back through Return,
 * which stops and clears the effect first.
 */
using System;
using Elnevel.Entity;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.World.Lighting;
using Elnevel.World.Rooms;
using NewBlood;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elnevel.VFX
{
    public class VFXSystem : GameLoopComponent, IPoolRentHandler
    {
        /// <summary>
        /// When not empty, this list is used as the parts instead of searching this object and its
        /// children.
        /// </summary>
        [SerializeField] private VFXComponent[] targetComponents = Array.Empty<VFXComponent>();
        [Header("FX")]
        [SerializeField] private string fxId;
        /// <summary>
        /// Seconds of play before Stop; a negative value, such as the default, disables the limit,
        /// and a positive one also makes Play non-instant.
        /// </summary>
        [SerializeField] private float lifetime = -1f;
        public bool playOnAwake;
        public Transform targetTransform;
        /// <summary>
        /// When set, LateUpdate keeps the effect on targetTransform while playing.
        /// </summary>
        [SerializeField] private bool lateUpdate;
        /// <summary>
        /// Range of a random start delay that is added to delayTime.
        /// </summary>
        [SerializeField] private float delayMin;
        [SerializeField] private float delayMax;
        [SerializeField] private float soundDelay;
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private LightSource lightSource;
        [SerializeField] private DynamicProbeLighting probeLighting;
        [SerializeField] private LockOrientation lockOrientation;
        [SerializeField] private SoundSource soundSource;
        [SerializeField] private SoundSource loopSoundSource;
        [SerializeField] private ObjectRecycle recycler;

        /// <summary>
        /// inDelay marks the start-delay countdown; isPaused halts the lifetime count and lets the
        /// component sleep.
        /// </summary>
        private bool isPlaying, inDelay, isPaused;
        private bool wasInstantiated;
        private bool hasSetParticleShape;
        /// <summary>
        /// Extra start delay set from outside; Stop and Clear reset it to zero.
        /// </summary>
        private float delayTime;
        private float delayTimer, soundDelayTimer;
        private float lifeTimer;
        /// <summary>
        /// Last modifier values; each setter also forwards its value to every part.
        /// </summary>
        private float intensityModifier = 1f, scaleModifier = 1f, speedModifier = 1f;
        private Color colorModifier = Color.white;
        private Vector3 localOffset;
        private Vector3 targetDirection;
        private VFXComponent[] vfxComponents;
        /// <summary>
        /// Sound parameters from the last Play that asked for sound, passed again when the start
        /// delay ends.
        /// </summary>
        private SoundParams soundParams;
        /// <summary>
        /// Instigator from the last Play, used for delayed sounds, the delayed Play and turning the
        /// light off.
        /// </summary>
        private GameObject lastInstigator;
        private EntityModel targetModel;
        private PropertyName fxPropertyId;
        /// <summary>
        /// Pool this instance came from; null after Return or when it was never rented.
        /// </summary>
        private IPool<GameObject> ownerPool;

        public bool IsPlaying => isPlaying;
        public bool IsPaused => isPaused;

        public float DelayTime { get => delayTime; set => delayTime = value; }

        public bool WasInstantiated { get => this.wasInstantiated; set => wasInstantiated = value; }
        public int SubComponentCount { get; private set; }
        public LockOrientation LockOrientator => this.lockOrientation;
        public Transform Transform => this.tr;
        public PropertyName FXId => GetPropertyId();
        public bool HasFXId { get; private set; }

        /// <summary>
        /// Builds the part list once: the serialized list if given, otherwise parts found on this
        /// object followed by those from the children search.
        /// </summary>
        protected override void CacheComponents()
        {
            base.CacheComponents();
            
            if (soundSource == null)
            {
                soundSource = GetComponent<SoundSource>();
            }
            

            if (targetComponents.Length > 0)
            {
                this.vfxComponents = this.targetComponents;
            }
            else
            {
                // A bare ParticleSystem gets a ParticleFX added before the search, so it joins the
                // part list.
                if(TryGetComponent<ParticleSystem>(out var ps) && !TryGetComponent<ParticleFX>(out var psfx))
                {
                    this.gameObject.AddComponent<ParticleFX>();
                }

                var comps = GetComponents<VFXComponent>();
                var childComps = GetComponentsInChildren<VFXComponent>();

                this.vfxComponents = new VFXComponent[comps.Length + childComps.Length];

                var i = 0;
                foreach (var comp in comps)
                {
                    this.vfxComponents[i] = comp;
                    i++;
                }
                
                foreach (var comp in childComps)
                {
                    this.vfxComponents[i] = comp;
                    i++;
                }
            }

            // Every forwarding loop uses this count, which stays fixed until CacheComponents runs
            // again.
            SubComponentCount = this.vfxComponents.Length;
        }
        
        /// <summary>
        /// Converts fxId once and caches it until ClearFXId resets HasFXId.
        /// </summary>
        private PropertyName GetPropertyId()
        {
            if (!HasFXId)
            {
                fxPropertyId = fxId;
                HasFXId = true;
            }

            return this.fxPropertyId;
        }
        
        /// <summary>
        /// Spawns a copy of this prefab through GameObjectGenerator.
        /// </summary>
        public VFXSystem Create(Vector3 position, Quaternion rotation)
        {
            return GameObjectGenerator.Create(this, position, rotation);
        }

        public VFXSystem Create(Vector3 position, Quaternion rotation, Transform parent)
        {
            return GameObjectGenerator.Create(this, position, rotation, parent);
        }

        /// <summary>
        /// Resets a reused instance: timers and parts are cleared, scale goes back to 1, and the
        /// sound's room is refreshed for the new place.
        /// </summary>
        public void OnRent(IPool<GameObject> pool)
        {
            this.ownerPool = pool;
            Clear();
            ResetScaleModifier();

            if (soundSource)
            {
                soundSource.UpdateSoundRoom();
            }
        }

        /// <summary>
        /// Stops and clears the effect, drops its ID and detaches it from its model before giving
        /// the object back.
        /// </summary>
        public void Return()
        {
            Stop();
            Clear();
            ClearFXId();

            if (targetModel)
            {
                targetModel.RemoveFX(this);
            }

            // Without a pool the object is only deactivated.
            if (ownerPool == null)
            {
                gameObject.SetActive(false);
                return;
            }

            ownerPool.TryReturn(gameObject);
            // Cleared so a second Return only deactivates the object.
            ownerPool = null;
        }


        private void Start()
        {
            if (this.playOnAwake)
            {
                Play();
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // When the start delay runs out, Play runs again with doDelay false so it does not
            // start a new delay; sound was already handled by the first call.
            if (inDelay)
            {
                delayTimer -= deltaTime;

                if (delayTimer <= 0f)
                {
                    delayTimer = 0f;
                    inDelay = false;
                    Play(lastInstigator, false, null, soundParams, false);
                }
            }

            // Sounds fire on the update where the countdown drops below zero. Example: soundDelay
            // 0.5 with 0.3-second frames goes to 0.2, then -0.1 plays. Both sources get only
            // lastInstigator, not the stored sound asset or parameters.
            if (soundDelayTimer > 0f)
            {
                soundDelayTimer -= deltaTime;
                if (soundDelayTimer < 0f)
                {
                    if (soundSource)
                    {
                        soundSource.Play(lastInstigator);
                    }

                    if (loopSoundSource)
                    {
                        loopSoundSource.Play(lastInstigator);
                    }
                }
            }
            
            // Lifetime counts only while playing and unpaused. Example: lifetime 2 with 0.5-second
            // frames stops on the fourth update.
            if (isPlaying && !isPaused && this.lifetime >= 0f)
            {
                this.lifeTimer += deltaTime;

                if (this.lifeTimer >= this.lifetime)
                {
                    Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// Pause wins over pending timers, so a paused effect freezes its countdowns until UnPause
        /// wakes it.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (isPaused) return true;
            if (inDelay) return false;
            if (soundDelayTimer > 0f) return false;
            if (isPlaying) return false;

            return true;
        }

        /// <summary>
        /// Following happens after other updates each frame, placing the effect on the target's
        /// latest position.
        /// </summary>
        private void LateUpdate()
        {
            if (isPlaying)
            {
                if(this.lateUpdate && this.targetTransform)
                {
                    tr.position = this.targetTransform.position;
                }
            }
        }

        /// <summary>
        /// Overrides the serialized ID; after ClearFXId, the next FXId read converts fxId again.
        /// </summary>
        public void SetFXId(string fxId)
        {
            this.fxPropertyId = fxId;
            HasFXId = true;
        }

        public void ClearFXId()
        {
            this.fxPropertyId = default;
            HasFXId = false;
        }
        
        public void SetTargetModel(EntityModel model)
        {
            this.targetModel = model;
        }

        /// <summary>
        /// Any setting that needs per-frame counting or following rules out the instant path,
        /// including a pending sound delay left from an earlier Play.
        /// </summary>
        private bool CanPlayInstantly()
        {
            if (this.delayMin > 0f || this.delayMax > 0f || this.delayTime > 0f) return false;
            if (this.soundDelayTimer > 0f) return false;
            if (this.lifetime > 0f) return false;
            if (this.lateUpdate) return false;

            return true;
        }

        /// <summary>
        /// The parameterless and short overloads use this game object as instigator, default sound
        /// parameters and the start delay.
        /// </summary>
        public void Play()
        {
            Play(gameObject, true, null, SoundParams.Default, true);
        }

        public void Play(GameObject instigator)
        {
            Play(instigator, true, null, SoundParams.Default, true);
        }
        
        public void Play(GameObject instigator, bool playSound)
        {
            Play(instigator, playSound, null, SoundParams.Default, true);
        }

        public void Play(GameObject instigator, SoundAsset soundAsset)
        {
            Play(instigator, true, soundAsset, SoundParams.Default, true);
        }

        public void Play(SoundParams soundParams)
        {
            Play(gameObject, true, null, soundParams);
        }

        /// <summary>
        /// The instigator stored in the parameters is used when set, otherwise this game object.
        /// </summary>
        public void Play(SoundAsset soundAsset, SoundParams soundParams)
        {
            Play(soundParams.instigator ? soundParams.instigator : gameObject, true, soundAsset, soundParams);
        }

        public void Play(SoundAsset soundAsset)
        {
            Play(gameObject, true, soundAsset, SoundParams.Default);
        }
        

        
        /// <summary>
        /// Maps a playback option to Play, Pause or Stop; other values do nothing.
        /// </summary>
        public void Play(FXPlaybackOptions playback)
        {
            switch (playback)
            {
                case FXPlaybackOptions.Play:
                    Play();
                    break;
                case FXPlaybackOptions.Pause:
                    Pause();
                    break;
                case FXPlaybackOptions.Stop:
                    Stop();
                    break;
            }
        }

        /// <summary>
        /// Starts the effect, or arms the timers that start it. The update loop calls this again
        /// with doDelay false when the start delay ends.
        /// </summary>
        public void Play(GameObject instigator, bool playSound, SoundAsset soundAsset, SoundParams soundParams, bool doDelay = true)
        {
            TryInitialize();
            
            this.lastInstigator = instigator;
            isPaused = false;

            if (!CanPlayInstantly())
            {
                if (doDelay)
                {
                    // A delay starts only when delayMin or delayTime is positive; a delayMax alone
                    // starts none here but still makes the play non-instant.
                    if (this.delayMin > 0f || this.delayTime > 0f)
                    {
                        // A running delay is not restarted, so repeated Play calls keep the first
                        // countdown.
                        if (!inDelay)
                        {
                            // Example: delayTime 0.5 plus a random value of 0.2 gives a 0.7-second
                            // wait.
                            this.delayTimer = this.delayTime + MathHelper.RandomFloat(delayMin, delayMax);
                            this.inDelay = true;
                        }
                    }
                }


                // Each non-instant play restarts the lifetime count.
                if (this.lifetime > 0f)
                {
                    lifeTimer = 0f;
                }

                isPlaying = true;
                Wake();
            }
            
            // During a start delay the parts and light wait for the re-call from OnUpdate. On the
            // instant path, isPlaying is left unchanged and nothing is woken.
            if (this.delayTimer <= 0f)
            {
                if (SubComponentCount > 0)
                {
                    foreach (var component in this.vfxComponents)
                    {
                        component.Play();
                    }
                }

                if (lightSource)
                {
                    lightSource.SetLit(true);
                }
            }

            if (playSound)
            {
                soundParams.instigator = instigator;
                this.soundParams = soundParams;
                
                // A sound delay is armed only on the first call; the delayed re-call passes
                // doDelay false.
                if (this.soundDelay > 0f && doDelay)
                {
                    soundDelayTimer = soundDelay;
                    Wake();
                }
                else if(soundSource)
                {
                    if (soundAsset)
                    {
                        soundSource.Play(soundAsset, soundParams);
                    }
                    else
                    {
                        soundSource.Play(soundParams);
                    }
                }
                else if (loopSoundSource)
                {
                    loopSoundSource.Play(lastInstigator);
                }
            }
            
            // The recycler starts with the parts, once no delay is pending or on the delayed
            // re-call.
            if ((this.delayTimer <= 0f || !doDelay) && recycler)
            { 
                recycler.Play();
            }
        }

        public void PlaySound(SoundAsset soundAsset, SoundParams soundParams)
        {
            if (soundSource)
            {
                soundSource.Play(soundAsset, soundParams);
            }
        }

        public void SetRoomPortal(RoomPortal roomPortal)
        {
            if (soundSource)
            {
                soundSource.SetRoomPortal(roomPortal);
            }
        }

        /// <summary>
        /// Copies the model's probe light data only when both probe components exist.
        /// </summary>
        public void SetLightData(EntityModel model)
        {
            if (probeLighting && model.ProbeLighting)
            {
                probeLighting.ApplyLightData(model.ProbeLighting.LightData, true);
            }
        }

        /// <summary>
        /// This and the other modifier setters store the value and push it to every part in list
        /// order.
        /// </summary>
        public void SetIntensityModifier(float value)
        {
            intensityModifier = value;
            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    this.vfxComponents[i].SetIntensityModifier(value);
                }
            }
        }

        public void SetColorModifier(Color color)
        {
             this.colorModifier = color;
             
             if (this.SubComponentCount > 0)
             {
                 for (int i = 0; i < SubComponentCount; i++)
                 {
                     this.vfxComponents[i].SetColorModifier(color);
                 }
             }
        }

        public void ResetColorModifier()
        {
            this.colorModifier = Color.white;
        }

        /// <summary>
        /// Stores the offset and applies it at once as the local position.
        /// </summary>
        public void SetLocalOffset(Vector3 position)
        {
            this.localOffset = position;
            this.tr.localPosition = position;
        }

        public void SetSpeedModifier(float modifier)
        {
            this.speedModifier = modifier;
            
            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].SetSpeedModifier(modifier);
                }
            }
        }

        public void SetScaleModifier(float modifier)
        {
            this.scaleModifier = modifier;
            
            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].SetScaleModifier(modifier);
                }
            }
        }

        /// <summary>
        /// Sets scale back to 1 on every part; OnRent calls it so a reused effect does not keep an
        /// old scale.
        /// </summary>
        public void ResetScaleModifier()
        {
            scaleModifier = 1f;

            if (SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].SetScaleModifier(1f);
                }
            }
        }

        public void SetShapeBounds(Bounds bounds)
        {
            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].SetShapeBounds(bounds);
                }
            }
        }

        public void ResetShapeBounds()
        {
            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    this.vfxComponents[i].ResetShapeBounds();
                }
            }
        }

        public void SetTargetDirection(Vector3 direction)
        {
            this.targetDirection = direction;

            if (this.SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    this.vfxComponents[i].SetTargetDirection(direction);
                }
            }
        }

        public void SetRoomListener(RoomListener listener)
        {
            if (soundSource)
            {
                soundSource.SetRoomListener(listener);
            }
        }

        public void UpdateSoundRoom()
        {
            if (soundSource)
            {
                soundSource.UpdateSoundRoom();
            }
        }

        /// <summary>
        /// Guarded so a second Pause does not pause the parts and sounds again.
        /// </summary>
        public void Pause()
        {
            if (!isPaused)
            {
                if (SubComponentCount > 0)
                {
                    for (int i = 0; i < SubComponentCount; i++)
                    {
                        vfxComponents[i].Pause();
                    }
                }
                if (soundSource)
                    soundSource.Pause();
                if (loopSoundSource)
                    loopSoundSource.Pause();

                isPaused = true;
            }
        }

        /// <summary>
        /// Wakes the component because ShouldSleep reported idle during the pause.
        /// </summary>
        public void UnPause()
        {
            if (isPaused)
            {
                if (SubComponentCount > 0)
                {
                    for (int i = 0; i < SubComponentCount; i++)
                    {
                        vfxComponents[i].UnPause();
                    }
                }

                if (soundSource)
                    soundSource.UnPause();
                if (loopSoundSource)
                    loopSoundSource.UnPause();

                isPaused = false;
                Wake();
            }
        }
        
        public void Stop()
        {
            Stop(false);
        }
        
        /// <summary>
        /// true maps to StopAndClear, false to a plain Stop.
        /// </summary>
        public void Stop(bool instant)
        {
            Stop(instant ? VFXComponentStopFlags.StopAndClear : VFXComponentStopFlags.Stop);
        }

        /// <summary>
        /// Cancels any start delay, including a one-off DelayTime, then stops every part, the light
        /// and both sounds with the same flags.
        /// </summary>
        public void Stop(VFXComponentStopFlags flags)
        {
            TryInitialize();
            
            delayTimer = 0f;
            delayTime = 0f;
            inDelay = false;

            // clear is true when the flags share any bit with StopAndClear; the light and sounds
            // receive it.
            var clear = (flags & VFXComponentStopFlags.StopAndClear) != 0;

            if (SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].Stop(flags);
                }
            }

            if (lightSource)
            {
                lightSource.SetLit(false, lastInstigator, clear);
            }

            if (soundSource)
            {
                soundSource.Stop(clear);
            }

            if (loopSoundSource)
            {
                loopSoundSource.Stop(clear);
            }

            // isPaused is left as it was; the next Play clears it.
            isPlaying = false;
        }

        /// <summary>
        /// Resets the delay state and the parts without stopping sounds or the light; a mesh shape
        /// set earlier is undone.
        /// </summary>
        public void Clear()
        {
            delayTimer = 0f;
            delayTime = 0f;
            inDelay = false;

            if (SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    vfxComponents[i].Clear();
                }
            }
            
            if (hasSetParticleShape)
            {
                ResetParticleMeshShape();
            }

        }
        

        /// <summary>
        /// Applies only to ParticleFX parts; the flag is set only when parts exist, so Clear knows
        /// to reset the shape.
        /// </summary>
        public void SetParticleMeshShape(Renderer renderer)
        {
            if (SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    if (vfxComponents[i] is ParticleFX particleFX)
                    {
                        particleFX.SetParticleMeshShape(renderer);
                    }
                }

                hasSetParticleShape = true;
            }
        }

        public void ResetParticleMeshShape()
        {
            if (SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    if (vfxComponents[i] is ParticleFX particleFX)
                    {
                        particleFX.ResetParticleMeshShape();
                    }
                }

                hasSetParticleShape = false;
            }
        }
        
        /// <summary>
        /// Sets prewarm on each ParticleFX part; other part types are skipped.
        /// </summary>
        public void SetPrewarm(bool prewarm)
        {
            if(SubComponentCount > 0)
            {
                for (int i = 0; i < SubComponentCount; i++)
                {
                    if (vfxComponents[i] is ParticleFX particleFX)
                    {
                        particleFX.SetPreWarm(prewarm);
                    }
                }
            }

        }
    }
}
