/*
 * Plays clips from a sound asset through one Unity AudioSource. The output volume is a product of
 * several factors, each faded on its own: the requested volume, the base and asset volumes, a
 * timed-mute factor, a focus factor, a room-propagation factor and the channel volume from the
 * sound manager. Play picks a clip, sets the target volume and pitch, optionally propagates
 * through rooms via SoundPropagation, and starts the AudioSource. OnUpdate then advances the mute
 * countdown and every active fade, and writes the combined volume and pitch when a fade or a
 * setter marked them dirty. OnInitialize must run before Play, because it resolves the
 * AudioSource, registers with the sound manager and records the base volume that every later
 * volume write multiplies in.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Languages;
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Sound
{
    public class SoundSource : GameLoopComponent
    {
        /// <summary>
        /// Length in seconds of the short volume and pitch ramp started by a non-instant
        /// ApplyVolume and by SetPitch on a looping, playing source.
        /// </summary>
        private const float playerUpdateTime = 0.2f;
        /// <summary>
        /// Interval between repropagations while a playing source loops or has repropagate set.
        /// </summary>
        private const float propagateUpdateTime = 0.5f;
        /// <summary>
        /// Ramp time from the previous to the new propagated volume after a non-instant Propagate.
        /// </summary>
        private const float propagateFadeTime = 0.3f;

        /// <summary>
        /// The mute factor fades back to 1 over muteFadeInTime when a timed mute ends or is
        /// cleared. It fades to 0 over muteFadeOutTime when a non-instant timed mute starts.
        /// </summary>
        private const float muteFadeInTime = 0.3f;
        private const float muteFadeOutTime = 0.5f;
        private const float globalFadeOutTime = 0.3f;

        /// <summary>
        /// Factor applied to a source that is not focused while the sound manager reports focus
        /// (see GetFocusVolume). With 0.3, a source at 1.0 drops to 0.3.
        /// </summary>
        private const float focusVolume = 0.3f;
        /// <summary>
        /// Focus fade durations chosen in OnFocusUpdate: 0.5 s when focus is gained and 1.0 s when
        /// it is lost.
        /// </summary>
        private const float focusFadeInTime = 0.5f;
        private const float focusFadeOutTime = 1.0f;

        [SerializeField]
        private SoundSourceConfig config = default;

        [SerializeField]
        private SoundChannels channel = SoundChannels.SFX;
        [SerializeField]
        private float fadeInTime = default;
        [SerializeField]
        private float fadeOutTime = default;
        [SerializeField]
        private float focusAmount = 1.0f;

        [Header("Components")]
        [SerializeField]
        private AudioSource audioSource = default;

        [SerializeField]
        private GameObject owner = default;
        [SerializeField]
        private GameObject instigator = default;

        [SerializeField]
        private SoundPlayPresets playPreset = default;

        [SerializeField]
        private SoundAsset asset = default;
        [SerializeField]
        private SoundSource muteTarget = default;

        [SerializeField]
        private float exitDelayTime = default;

        [SerializeField]
        private bool focusSound = default;

        [SerializeField]
        private PropagationSettings propagation;

        [SerializeField]
        private bool fadeIn = default;
        [SerializeField]
        private bool muted = default;
        [SerializeField]
        private bool ignorePause = default;
        [SerializeField]
        private bool scalePitchOnTime = default;
        [SerializeField]
        private bool randomizeStart = default;

        [SerializeField]
        private bool debugMode = default;
        [SerializeField]
        [EnumMask]
        private SoundDebugFlags debugFlags = default;

        /// <summary>
        /// Logical playing state. It can stay true while nothing is audible (paused, or
        /// timed-muted) and is cleared by OnUpdate when a non-looping clip has ended.
        /// </summary>
        private bool isPlaying;
        private bool isPaused;
        private bool isMuted;
        private bool isFocused;
        private bool fadeOut;
        private bool underwaterMixed;
        private bool hasOverrideMixer;
        /// <summary>
        /// Set when Play is called during a timed mute: the clip is assigned but playback waits
        /// until muteTimer runs out.
        /// </summary>
        private bool isQueued;
        private bool isDynamic;

        /// <summary>
        /// Set by the modifier setters. OnUpdate consumes them only while isPlaying, so a change
        /// made while stopped reaches the AudioSource on the next playing tick.
        /// </summary>
        private bool volumeDirty;
        private bool pitchDirty;

        /// <summary>
        /// -1 means no clip has been picked for the current asset yet. Linear then starts at 0, and
        /// RandomNoRepeat skips its repeat check.
        /// </summary>
        private int lastClipIndex = -1;
        /// <summary>
        /// One-shot clip request consumed by the next TryGetAudioClip. An out-of-range value is
        /// ignored there and left in place.
        /// </summary>
        private int targetClipIndex = -1;

        private float queueTimer;
        private float delayTime;
        /// <summary>
        /// Seconds of timed mute remaining. While above zero it keeps the component awake, makes
        /// Propagate return early and turns Play into a queued request.
        /// </summary>
        private float muteTimer;
        private float muteFadeTimer;
        private float muteFadeTime;
        private float mutePlaybackTime;
        /// <summary>
        /// Shared by fade-in, fade-out, non-instant volume changes and looping pitch glides. Each
        /// new request restarts it, so a later call replaces an earlier ramp.
        /// </summary>
        private float transitionTimer;
        private float transitionTime;
        /// <summary>
        /// Focus fade progress, driven by OnFocusUpdate and advanced in OnUpdate.
        /// </summary>
        private float focusTimer;
        private float focusTime;

        private float attenuationMod = 1.0f;

        /// <summary>
        /// currentVolume is the requested volume before modifiers. It is lerped from lastVolume to
        /// targetVolume during a transition.
        /// </summary>
        private float currentVolume = 1f;
        private float lastVolume = 1f;
        private float targetVolume = 1f;

        /// <summary>
        /// muteModifier is the live factor multiplied into the output, lerped from muteModifierLast
        /// to muteModifierTarget.
        /// </summary>
        private float muteModifierLast = 1f;
        private float muteModifierTarget = 1f;
        private float muteModifier = 1f;
        /// <summary>
        /// Focus factor, lerped from focusModifierPrev to focusModifierTarget.
        /// </summary>
        private float focusModifier = 1f;
        private float focusModifierPrev = 1f;
        private float focusModifierTarget = 1f;

        /// <summary>
        /// The AudioSource's own volume captured at initialization. After that, AudioSource.volume
        /// holds the full computed product instead.
        /// </summary>
        private float baseVolume = 1.0f;
        private float assetVolume = 1.0f;
        private float volumeModifier = 1.0f;
        private float pitchModifier = 1.0f;

        /// <summary>
        /// Output pitch is currentPitch * pitchModifier * timescalePitch.
        /// </summary>
        private float currentPitch = 1f;
        private float lastPitch = 1.0f;
        private float targetPitch = 1.0f;
        private float timescalePitch = 1.0f;

        /// <summary>
        /// Cached copy of the AudioSource blend, read by IsSpatialized.
        /// </summary>
        private float spatialBlend;
        private float startSpatialBlend;
        private float propagateFadeTimer;
        private float propagateUpdateTimer;

        /// <summary>
        /// The propagated factor fades from lastPropagateVolume to targetPropagateVolume.
        /// currentPropagateVolume is the value used in the volume product.
        /// </summary>
        private float targetPropagateVolume;
        private float currentPropagateVolume;
        private float lastPropagateVolume;

        /// <summary>
        /// Squared distance from the last successful propagation.
        /// </summary>
        private float lastPropagateDistanceSq;
        private float lastListenerDistanceSq;
        private float lastPlaybackTime;

        /// <summary>
        /// Maximum of the asset priority and the params priority from the last Play. New requests
        /// are compared against it.
        /// </summary>
        private int priorityMode;

        private Vector3 lastPropagatePoint;

        private SoundParams soundParams;
        /// <summary>
        /// lastPlayParams feeds Propagate(bool) and lastPropagateParams feeds Repropagate, so
        /// re-propagation reuses the parameters of the original request.
        /// </summary>
        private SoundParams lastPlayParams = SoundParams.Default;
        private SoundParams lastPropagateParams = SoundParams.Default;

        /// <summary>
        /// The clip the AudioSource held before the current pick. RandomOrder compares against it
        /// to avoid playing the same clip twice in a row.
        /// </summary>
        private AudioClip lastClip;

        /// <summary>
        /// Pool of clip indices not yet used in the current RandomOrder round. It is refilled when
        /// empty and cleared when the asset changes.
        /// </summary>
        private List<int> clipIndexOrder;
        private Dictionary<SoundAsset, SoundAssetData> assetDataDict;

        /// <summary>
        /// Null unless ignore colliders were configured at initialization. Every read is guarded by
        /// HasIgnoreColliders.
        /// </summary>
        private HashSet<Collider> ignoreColliderHash;

        /// <summary>
        /// Result of the last SoundPropagation.TryPropagateSound, holding volume, anchor point,
        /// distance, mixer group, range and blocking data.
        /// </summary>
        private SoundInfo playerInfo;
        private Entity.EntityBehaviour ownerEntity;
        private Entity.EntityAnimatedModel animatedModel;
        private Room soundRoom;
        /// <summary>
        /// Gain of 1 across the whole range, so Unity's distance rolloff does not attenuate
        /// propagated sources. Their falloff comes from the propagated volume instead.
        /// </summary>
        private static AnimationCurve flatRolloffCurve = new AnimationCurve(new Keyframe[] { new Keyframe(0f, 1), new Keyframe(1, 1) });
        public AudioSource AudioSource => audioSource;
        public bool IsPlaying => isPlaying;

        public bool IgnoreGlobalPause => ignorePause;
        /// <summary>
        /// Looping sources are repropagated even when repropagate is off.
        /// </summary>
        public bool ShouldRepropagate => IsLooping || propagation.repropagate;
        public bool CanPropagate => propagation.enabled;

        public bool HasIgnoreColliders { get; private set; }
        public bool HasOverrideMixer => hasOverrideMixer;

        public bool IsLooping
        {
            get { return audioSource.loop; }
            set { audioSource.loop = value; }
        }
        public bool IsSpatialized => spatialBlend > 0f;
        public bool ScalePitchWithTime => scalePitchOnTime;

        public float Attenuation
        {
            get { return attenuationMod; }
            set { attenuationMod = value; }
        }
        public float SpatialBlend => spatialBlend;
        public float Volume
        {
            get { return currentVolume; }
            // Setting Volume applies it instantly, with no ramp.
            set { SetVolume(value, true); }
        }
        public float VolumeModifier => volumeModifier;
        /// <summary>
        /// Returns the start value of the propagation fade, not the value mid-fade. After an
        /// instant propagation the two match.
        /// </summary>
        public float PropagatedVolume => lastPropagateVolume;
        public float TargetPropagateVolume => targetPropagateVolume;
        public int PortalLimit => propagation.portalLimit;

        public bool IgnoreMute { get; private set; }
        public float MuteTime => muteTimer;
        public float PlaybackTime => audioSource.time;

        public float QueueTime
        {
            get { return queueTimer; }
            set { queueTimer = value; }
        }

        public float MinRange
        {
            get { return audioSource.minDistance; }
            set { audioSource.minDistance = value; }
        }

        public float MaxRange
        {
            get { return audioSource.maxDistance; }
            set { audioSource.maxDistance = value; }
        }

        public int Priority => priorityMode;

        /// <summary>
        /// tr is only available once initialized, so transform is used before then.
        /// </summary>
        public Vector3 Position => HasInitialized ? tr.position : transform.position;

        public GameObject Owner => owner;
        public GameObject Instigator => instigator;
        public Elnevel.Entity.EntityBehaviour OwnerEntity => ownerEntity;

        public SoundAsset Asset => asset;

        public RoomListener RoomListener => propagation.roomListener;
        public RoomPortal RoomPortal => propagation.roomPortal;

        /// <summary>
        /// Reports the override mixer when one is configured, even though Propagate writes the
        /// propagated mixer group into the AudioSource.
        /// </summary>
        public AudioMixerGroup MixerGroup => hasOverrideMixer ? propagation.overrideMixer : audioSource.outputAudioMixerGroup;

        public bool DebugMode => debugMode;
        public SoundDebugFlags DebugFlags => debugFlags;
        public PropagationSettings Propagation => propagation;

        private SoundManager SoundManager => GameManager.SoundManager;
        private RoomManager RoomManager => GameManager.RoomManager;
        private CaptionManager CaptionManager => GameManager.CaptionManager;

        private bool HasPropagated { get; set; }
        private bool AllowLipSync { get; set; }
        private bool HasCreatedClipOrder { get; set; }

        #region Initialization
        /// <summary>
        /// Order matters here. The AudioSource must be resolved before anything touches it. The
        /// owner is set after registration so lip-sync setup can read config. Base volume is
        /// captured last and the source is zeroed, so nothing is heard until Play computes a
        /// volume.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (audioSource == null)
            {
                audioSource = GetComponentInChildren<AudioSource>();
            }

            SoundManager.AddSoundSource(this);

            SetOwner(owner ? owner : gameObject);

            // Stops anything the AudioSource already started, so playback only begins through Play
            // with the computed volume.
            audioSource.Stop();

            // Config values replace the inspector range, blend and propagation flag only when
            // ApplyProperties is set. Otherwise the blend is read back from the AudioSource.
            if (config && config.ApplyProperties)
            {
                audioSource.minDistance = config.MinRange;
                audioSource.maxDistance = config.MaxRange;
                SetSpatializeBlend(config.SpatialBlend);
                propagation.enabled = config.Propagate;
            }
            else
            {
                spatialBlend = audioSource.spatialBlend;
            }

            if (propagation.enabled)
            {
                // Propagated sources get a flat custom rolloff so distance is handled only by the
                // propagation factor.
                audioSource.rolloffMode = AudioRolloffMode.Custom;
                audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, flatRolloffCurve);

                if (propagation.allowDoppler == false)
                {
                    audioSource.dopplerLevel = 0f;
                }

                if (propagation.roomListener)
                {
                    // Room changes trigger an instant propagate. This handler is removed in
                    // SetRoomListener and OnPreDestroy.
                    propagation.roomListener.OnRoomActive += OnRoomActive;
                }

                if (propagation.overrideRoom)
                {
                    soundRoom = propagation.overrideRoom;
                }

                if (propagation.overrideMixer)
                {
                    hasOverrideMixer = true;
                }

                // A null collider array counts as zero, leaving the hash unallocated.
                int colliderCount = propagation.IgnoreColliders != null ? propagation.IgnoreColliders.Length : 0;

                if (colliderCount > 0)
                {
                    ignoreColliderHash = new HashSet<Collider>();

                    for (int i = 0; i < colliderCount; i++)
                    {
                        ignoreColliderHash.Add(propagation.IgnoreColliders[i]);
                    }

                    HasIgnoreColliders = true;
                }
            }

            baseVolume = audioSource.volume;
            audioSource.volume = 0f;

            lastClipIndex = -1;
            // Sized with the maximum portal depth before any propagation runs.
            playerInfo = new SoundInfo(SoundPropagation.MaxPortalDepth);
            soundParams = SoundParams.Default;
            lastPlayParams = SoundParams.Default;

            isDynamic = propagation.enabled && audioSource.gameObject != gameObject;
        }

        /// <summary>
        /// The preset is applied before the autoplay check, so a LoopOnAwake preset sets
        /// playOnAwake and then triggers Play here when an asset is assigned.
        /// </summary>
        private void Start()
        {
            SetPlayPreset(playPreset);

            if (audioSource.playOnAwake && asset)
            {
                if (asset)
                {
                    SetSoundAsset(asset);
                }

                Play();
            }
        }
        #endregion

        #region Update

        /// <summary>
        /// A focused source requests an update interval of zero instead of the base interval.
        /// </summary>
        public override float GetUpdateIntervalTime()
        {
            float updateTime = 0.0f;

            if (isFocused)
            {
                return updateTime;
            }

            return base.GetUpdateIntervalTime();
        }

        /// <summary>
        /// The mute countdown runs even when nothing is playing, which is why ShouldSleep stays
        /// false while it is active. Everything after it runs only while playing. Each fade marks
        /// volume or pitch dirty, and the AudioSource is written once at the end.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Count down the mute timer, then fade back in or start queued playback
            if (muteTimer > 0f)
            {
                muteTimer -= deltaTime;

                // On expiry, a playing source fades its mute factor back to 1 and restarts the
                // AudioSource if it had stopped. A queued request replays the current asset with
                // default parameters, because the original params were not kept.
                if (muteTimer <= 0f)
                {
                    if (isPlaying)
                    {
                        muteModifierLast = muteModifier;
                        muteModifierTarget = 1f;
                        muteFadeTime = muteFadeInTime;
                        muteFadeTimer = 0f;

                        if (!audioSource.isPlaying)
                        {
                            audioSource.Play();
                        }

                        isQueued = false;
                    }
                    else if (isQueued)
                    {
                        isQueued = false;

                        // The queued replay is skipped only when a volume transition is under way
                        // toward zero.
                        if (transitionTimer <= 0f || targetVolume > 0f)
                        {
                            Play(asset);
                        }
                    }
                }
            }

            if (isPlaying)
            {
                float t;

                bool dirtyVolume = volumeDirty;
                bool dirtyPitch = pitchDirty;

                bool isLooping = audioSource.loop;

                // Propagated playback
                if (propagation.enabled && HasPropagated)
                {
                    // Accumulates time and calls Repropagate each time propagateUpdateTime is
                    // reached.
                    if (propagation.repropagate || isLooping)
                    {
                        propagateUpdateTimer += deltaTime;

                        if (propagateUpdateTimer >= propagateUpdateTime)
                        {
                            Repropagate();
                            propagateUpdateTimer -= propagateUpdateTime;
                        }
                    }

                    // Propagate fade
                    if (propagateFadeTimer < propagateFadeTime)
                    {
                        // Mathf.Lerp clamps t, so a final tick that overshoots lands exactly on
                        // the target. With a 0.3 s fade and 0.1 s ticks, 0.2 to 0.8 goes 0.4, 0.6,
                        // 0.8.
                        propagateFadeTimer += deltaTime;

                        t = propagateFadeTimer / propagateFadeTime;

                        currentPropagateVolume = Mathf.Lerp(lastPropagateVolume, targetPropagateVolume, t);

                        dirtyVolume = true;
                    }
                }

                // Transition to next volume level/pitch
                if (transitionTime > 0f && transitionTimer < transitionTime)
                {
                    transitionTimer += deltaTime;

                    t = transitionTimer / transitionTime;

                    if (t >= 1f)
                    {
                        currentVolume = lastVolume = targetVolume;
                        currentPitch = lastPitch = targetPitch;
                        fadeIn = false;
                    }
                    else
                    {
                        currentVolume = Mathf.Lerp(lastVolume, targetVolume, t);
                        currentPitch = Mathf.Lerp(lastPitch, targetPitch, t);
                    }

                    dirtyVolume = true;
                    dirtyPitch = true;

                    // Completes a faded Stop: once the fade-out reaches zero, the source is
                    // stopped and marked not playing.
                    if (fadeOut && currentVolume <= 0f)
                    {
                        fadeOut = false;
                        isPlaying = false;
                        audioSource.Stop();
                    }
                }

                // Fade volume based on mute modifier
                if (muteFadeTime > 0f && muteFadeTimer < muteFadeTime)
                {
                    muteFadeTimer += deltaTime;

                    t = muteFadeTimer / muteFadeTime;

                    if (t >= 1f)
                    {
                        muteModifier = muteModifierTarget;
                    }
                    else
                    {
                        muteModifier = Mathf.Lerp(muteModifierLast, muteModifierTarget, t);
                    }

                    dirtyVolume = true;
                }

                // Advances the focus fade started by OnFocusUpdate.
                if (focusTime > 0f && focusTimer < focusTime)
                {
                    focusTimer += deltaTime;

                    t = focusTimer / focusTime;

                    if (t >= 1f)
                    {
                        focusModifier = focusModifierTarget;
                    }
                    else
                    {
                        focusModifier = Mathf.Lerp(focusModifierPrev, focusModifierTarget, t);
                    }

                    dirtyVolume = true;
                }

                // Update volume
                if (dirtyVolume)
                {
                    // Single write of the full product, e.g. currentVolume 1 with base 0.8, mute
                    // 0.5, propagation 0.6, focus 0.3 and the other factors at 1 gives 0.072.
                    float volume = currentVolume * GetProcessedVolumeModifier();
                    audioSource.volume = volume;
                    volumeDirty = false;
                }

                // Update pitch
                if (dirtyPitch)
                {
                    audioSource.pitch = currentPitch * pitchModifier * timescalePitch;
                    pitchDirty = false;
                }

                // Reset if not looping
                if (!isLooping && !audioSource.isPlaying && !isPaused)
                {
                    isPlaying = false;
                }

                // Releases this source's contribution to the manager focus count when playback
                // ends.
                if (isPlaying == false && isFocused)
                {
                    SetFocused(false);
                }
            }

        }

        /// <summary>
        /// Stays awake while playing or counting down a mute. Play, UnPause and Mute call Wake to
        /// resume updates.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (isPlaying)
            {
                return false;
            }

            if (muteTimer > 0f)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Presets

        /// <summary>
        /// LoopOnDemand and LoopIfPlayerNear configure the source identically here. OnDemand only
        /// clears looping and leaves playOnAwake as it was. Any other preset changes nothing.
        /// </summary>
        public void SetPlayPreset(SoundPlayPresets preset)
        {
            playPreset = preset;

            switch (preset)
            {
                case SoundPlayPresets.LoopOnAwake:
                    {
                        audioSource.playOnAwake = true;
                        audioSource.loop = true;
                        break;
                    }
                case SoundPlayPresets.LoopOnDemand:
                    {
                        audioSource.playOnAwake = false;
                        audioSource.loop = true;
                        break;
                    }
                case SoundPlayPresets.LoopIfPlayerNear:
                    {
                        audioSource.playOnAwake = false;
                        audioSource.loop = true;
                        break;
                    }
                case SoundPlayPresets.OnDemand:
                    {
                        audioSource.loop = false;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        #endregion


        #region Set State

        /// <summary>
        /// Without a lip-sync-enabled config, only the owner reference changes. With one, the
        /// entity and animated model are resolved. An entity without an animated model sets
        /// AllowLipSync false but leaves the previous animatedModel field as it was.
        /// </summary>
        public void SetOwner(GameObject owner)
        {
            this.owner = owner;

            if (config && config.AllowLipSync)
            {
                bool hasAnimatedModel = false;

                if (owner && owner.TryFindEntity(out ownerEntity))
                {
                    if (ownerEntity.Model)
                    {
                        if (ownerEntity.Model is EntityAnimatedModel animModel)
                        {
                            animatedModel = animModel;
                            hasAnimatedModel = true;
                        }
                    }
                }
                else
                {
                    ownerEntity = null;
                    animatedModel = null;
                }

                AllowLipSync = hasAnimatedModel;
            }
        }

        /// <summary>
        /// A null owner clears the owner, entity and model but leaves AllowLipSync unchanged. Play
        /// still checks animatedModel, so lip sync cannot fire.
        /// </summary>
        public void SetOwner(EntityBehaviour owner)
        {
            if (owner)
            {
                this.owner = owner.gameObject;
                ownerEntity = owner;
                if (config && config.AllowLipSync)
                {
                    bool hasAnimatedModel = false;
                    if (owner.Model)
                    {
                        if (owner.Model is EntityAnimatedModel animModel)
                        {
                            animatedModel = animModel;
                            hasAnimatedModel = true;
                        }
                    }

                    AllowLipSync = hasAnimatedModel;
                }
            }
            else
            {
                this.owner = null;
                ownerEntity = null;
                animatedModel = null;
            }
        }

        public void SetInstigator(GameObject instigator)
        {
            this.instigator = instigator;
        }

        /// <summary>
        /// TryInitialize runs first because tr is assigned during initialization. The listener is
        /// forced to update before repropagating, so the new position's room is used at once.
        /// </summary>
        public void SetPosition(Vector3 newPosition, bool local = false)
        {
            TryInitialize();

            if (local)
            {
                tr.localPosition = newPosition;
            }
            else
            {
                tr.position = newPosition;
            }

            if (propagation.enabled)
            {
                if (propagation.roomListener)
                {
                    propagation.roomListener.ForceUpdate();
                }

                if (isPlaying)
                {
                    Repropagate();
                }
            }
        }

        public void SetPause(bool pause)
        {
            if (pause)
            {
                Pause();
            }
            else
            {
                UnPause();
            }
        }

        /// <summary>
        /// Repeated calls are ignored, so Pause and UnPause stay balanced.
        /// </summary>
        public void Pause()
        {
            if (isPaused)
            {
                return;
            }

            audioSource.Pause();
            isPaused = true;
        }

        /// <summary>
        /// Sets currentVolume to its target before resuming. Wake restarts updates that may have
        /// stopped while paused.
        /// </summary>
        public void UnPause()
        {
            if (!isPaused)
            {
                return;
            }

            currentVolume = targetVolume;
            audioSource.UnPause();
            isPaused = false;

            Wake();
        }

        public void Mute()
        {
            SetMute(true);
        }

        /// <summary>
        /// IgnoreMute blocks muting but still allows unmuting. Unmuting during a timed mute also
        /// ends that mute.
        /// </summary>
        public void SetMute(bool muted)
        {
            if (IgnoreMute && muted)
                return;

            audioSource.mute = muted;
            isMuted = muted;

            if (!muted && muteTimer > 0f)
            {
                muteTimer = 0f;
                // Ends the timed mute as its expiry does, but at once: the mute factor fades back
                // to 1 and a queued play starts.
                muteModifierLast = muteModifier;
                muteModifierTarget = 1f;
                muteFadeTime = muteFadeInTime;
                muteFadeTimer = 0f;

                if (isQueued && !isPlaying)
                {
                    Play(asset);
                }

                isQueued = false;
            }
        }

        public void Mute(float time)
        {
            Mute(time, false);
        }

        /// <summary>
        /// A request shorter than the mute already remaining is ignored, so overlapping mutes
        /// extend but never shorten. With 3 s left, Mute(1) does nothing and Mute(5) sets 5 s.
        /// </summary>
        public void Mute(float time, bool instant)
        {
            if (IgnoreMute || muteTimer > time)
            {
                return;
            }

            muteTimer = time;

            if (time > 0f)
            {
                muteModifierLast = muteModifier;
                muteModifierTarget = 0f;
                muteFadeTime = instant ? 0f : muteFadeOutTime;
                muteFadeTimer = 0f;

                // An instant mute drops the factor to 0 immediately. volumeDirty makes the next
                // playing tick write it.
                if (instant)
                {
                    muteModifier = 0f;
                    volumeDirty = true;
                }
            }

            Wake();
        }

        public void SetIgnoreMute(bool value)
        {
            IgnoreMute = value;
        }

        #region Asset Clips

        /// <summary>
        /// A change to a different asset resets the clip sequence and, for RandomOrder, empties the
        /// pool. Reassigning the same asset keeps the sequence running. A null asset resets the
        /// asset volume to 1.
        /// </summary>
        public void SetSoundAsset(SoundAsset asset)
        {
            SoundAsset lastAsset = this.asset;
            this.asset = asset;

            if (asset)
            {
                assetVolume = asset.Volume;

                if (lastAsset == null || lastAsset != asset)
                {
                    lastClipIndex = -1;

                    if (asset.Order == SoundClipOrder.RandomOrder)
                    {
                        if (HasCreatedClipOrder)
                        {
                            clipIndexOrder.Clear();
                        }
                        else
                        {
                            clipIndexOrder = new List<int>();
                            HasCreatedClipOrder = true;
                        }
                    }
                }
            }
            else
            {
                assetVolume = 1f;
            }
        }

        public void SetSoundAsset(SoundAsset asset, int clipIndex)
        {
            SetSoundAsset(asset);
            targetClipIndex = clipIndex;
        }

        /// <summary>
        /// Precedence: a valid one-shot targetClipIndex, then the asset's order when there are
        /// several clips, then the single clip. With no clips it returns false and Play aborts.
        /// lastClip is captured before the AudioSource clip is replaced.
        /// </summary>
        private bool TryGetAudioClip(SoundAsset asset, out int clipIndex, out AudioClip clip)
        {
            AudioClip[] clips = asset.Clips;
            SoundClipOrder order = asset.Order;

            int clipCount = clips.Length;

            lastClip = audioSource.clip;

            clipIndex = 0;
            if (targetClipIndex >= 0 && targetClipIndex < clipCount)
            {
                clip = clips[targetClipIndex];
                clipIndex = targetClipIndex;
                targetClipIndex = -1;

                return true;
            }

            // Verify we have more than 1 clip to get a clip, call Play directly with clip otherwise
            if (clipCount > 1)
            {
                switch (order)
                {
                    case SoundClipOrder.Linear:
                        {
                            if (lastClipIndex != -1)
                            {
                                // Advances with wraparound: with 3 clips, index 2 is followed by
                                // 0. The first pick after a reset is 0.
                                clipIndex = lastClipIndex < clipCount - 1 ? lastClipIndex + 1 : 0;
                            }

                            clip = clips[clipIndex];

                            return true;
                        }
                    case SoundClipOrder.RandomPick:
                        {
                            clipIndex = MathHelper.RandomInt(0, clipCount);
                            clip = clips[clipIndex];

                            return true;
                        }
                    // Draws without replacement from the pool of remaining indices. clipIndex is
                    // first a pool position and is then converted to a clip index. Example: pool
                    // [0,1,2,3] draws position 2, plays clip 2 and leaves [0,1,3].
                    case SoundClipOrder.RandomOrder:
                        {
                            if (!HasCreatedClipOrder)
                            {
                                clipIndexOrder = new List<int>();
                                HasCreatedClipOrder = true;
                            }

                            if (clipIndexOrder.Count <= 0)
                            {
                                for (int i = 0; i < clipCount; i++)
                                {
                                    clipIndexOrder.Add(i);
                                }
                            }

                            clipIndex = MathHelper.RandomInt(0, clipIndexOrder.Count);
                            clip = clips[clipIndexOrder[clipIndex]];

                            // If the draw equals the previous clip (by reference), the next pool
                            // entry is taken instead, wrapping to the start. This also keeps a new
                            // round from opening with the last clip of the previous one.
                            if (lastClip != null && clip == lastClip)
                            {
                                clipIndex = clipIndex < clipIndexOrder.Count - 1 ? clipIndex + 1 : 0;
                                clip = clips[clipIndexOrder[clipIndex]];
                            }

                            int orderIndex = clipIndex;
                            clipIndex = clipIndexOrder[orderIndex];
                            clipIndexOrder.RemoveAt(orderIndex);

                            return true;
                        }
                    case SoundClipOrder.RandomNoRepeat:
                        {
                            // A repeat of the last index is bumped to the next one with
                            // wraparound. With 3 clips and last index 2, rolling 2 gives 0.
                            clipIndex = MathHelper.RandomInt(0, clipCount);

                            if (lastClipIndex != -1 && clipIndex == lastClipIndex)
                            {
                                clipIndex = clipIndex < clipCount - 1 ? clipIndex + 1 : 0;
                            }

                            clip = clips[clipIndex];

                            return true;
                        }
                }
            }
            else if (clipCount > 0)
            {
                clip = clips[0];
                clipIndex = 0;

                return true;
            }

            clip = null;
            clipIndex = 0;

            return false;

        }
        #endregion



        #region Volume

        /// <summary>
        /// SetTargetVolume records the ramp start, and ApplyVolume either applies it now or starts
        /// a playerUpdateTime ramp.
        /// </summary>
        public void SetVolume(float volume, bool instant)
        {
            SetTargetVolume(volume);
            ApplyVolume(instant);
        }

        /// <summary>
        /// Only records the start and end of a ramp. The ramp itself is started by ApplyVolume,
        /// Play or Stop.
        /// </summary>
        public void SetTargetVolume(float volume)
        {
            lastVolume = currentVolume;

            targetVolume = volume;
        }

        public void SetVolumeModifier(float modifier)
        {
            volumeModifier = modifier;
            volumeDirty = true;
        }

        /// <summary>
        /// Any zero factor silences the source. The channel volume is read from the sound manager
        /// on each call.
        /// </summary>
        private float GetProcessedVolumeModifier()
        {
            return baseVolume * assetVolume * volumeModifier * muteModifier * GetPropagatedVolume() * focusModifier * SoundManager.GetChannelVolume(channel);
        }

        /// <summary>
        /// The instant path writes the AudioSource even when not playing. The ramp path only takes
        /// effect in OnUpdate while playing.
        /// </summary>
        private void ApplyVolume(bool instant)
        {
            if (instant)
            {
                currentVolume = targetVolume;

                float volume = currentVolume * GetProcessedVolumeModifier();
                audioSource.volume = volume;
            }
            else
            {
                transitionTime = playerUpdateTime;
                transitionTimer = 0f;
            }
        }
        #endregion

        #region Pitch

        public void SetTimeScalePitch(float pitch)
        {
            timescalePitch = pitch;
            pitchDirty = true;
        }

        public void SetPitchModifier(float modifier)
        {
            pitchModifier = modifier;
            pitchDirty = true;
        }

        /// <summary>
        /// A looping, playing source glides pitch over playerUpdateTime. lastVolume is reset
        /// because the same transition also drives volume, so a pending volume ramp continues from
        /// the current value. Other sources snap pitch and write it directly.
        /// </summary>
        public void SetPitch(float pitch)
        {
            if (isPlaying && audioSource.loop)
            {
                lastPitch = currentPitch;
                targetPitch = pitch;

                lastVolume = currentVolume;
                transitionTime = playerUpdateTime;
                transitionTimer = 0f;
            }
            else
            {
                targetPitch = lastPitch = pitch;
                currentPitch = targetPitch;
                audioSource.pitch = currentPitch * pitchModifier * timescalePitch;
            }
        }
        #endregion

        #region Time

        public void SetSpatializeBlend(float blend)
        {
            spatialBlend = blend;

            audioSource.spatialBlend = blend;
        }

        /// <summary>
        /// Ignored when not playing or when no clip is set. A time outside 0 to the clip length
        /// restarts at 0.
        /// </summary>
        public void SetPlaybackTime(float time)
        {
            if (isPlaying && audioSource.clip != null)
            {
                float length = audioSource.clip.length;

                if (time < 0f || time > length)
                {
                    time = 0f;
                }

                audioSource.time = time;
            }
        }
        #endregion
        #endregion

        #region Mixers

        /// <summary>
        /// Returns focusVolume only when some other source holds focus and this one does not.
        /// </summary>
        private float GetFocusVolume()
        {
            return !isFocused && SoundManager.IsFocused ? focusVolume : 1.0f;
        }

        /// <summary>
        /// The manager count changes only on a real transition, so repeated calls with the same
        /// value do not double count.
        /// </summary>
        public void SetFocused(bool focused)
        {
            bool wasFocused = isFocused;
            isFocused = focused;

            if (!wasFocused && focused)
            {
                SoundManager.AddFocusCount();
            }
            else if (wasFocused && !focused)
            {
                SoundManager.RemoveFocusCount();
            }
        }

        public void SetOutputMixerGroup(AudioMixerGroup mixer)
        {
            audioSource.outputAudioMixerGroup = mixer;
        }

        #endregion

        #region Playback

        /// <summary>
        /// Reference match against the configured ignore objects.
        /// </summary>
        public bool ShouldIgnore(GameObject blockObj)
        {
            if (propagation.ignoreObjs.Length > 0)
            {
                for (int i = 0; i < propagation.ignoreObjs.Length; i++)
                {
                    if (blockObj == propagation.ignoreObjs[i])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Plays the currently assigned asset with default parameters
        /// </summary>
        public void Play()
        {
            Play(SoundParams.Default);
        }

        public void Play(GameObject instigator)
        {
            SoundParams soundParams = SoundParams.Default;
            soundParams.instigator = instigator;
            Play(soundParams);
        }

        public void Play(SoundAsset asset)
        {
            Play(asset, SoundParams.Default);
        }

        /// <summary>
        /// The asset-taking overloads check priority first, so a rejected request leaves the
        /// current asset and sound untouched. Play(SoundParams) and the overloads without an asset
        /// skip this check.
        /// </summary>
        public void Play(SoundAsset soundAsset, int clipIndex)
        {
            if (ComparePriority(soundAsset, SoundParams.Default))
            {
                SetSoundAsset(soundAsset, clipIndex);
                Play(SoundParams.Default);
            }
        }

        /// <summary>
        /// These params are stored in the soundParams field before being passed on.
        /// </summary>
        public void Play(SoundAsset soundAsset, GameObject instigator)
        {
            if (ComparePriority(soundAsset, SoundParams.Default))
            {
                SetSoundAsset(soundAsset);

                soundParams = SoundParams.Default;
                soundParams.instigator = instigator;

                Play(soundParams);
            }
        }

        public void Play(SoundAsset soundAsset, SoundParams soundParams)
        {
            if (ComparePriority(soundAsset, soundParams))
            {
                SetSoundAsset(soundAsset);
                Play(soundParams);
            }
        }

        public void Play(SoundAsset soundAsset, SoundPlayPresets playPreset)
        {
            Play(soundAsset, playPreset, SoundParams.Default);
        }

        /// <summary>
        /// The preset is applied before the asset, so looping is set before Play reads it.
        /// </summary>
        public void Play(SoundAsset soundAsset, SoundPlayPresets playPreset, SoundParams soundParams)
        {
            if (ComparePriority(soundAsset, soundParams))
            {
                SetPlayPreset(playPreset);
                SetSoundAsset(soundAsset);
                Play(soundParams);
            }
        }

        /// <summary>
        /// Main playback path: pick a clip, handle a pending timed mute, resolve the instigator,
        /// set up fade and volume, propagate, set pitch and priority, mute the target, start lip
        /// sync and captions, then start the AudioSource. Returning early on mute or no clip also
        /// skips Wake.
        /// </summary>
        public void Play(SoundParams soundParams)
        {
            if (muted) // When muted or took control away
            {
                return;
            }

            if (asset)
            {
                // Get the clip to play
                AudioClip soundClip;
                int clipIndex;

                if (TryGetAudioClip(asset, out clipIndex, out soundClip))
                {
                    audioSource.clip = soundClip;
                    lastClipIndex = clipIndex;
                }
                else
                {
                    return;
                }

                // Mute timer remains when played again
                if (muteTimer > 0f && !IgnoreMute)
                {
                    // Queued playback
                    targetVolume = 1f;
                    isQueued = true;
                    return;
                }
                else
                {
                    // Clears any leftover mute fade so earlier timed mutes do not scale this play.
                    muteModifier = 1f;
                    muteModifierLast = 1f;
                    muteModifierTarget = 1f;
                    isQueued = false;
                }

                // Set instigator
                if (soundParams.instigator)
                {
                    instigator = soundParams.instigator;
                }
                else if (!instigator)
                {
                    instigator = owner ? owner : gameObject;
                }

                // Fade in logic
                if (fadeInTime > 0f)
                {
                    transitionTime = fadeInTime;
                    transitionTimer = 0f;

                    // A replay while already playing fades from the current volume instead of
                    // dropping to silence.
                    lastVolume = isPlaying ? currentVolume : 0f;
                    targetVolume = soundParams.volumeMod;
                    fadeIn = true;
                }
                else
                {
                    SetTargetVolume(soundParams.volumeMod);
                }

                if (focusSound || soundParams.focused)
                {
                    SetFocused(true);
                }

                // Propagation
                if (propagation.enabled)
                {
                    Propagate(asset, soundParams, true);
                }
                else
                {
                    focusModifier = GetFocusVolume();
                    ApplyVolume(true);
                }

                // On a replay of a looping, playing source this glides to the asset pitch instead
                // of snapping.
                SetPitch(asset.Pitch);
                delayTime = asset.DelayTime;

                priorityMode = Mathf.Max(asset.Priority, soundParams.priority);

                // Example: a 2.5 s clip, exitDelayTime 0.5 and asset exit delay 0.2 mute the
                // target for 3.2 s. Mute ignores this if the target already has longer remaining.
                // The length is not adjusted for pitch or start offset.
                if (muteTarget)
                {
                    float muteTime = soundClip.length;

                    muteTime += exitDelayTime;
                    muteTime += asset.ExitDelayTime;

                    muteTarget.Mute(muteTime);
                }

                // Lip sync
                if (AllowLipSync && asset.LipSynced && animatedModel)
                {
                    if (animatedModel is EntitySkeletalModel skeletalModel)
                    {
                        if (asset.TryGetLipSyncAnimation(clipIndex, out var anim))
                        {
                            skeletalModel.PlayLipSyncAnimation(anim);
                        }
                    }
                }

                // Captions
                if (asset.Captioned)
                {
                    if (CaptionManager.ShouldShowCaption(asset))
                    {
                        // Captions for a propagated sound appear only when it reaches the listener
                        // with a positive volume.
                        if (!propagation.enabled || targetPropagateVolume > 0f)
                        {
                            CaptionManager.DisplayCaption(owner, asset, soundClip, clipIndex);
                        }
                    }
                }

                // Seek to specified playback time before playing
                float playbackTime = 0f;

                // timePercentMax above zero selects a fraction of the clip via TimePercentage.
                // Otherwise randomizeStart may pick an offset.
                if (soundParams.timePercentMax > 0)
                {
                    playbackTime = soundClip.length * soundParams.TimePercentage;
                }
                else if (randomizeStart)
                {
                    playbackTime = UnityEngine.Random.Range(0f, soundClip.length);
                }

                // The AudioSource is started only if it is enabled or its object is active in the
                // hierarchy. isPlaying is set either way, and for a non-looping clip the next
                // update clears it when the source is not playing.
                if (audioSource.enabled || audioSource.gameObject.activeInHierarchy)
                {
                    if (delayTime > 0f)
                    {
                        audioSource.PlayDelayed(delayTime);
                    }
                    else
                    {
                        audioSource.Play();
                    }

                    if (playbackTime != 0)
                    {
                        // A seek at or past the end restarts at 0, and the clamp keeps the time
                        // within the clip.
                        if (playbackTime >= soundClip.length)
                        {
                            playbackTime = 0;
                        }

                        playbackTime = Mathf.Clamp(playbackTime, 0, soundClip.length);
                        audioSource.time = playbackTime;
                    }
                }

                lastPlayParams = soundParams;
                isPlaying = true;
                isPaused = false;
            }

            Wake();
        }

        public void Stop()
        {
            Stop(fadeOutTime);
        }

        public void Stop(bool instant)
        {
            Stop(instant ? 0f : fadeOutTime);
        }

        /// <summary>
        /// Focus is released at the start in both paths. A faded stop leaves isPlaying true until
        /// OnUpdate sees the volume reach zero. An immediate stop also resets the mute factor. Both
        /// cancel any queued play.
        /// </summary>
        public void Stop(float fadeOutTime)
        {
            if (isFocused)
            {
                SetFocused(false);
            }

            if (fadeOutTime > 0f)
            {
                transitionTime = fadeOutTime;
                transitionTimer = 0f;

                lastVolume = currentVolume;
                targetVolume = 0f;
                fadeOut = true;
            }
            else
            {
                if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }

                isPlaying = false;
                muteModifier = 1f;
            }

            isQueued = false;
        }

        /// <summary>
        /// Detaches the clip without stopping playback state. The asset field stays assigned.
        /// </summary>
        public void Clear()
        {
            if (isFocused)
            {
                SetFocused(false);
            }

            audioSource.clip = null;
            assetVolume = 1f;
            isQueued = false;
        }

        /// <summary>
        /// Returns false if a sound is playing and the new asset's priority does not override it
        /// </summary>
        private bool ComparePriority(SoundAsset asset, SoundParams sfxParams)
        {
            // Only a playing source can reject a request, and a null asset always passes. The
            // decision itself is delegated to the sound manager, using the larger of the asset and
            // params priorities.
            if (IsPlaying)
            {
                if (asset && !SoundManager.ComparePriority(Mathf.Max(asset.Priority, sfxParams.priority), priorityMode))
                {
                    // Don't override
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Propagation

        public void SetPropagation(bool enabled)
        {
            propagation.enabled = enabled;
        }

        public void SetRepropagate(bool enabled)
        {
            propagation.repropagate = enabled;
        }

        /// <summary>
        /// A null listener is ignored. The OnRoomActive subscription moves to the new listener only
        /// when propagation is enabled.
        /// </summary>
        public void SetRoomListener(RoomListener listener)
        {
            if (listener == null)
            {
                return;
            }

            if (propagation.enabled && propagation.roomListener != null)
            {
                propagation.roomListener.OnRoomActive -= OnRoomActive;
            }

            propagation.roomListener = listener;

            if (listener.TryGetActiveRoom(out Room room))
            {
                soundRoom = room;
            }
            
            if (propagation.enabled)
            {
                listener.OnRoomActive += OnRoomActive;
            }

        }

        public void SetRoomPortal(RoomPortal portal)
        {
            propagation.roomPortal = portal;
        }

        public bool ShouldIgnoreBlockers(RoomPortal portal)
        {
            return RoomPortal == portal;
        }

        public bool ShouldIgnoreCollider(Collider collider)
        {
            return HasIgnoreColliders && ignoreColliderHash.Contains(collider);
        }

        /// <summary>
        /// Resolution order: override room, then the listener's active room, then the cached room,
        /// then a lookup by position. The lookup only runs when nothing is cached.
        /// </summary>
        public Room GetSoundRoom()
        {
            if (propagation.overrideRoom)
            {
                return propagation.overrideRoom;
            }

            RoomListener listener = propagation.roomListener;

            if (listener && listener.TryGetActiveRoom(out Room room))
            {
                soundRoom = room;
            }
            else if(soundRoom == null)
            {
                soundRoom = RoomManager.FindRoom(Position);
            }

            return soundRoom;
        }

        public void SetOverrideSoundRoom(Room room)
        {
            propagation.overrideRoom = room;
            soundRoom = room;
        }

        /// <summary>
        /// Unlike GetSoundRoom, this always refreshes: the listener is updated first, or the room
        /// is looked up again by position.
        /// </summary>
        public void UpdateSoundRoom()
        {
            if (propagation.roomListener)
            {
                RoomListener listener = propagation.roomListener;
                listener.TryUpdate();

                if (listener.TryGetActiveRoom(out Room room))
                {
                    soundRoom = room;
                }
            }
            else
            {
                soundRoom = RoomManager.FindRoom(Position);
            }
        }

        public void OnRoomActive(Room room)
        {
            OnPropagateUpdate(true);
        }

        /// <summary>
        /// Leaves the room unset so the next Propagate resolves it again through GetSoundRoom.
        /// </summary>
        public void ClearSoundRoom()
        {
            if (propagation.roomListener)
            {
                propagation.roomListener.ClearRoomData();
            }

            soundRoom = null;
        }

        public void OnPropagateUpdate(bool instant)
        {
            if (isPlaying)
            {
                Propagate(instant);
            }
        }

        public void Propagate(bool instant)
        {
            if (!asset)
                return;

            Propagate(asset, lastPlayParams, instant);
        }

        /// <summary>
        /// Returns early during a timed mute. lastPropagateVolume is seeded from the current value
        /// so a fade starts where the volume is now. A failed propagation targets zero, and a
        /// successful one also switches the output mixer group.
        /// </summary>
        public void Propagate(SoundAsset asset, SoundParams sfxParams, bool instant)
        {
            if (muteTimer > 0f)
                return;

            if (soundRoom == null)
                soundRoom = GetSoundRoom();

            lastPropagateVolume = currentPropagateVolume;

            if (SoundPropagation.TryPropagateSound(this, sfxParams, out playerInfo))
            {
                float volume = playerInfo.volume;

                // The asset floor only lifts sounds that already reach the listener: with
                // PlayerVolumeMin 0.2, a volume of 0.05 becomes 0.2 and 0 stays 0.
                if (asset.PlayerVolumeMin > 0f && playerInfo.volume > 0f)
                {
                    volume = Mathf.Max(volume, asset.PlayerVolumeMin);
                }

                targetPropagateVolume = volume;
                lastPropagatePoint = playerInfo.AnchorPoint;
                lastPropagateDistanceSq = playerInfo.DistanceSq;

                // Use mixer configured for the sound, or override if wanted
                audioSource.outputAudioMixerGroup = playerInfo.mixerGroup;
            }
            else
            {
                targetPropagateVolume = 0f;
            }

            // This branch also runs on a first Play, because isPlaying is set only after
            // propagation. Focus is therefore decided by whether the sound actually reaches the
            // listener.
            if (!isPlaying)
            {
                // Trigger focus for dynamic playback
                if (targetPropagateVolume > 0f)
                {
                    if (focusSound)
                    {
                        SetFocused(true);
                    }
                    else
                    {
                        focusModifier = GetFocusVolume();
                    }
                }
                else
                {
                    if (isFocused)
                    {
                        SetFocused(false);
                    }

                    focusModifier = GetFocusVolume();
                }
            }

            // Instant, first-time or not-playing propagation jumps straight to the target.
            // Otherwise OnUpdate fades over propagateFadeTime.
            if (instant || !HasPropagated || !isPlaying)
            {
                lastPropagateVolume = targetPropagateVolume;
                currentPropagateVolume = targetPropagateVolume;

                ApplyVolume(true);
            }
            else
            {
                propagateFadeTimer = 0f;
            }

            // Restarts the repropagation interval after every propagation.
            propagateUpdateTimer = 0f;
            lastPropagateParams = sfxParams;
            HasPropagated = true;
        }

        /// <summary>
        /// Non-instant, so moving sources fade between propagated volumes instead of jumping.
        /// </summary>
        public void Repropagate()
        {
            if (!isPlaying)
            {
                return;
            }

            if (asset)
            {
                Propagate(asset, lastPropagateParams, false);
            }
        }

        /// <summary>
        /// Resets to full propagated volume. Clearing HasPropagated makes the next Propagate apply
        /// instantly and stops OnUpdate's propagation block until then.
        /// </summary>
        public void ClearPropagation()
        {
            propagateUpdateTimer = 0f;
            lastPropagateVolume = 1f;
            targetPropagateVolume = 1f;
            lastPropagatePoint = Position;

            HasPropagated = false;
        }

        private float CalculatePropagateVolume(Vector3 position)
        {
            if (lastPropagateDistanceSq <= 0f)
                return 0f;

            var gain = playerInfo.gain;

            var distanceSq = Vector3.SqrMagnitude(position - lastPropagatePoint);

            var range0Sq = playerInfo.RangeMinSq;
            var range1Sq = playerInfo.RangeMaxSq;

            var blocking = playerInfo.blocking;
            var listenerBlocking = playerInfo.eavesdropping;
            var occlusion = playerInfo.occlusion;

            return SoundPropagation.CalculateVolume(gain, distanceSq, range0Sq, range1Sq, blocking, listenerBlocking, occlusion);
        }

        /// <summary>
        /// Disabled propagation contributes a neutral factor of 1.
        /// </summary>
        private float GetPropagatedVolume()
        {
            if (!propagation.enabled)
                return 1f;

            return currentPropagateVolume;
        }

        #endregion

        #region Events

        /// <summary>
        /// Writes volume and pitch directly, bypassing the dirty flags, when this source's channel
        /// or Master changes.
        /// </summary>
        public void OnChannelUpdate(SoundChannels channel)
        {
            if (isPlaying)
            {
                if (channel == this.channel || channel == SoundChannels.Master)
                {
                    audioSource.volume = currentVolume * GetProcessedVolumeModifier();
                    audioSource.pitch = currentPitch * pitchModifier * timescalePitch;
                }
            }
        }

        /// <summary>
        /// The target comes from the manager's current focus state, and the argument only picks the
        /// fade duration. A stopped source snaps the factor instead.
        /// </summary>
        public void OnFocusUpdate(bool isFocused)
        {
            if (isPlaying)
            {
                focusModifierPrev = focusModifier;
                focusModifierTarget = GetFocusVolume();
                focusTime = isFocused ? focusFadeInTime : focusFadeOutTime;
                focusTimer = 0f;
            }
            else
            {
                focusModifier = GetFocusVolume();
            }
        }

        /// <summary>
        /// Restarts a LoopOnAwake source that is not playing, for example after OnDisable cleared
        /// isPlaying.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (!isPlaying && playPreset == SoundPlayPresets.LoopOnAwake)
            {
                if (asset)
                {
                    Play();
                }
            }
        }

        /// <summary>
        /// Marks the source not playing, so OnEnable can restart a LoopOnAwake preset, and releases
        /// focus.
        /// </summary>
        private void OnDisable()
        {
            if (isPlaying)
            {
                isPlaying = false;

                if (isFocused)
                {
                    SetFocused(false);
                }
            }
        }


        /// <summary>
        /// Releases focus and unregisters from the manager, but only if OnInitialize registered it.
        /// The room listener subscription is also removed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (isFocused)
            {
                SetFocused(false);
            }

            if (HasInitialized)
            {
                SoundManager.RemoveSoundSource(this);
            }

            if (propagation.enabled && propagation.roomListener)
            {
                propagation.roomListener.OnRoomActive -= OnRoomActive;
            }
        }

        #endregion

        /// <summary>
        /// Inspector group for room propagation. portalLimit is exposed through PortalLimit.
        /// ignoreObjs is scanned by ShouldIgnore. ignoreColliders is copied into the lookup hash
        /// once at initialization, so later edits to the array are not seen.
        /// </summary>
        [System.Serializable]
        public class PropagationSettings
        {
            public bool enabled = true;
            public bool repropagate = false;
            public bool global = false;
            public bool allowDoppler = default;
            public Room overrideRoom;
            public RoomListener roomListener;
            public RoomPortal roomPortal;
            public int portalLimit = -1;

            public GameObject[] ignoreObjs;
            [SerializeField]
            private Collider[] ignoreColliders = default;

            public AudioMixerGroup overrideMixer;

            public Collider[] IgnoreColliders => ignoreColliders;

        }
    }
}
