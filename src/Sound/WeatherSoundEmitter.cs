using UnityEngine;

namespace Elnevel.Sound
{
    /// <summary>
    /// Stores, emits and manages weather sound track playback.
    /// </summary>
    public class WeatherSoundEmitter : MonoBehaviour
    {
        /// <summary>
        /// The weather sound profile currently being played.
        /// </summary>
        WeatherSoundProfile currentWeatherProfile = null;

        /// <summary>
        /// The default weather profile to use when none is provided.
        /// </summary>
        [SerializeField]
        WeatherSoundProfile defaultWeatherProfile;
        /// <summary>
        /// The source to use when playing non-concurrent weather tracks.
        /// </summary>
        [SerializeField]
        SoundSource trackSourceMain;
        /// <summary>
        /// The alternate source to use when fading between weather tracks.
        /// </summary>
        [SerializeField]
        SoundSource trackSourceAlt;
        /// <summary>
        /// The time it takes when cross fading weather track sources without a weather strength change.
        /// </summary>
        [SerializeField]
        float crossfadeTime;
        /// <summary>
        /// The time it takes when cross fading weather track sources with a weather strength change.
        /// </summary>
        [SerializeField]
        float slowCrossfadeTime;
        /// <summary>
        /// Reference to the underwater mixer
        /// </summary>
        [SerializeField] UnityEngine.Audio.AudioMixerGroup underwaterMixer;
        /// <summary>
        /// How long the current transition has been taking.
        /// </summary>
        float totalTransitionTime = 0;
        /// <summary>
        /// Whether debug mode is active.
        /// </summary>
        [SerializeField]
        bool debugMode;

        /// <summary>
        /// The current weather state.
        /// </summary>
        SFXWeatherState weatherState;
        /// <summary>
        /// The current weather strength.
        /// </summary>
        SFXWeatherStrength weatherStrength;
        /// <summary>
        /// The current weather manager reference.
        /// </summary>
        World.Weather.WeatherManager weatherManager;

        /// <summary>
        /// Whether tracks are currently playing.
        /// </summary>
        bool isPlayingTracks = false;
        /// <summary>
        /// Whether the cross fade functionality is toggled.
        /// </summary>
        bool isToggled = false;
        /// <summary>
        /// The current fade timer progress.
        /// </summary>
        float fadeTimer = 0;
        /// <summary>
        /// The current volume of playing track.
        /// </summary>
        float currentVolume;
        /// <summary>
        /// The last target volume of playing track.
        /// </summary>
        float lastTargetVolume;
        /// <summary>
        /// The target volume of playing track.
        /// </summary>
        float targetVolume;
        /// <summary>
        /// The current volume of alternate track.
        /// </summary>
        float otherVolume;
        /// <summary>
        /// The last target volume of alternate track.
        /// </summary>
        float otherLastTargetVolume;
        /// <summary>
        /// The target volume of alternate track.
        /// </summary>
        float otherTargetVolume;

        // Cached components
        Transform tr = null;

        // Current track data
        WeatherAmbientTrack currentTrack;

        /// <summary>
        /// Initialization.
        /// </summary>
        void Awake()
        {
            // Starts equal to the normal crossfade so a fade begun before any profile change never
            // divides by zero in Update, provided crossfadeTime is nonzero.
            tr = GetComponent<Transform>();
            totalTransitionTime = crossfadeTime;
        }

        void Update()
        {
            if (fadeTimer > 0)
            {
                fadeTimer -= Time.deltaTime;
                // Runs from 0 to 1 over the transition. Example: totalTransitionTime 2 with 0.5
                // left gives 0.75. The timer can go below zero on the last frame, pushing this
                // past 1, but Mathf.Lerp clamps it.
                float lerpValue = 1 - (fadeTimer / totalTransitionTime);

                if (currentVolume != targetVolume)
                {
                    SoundSource activeSource = GetActiveSoundSource();

                    currentVolume = Mathf.Lerp(lastTargetVolume, targetVolume, lerpValue);
                    activeSource.SetVolumeModifier(currentVolume);

                    // A track faded fully out is stopped rather than left playing silently. A
                    // later fade-in therefore needs Play again, not just a volume change.
                    if (targetVolume <= 0 && currentVolume <= 0)
                    {
                        activeSource.Stop();
                    }
                }

                SoundSource inactiveSource = GetInactiveSoundSource();
                // The outgoing source is only faded while it still plays. Once stopped, its volume
                // fields are left as they were.
                if (inactiveSource.IsPlaying)
                {
                    if (otherVolume != otherTargetVolume)
                    {
                        otherVolume = Mathf.Lerp(otherLastTargetVolume, otherTargetVolume, lerpValue);
                        inactiveSource.SetVolumeModifier(otherVolume);

                        if (otherTargetVolume <= 0 && otherVolume <= 0)
                        {
                            inactiveSource.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Editor method. Tests using the current weather profile.
        /// </summary>
        public void Play()
        {
            if (currentWeatherProfile != null)
            {
                SetWeatherSoundProfile(currentWeatherProfile);
                return;
            }
        }

        /// <summary>
        /// Stops the weather sound emitter.
        /// </summary>
        /// <param name="instant">Whether to stop the track without fading.</param>
        public void StopWeatherSFX(bool instant)
        {
            // Stop(true) ignores totalTransitionTime, so it is only set for the faded path.
            if (instant)
            {
                Stop(true);
                return;
            }

            // Fade it out
            totalTransitionTime = crossfadeTime;
            Stop(false);
        }

        /// <summary>
        /// Stops the weather sound emitter.
        /// </summary>
        /// <param name="instant">Whether to stop the track without fading.</param>
        public void Stop(bool instant)
        {
            // Clearing the profile and track means the next SetWeatherSoundProfile always sees a
            // new track and restarts playback.
            currentWeatherProfile = null;
            currentTrack = null;

            SoundSource activeSource = GetActiveSoundSource();
            SoundSource inactiveSource = GetInactiveSoundSource();

            if (instant)
            {
                activeSource.Stop();
                activeSource.Clear();
                inactiveSource.Stop();
                inactiveSource.Clear();
                fadeTimer = 0;
            }
            else
            {
                // Each fade-out starts from the volume the source has now, so stopping
                // mid-crossfade does not jump.
                lastTargetVolume = activeSource.VolumeModifier;
                targetVolume = 0;

                otherLastTargetVolume = inactiveSource.VolumeModifier;
                otherTargetVolume = 0;

                fadeTimer = totalTransitionTime;
            }

            isPlayingTracks = false;
        }

        /// <summary>
        /// Play a weather sound profile.
        /// </summary>
        /// <param name="weatherProfile">The weather sound profile to play.</param>
        public void SetWeatherSoundProfile(WeatherSoundProfile weatherProfile)
        {
            SetWeatherSoundProfile(weatherProfile, false);
        }

        /// <summary>
        /// Sets the underwater mixer
        /// </summary>
        /// <param name="isUnderwater">Whether the tracks are routed through the underwater mixer.</param>
        public void SetUnderwater(bool isUnderwater)
        {
            if (isUnderwater)
            {

                // Both sources are rerouted together, because either one can be the active player
                // after a toggle.
                trackSourceMain.SetOutputMixerGroup(underwaterMixer);
                trackSourceAlt.SetOutputMixerGroup(underwaterMixer);
            }
            else
            {
                // Passing null returns the sources to their default output.
                trackSourceMain.SetOutputMixerGroup(null);
                trackSourceAlt.SetOutputMixerGroup(null);
            }
        }

        /// <summary>
        /// Play weather sound with specific state and strength values.
        /// </summary>
        /// <param name="weatherProfile">The ambiance profile to use.</param>
        /// <param name="instant">Whether or not to wait for a transition.</param>
        public void SetWeatherSoundProfile(WeatherSoundProfile weatherProfile, bool instant)
        {
            // Stop or default if profile is null
            if (weatherProfile == null)
            {
                // A null profile falls back to the default. Only when there is no default does the
                // ambience fade out.
                if (defaultWeatherProfile == null)
                {
                    Stop(false);
                    return;
                }
                else
                {
                	weatherProfile = defaultWeatherProfile;
                }
            }

            // Update state and strength (might need to cache these only if used
            // for spatial sounds)
            SFXWeatherState state = GetWeatherState();
            // Strength is read even when the state is None. Without a weather manager it is 0.
            SFXWeatherStrength strength = GetWeatherStrength();

            // Get weather track
            WeatherAmbientTrack newTrack = GetWeatherTrackFromWeatherProfile(weatherProfile, state, strength);

            // Strength change?
            bool changeStrength = weatherStrength != strength;

            // Track valid?
            if (newTrack == null)
            {
                // The fade-out uses the slow time when the strength changed, matching the timing
                // of a crossfade.
                totalTransitionTime = changeStrength ? slowCrossfadeTime : crossfadeTime;
                Stop(false);
                return;
            }

            // Update state
            weatherState = state;
            weatherStrength = strength;

            // Tracks are compared by reference. The same profile and the same state and strength
            // therefore do nothing, and the player is neither restarted nor refaded.
            if (newTrack != currentTrack)
            {
                // The toggle must flip before the sources are fetched. The new track then goes on
                // the formerly idle source, and the old one becomes inactive and fades out.
                isToggled = !isToggled;

                SoundAsset track = newTrack.weatherTrack;
                SoundSource activeSource = GetActiveSoundSource();

                // Weather type changed
                totalTransitionTime = changeStrength ? slowCrossfadeTime : crossfadeTime;

                // Start or cross fade sound
                if (!isPlayingTracks || currentTrack != newTrack)
                {
                    currentTrack = newTrack;

                    // A zero transition time or an instant request plays at once and stops the
                    // other source.
                    if (totalTransitionTime > 0 && !instant)
                    {
                        StartCrossFade(track, newTrack.volume);
                    }
                    else
                    {
                        // The instant path sets the volume fields and the source modifier to the
                        // track's own volume before playing.
                        lastTargetVolume = newTrack.volume;
                        currentVolume = newTrack.volume;
                        targetVolume = newTrack.volume;
                        activeSource.SetVolumeModifier(currentVolume);
                        activeSource.Play(track);
                        GetInactiveSoundSource().Stop();
                    }
                }
                else if (targetVolume < 1)
                {
                    // Fade back in
                    lastTargetVolume = currentVolume;
                    targetVolume = newTrack.volume;
                    fadeTimer = totalTransitionTime;
                }

                isPlayingTracks = true;
            }

            // Stored after the switch so that RefreshWeatherSoundProfile can replay it. A null
            // argument stores the default profile in its place.
            currentWeatherProfile = weatherProfile;
        }

        /// <summary>
        /// Forces the Weather Ambience to initialize and update with the latest stored weather profile
        /// </summary>
        public void RefreshWeatherSoundProfile()
        {
            SetWeatherSoundProfile(currentWeatherProfile, false);
        }

        /// <summary>
        /// Weather inside the listener's room maps to the exterior tracks, and weather outside the
        /// room maps to interior ones. Rain is checked before snow at each level.
        /// </summary>
        SFXWeatherState GetWeatherState()
        {
            if (weatherManager == null)
            {
                if (GameManager.WeatherManager != null)
                {
                    weatherManager = GameManager.WeatherManager;
                }
                else
                {
                    // Without a weather manager there is no state, so GetWeatherTrack returns null
                    // and the ambience fades out.
                    return SFXWeatherState.None;
                }
            }

            // First check if rain
            if (weatherManager.RainLocation == World.Weather.WeatherLocation.InRoom)
            {
                return SFXWeatherState.RainExt;
            }
            else if (weatherManager.SnowLocation == World.Weather.WeatherLocation.InRoom)
            {
                return SFXWeatherState.SnowExt;
            }
            else if (weatherManager.RainLocation == World.Weather.WeatherLocation.OutOfRoom)
            {
                return SFXWeatherState.RainInt;
            }
            else if (weatherManager.SnowLocation == World.Weather.WeatherLocation.OutOfRoom)
            {
                return SFXWeatherState.SnowInt;
            }

            return SFXWeatherState.None;
        }

        WeatherAmbientTrack GetWeatherTrackFromWeatherProfile(WeatherSoundProfile group, SFXWeatherState state, SFXWeatherStrength strength)
        {
            WeatherAmbientTrack newTrack = null;

            newTrack = group.WeatherTrackGroup.GetWeatherTrack(state, strength);
            // Falls back to the default profile's tracks for the same state and strength when the
            // given profile has none.
            if (newTrack == null && defaultWeatherProfile != null)
            {
                newTrack = defaultWeatherProfile.WeatherTrackGroup.GetWeatherTrack(state, strength);
            }

            return newTrack;
        }

        SFXWeatherStrength GetWeatherStrength()
        {
            if (weatherManager == null)
            {
                weatherManager = GameManager.WeatherManager;
                if (weatherManager == null)
                {
                    return 0;
                }
            }

            int type = 0;

            if (weatherManager.RainType != World.Weather.RainTypes.None)
            {
                // None is value 0 in RainTypes and SnowTypes, so the first real type maps to strength 0.
                // Example: a RainType of 2 gives strength 1.
                type = (int)weatherManager.RainType - 1;
            }
            else if (weatherManager.SnowType != World.Weather.SnowTypes.None)
            {
                type = (int)weatherManager.SnowType - 1;
            }

            // With no rain or snow this is strength 0. The state is then None, so the value goes
            // unused.
            return (SFXWeatherStrength)type;
        }

        /// <summary>
        /// Returns the current sound source based on the toggle state.
        /// </summary>
        SoundSource GetActiveSoundSource()
        {
            // isToggled decides which of the two fixed sources is active. Flipping it swaps the
            // active and inactive roles.
            return isToggled ? trackSourceAlt : trackSourceMain;
        }

        /// <summary>
        /// Returns the other sound source based on the toggle state.
        /// </summary>
        SoundSource GetInactiveSoundSource()
        {
            return isToggled ? trackSourceMain : trackSourceAlt;
        }

        /// <summary>
        /// Cross fades the sound sources playing tracks.
        /// </summary>
        /// <param name="track">The track to fade in.</param>
        /// <param name="targetVolume">The volume to fade the new track to.</param>
        void StartCrossFade(SoundAsset track, float targetVolume)
        {
            SoundSource activeSource = GetActiveSoundSource();
            SoundSource inactiveSource = GetInactiveSoundSource();

            // Update new track volumes
            lastTargetVolume = 0;
            // The new source fades from 0 to the track's own volume, not to 1.
            this.targetVolume = targetVolume;
            currentVolume = 0;

            // Start fading out fading in
            fadeTimer = totalTransitionTime;

            // Volume is set to 0 before Play so the first frame is not heard at the old modifier.
            activeSource.SetVolumeModifier(currentVolume);
            activeSource.Play(track);

            // Update fading out track
            if (inactiveSource.IsPlaying)
            {
                // The outgoing source fades from its present volume. If it has already stopped,
                // its fields are left untouched.
                otherVolume = inactiveSource.VolumeModifier;
                otherLastTargetVolume = otherVolume;
                otherTargetVolume = 0;
            }
        }
    }
}
