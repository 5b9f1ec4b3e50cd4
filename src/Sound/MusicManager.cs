using UnityEngine;
using System.Collections.Generic;


namespace Elnevel.Sound
{
    public class MusicManager : GameBaseManager
    {
        [SerializeField] SoundLibrary musicLibrary;
        [SerializeField] float defaultFadeTime = 5;

        [SerializeField] SoundSource mainSource;
        [SerializeField] SoundSource alternateSource;

        public bool IsPlaying { get { return isPlaying; } }
        public MusicSaveOption SaveOption { get { return saveOption; } }
        public string TrackId { get { if (!isPlaying) return string.Empty; return currentTrackId; } }
        public float TrackTime { get { if (!isPlaying) return 0; return GetActiveSoundSource().PlaybackTime; } }
        public int TrackPriority { get { if (!isPlaying) return 0; return GetActiveSoundSource().Priority; } }
        public bool IsLooping { get { if (!isPlaying) return false; return isLooping; } }
        public bool IsPaused { get { return isPaused; } }
        public bool IsBlocked { get { return isBlocked; } }

        /// <summary>
        /// Static, so the loaded library is shared by every MusicManager instance.
        /// </summary>
        static Dictionary<string, SoundAsset> musicTracks;

        MusicSaveOption saveOption;

        bool isPlaying = false;
        bool isLooping = false;
        bool isToggled = false;

        bool isBlocked = false;
        bool isPaused = false;
        float fadeTimer = 0;
        float fadeTime = 0;

        float currentVolume;
        float lastTargetVolume;
        float targetVolume;

        float otherVolume;
        float otherLastTargetVolume;
        float otherTargetVolume;

        int currentPriority;

        string currentTrackId;
        string lastTrackId;

        SoundAsset currentTrack;
        SoundAsset lastTrack;
        SoundAsset otherTrack;

        int blockCount;

        /// <summary>
        /// Initialization.
        /// </summary>
        void Awake()
        {
            // Initialization may already have happened through TryInitialize if PlayTrack was
            // called first.
            if (!HasInitialized) Initialize();
        }

        protected override void OnInitialize()
        {
            LoadMusicTracks();
            fadeTime = defaultFadeTime;
            saveOption = MusicSaveOption.Active;
        }

        void LoadMusicTracks()
        {
            if (musicLibrary)
                musicTracks = musicLibrary.LoadAssets();
            else
                throw new System.Exception("No music library assigned to MusicManager!");
        }

        /// <summary>
        /// Work to do on scene setup.
        /// </summary>
        public override void OnSceneSetup()
        {
            // Reset music block on scene change
            blockCount = 0;
            // Block requests from the previous scene are dropped. This does not fade a muted track
            // back in.
            isBlocked = false;
        }

        public void SetSaveOption(MusicSaveOption saveOption)
        {
            this.saveOption = saveOption;
        }

        public string GetSaveTrackId()
        {
            switch (saveOption)
            {
                case MusicSaveOption.Active:
                    return currentTrackId;
                case MusicSaveOption.Last:
                    return lastTrackId;
                default:
                    return string.Empty;
            }
        }

        public override void OnUpdate(float deltaTime)
        {
            if (fadeTimer > 0)
            {
                fadeTimer -= deltaTime;
                // Example: fadeTime 5 with 1 left gives 0.8. The lerp clamps it once the timer
                // goes negative.
                float lerpValue = 1 - (fadeTimer / fadeTime);

                if (currentVolume != targetVolume)
                {
                    SoundSource activeSource = GetActiveSoundSource();

                    currentVolume = Mathf.Lerp(lastTargetVolume, targetVolume, lerpValue);
                    activeSource.SetVolumeModifier(currentVolume);

                    if (targetVolume <= 0 && currentVolume <= 0)
                    {
                        // Pausing instead of stopping keeps the playback position, so an unblock
                        // or unpause resumes from the same point.
                        if (isPaused || isBlocked)
                            activeSource.Pause();
                        else
                            activeSource.Stop();
                    }
                }

                SoundSource inactiveSource = GetInactiveSoundSource();
                if (inactiveSource.IsPlaying)
                {
                    if (otherVolume != otherTargetVolume)
                    {
                        otherVolume = Mathf.Lerp(otherLastTargetVolume, otherTargetVolume, lerpValue);
                        inactiveSource.SetVolumeModifier(otherVolume);

                        if (otherTargetVolume <= 0 && otherVolume <= 0)
                        {
                            if (isPaused || isBlocked)
                                inactiveSource.Pause();
                            else
                                inactiveSource.Stop();
                        }
                    }
                }
            }

            // Sleep if no tracks fading
            if (ShouldSleep()) enabled = false;
        }

        bool ShouldSleep()
        {
            if (fadeTimer > 0) return false;

            return true;
        }

        /// <summary>
        /// Plays a music track with an existing id.
        /// </summary>
        /// <param name="trackId">The id of the track to play.</param>
        public void PlayTrack(string trackId)
        {
            PlayTrack(trackId, true, 0, 0, defaultFadeTime);
        }

        /// <summary>
        /// Plays a music track with an existing id.
        /// </summary>
        /// <param name="trackId">The id of the track to play.</param>
        /// <param name="loop">Whether the track continues to repeat.</param>
        public void PlayTrack(string trackId, bool loop)
        {
            PlayTrack(trackId, loop, 0, 0, defaultFadeTime);
        }

        /// <summary>
        /// Plays a music track with an existing id.
        /// </summary>
        /// <param name="trackId">The id of the track to play.</param>
        /// <param name="fadeTime">The fade in time.</param>
        public void PlayTrack(string trackId, float fadeTime)
        {
            PlayTrack(trackId, true, 0, 0, fadeTime);
        }

        /// <summary>
        /// Plays a music track with an existing id.
        /// </summary>
        /// <param name="trackId">The id of the track to play.</param>
        /// <param name="loop">Whether the track continues to repeat.</param>
        /// <param name="time">The resume time of the track.</param>
        /// <param name="priority">The playback priority.</param>
        public void PlayTrack(string trackId, bool loop, float time, int priority)
        {
            PlayTrack(trackId, loop, time, priority, defaultFadeTime);
        }

        /// <summary>
        /// Plays a music track with an existing id.
        /// </summary>
        /// <param name="trackId">The id of the track to play.</param>
        /// <param name="loop">Whether the track continues to repeat.</param>
        /// <param name="time">The resume time of the track.</param>
        /// <param name="priority">The playback priority.</param>
        /// <param name="fadeTime">The fade in time.</param>
        public void PlayTrack(string trackId, bool loop, float time, int priority, float fadeTime)
        {
            // Only the empty string is rejected. A null ID would reach the dictionary lookup.
            if (trackId == string.Empty) return;

            TryInitialize();

            SoundAsset track;
            if (TryGetTrack(trackId, out track))
            {
                // The previous track is recorded before the swap so GetSaveTrackId can return it
                // under MusicSaveOption.Last.
                lastTrack = currentTrack;
                lastTrackId = lastTrack ? lastTrack.AssetId : string.Empty;

                currentTrack = track;
                currentTrackId = track.AssetId;

                isLooping = loop;

                SoundSource activeSource = GetActiveSoundSource();

                if (isPlaying)
                {
                    // Replaying the same track only fades it back in if it was fading out.
                    // Otherwise the call changes nothing audible.
                    if (currentTrack != lastTrack)
                    {
                        // Cross fade
                        isToggled = !isToggled;

                        // This goes through StartCrossFade only when fadeTime is positive. The
                        // instant branch switches sources at full volume.
                        if (fadeTime > 0)
                            StartCrossFade(track, time, fadeTime);
                        else
                        {
                            activeSource = GetActiveSoundSource();
                            fadeTimer = 0;
                            currentVolume = 1;
                            targetVolume = 1;
                            activeSource.SetVolumeModifier(currentVolume);
                            activeSource.Play(track);
                            activeSource.SetPlaybackTime(time);
                            activeSource.IsLooping = isLooping;
                            GetInactiveSoundSource().Stop();
                        }
                    }
                    // Just fade back in
                    else if (targetVolume <= 0)
                    {
                        lastTargetVolume = currentVolume;
                        targetVolume = 1;
                        this.fadeTime = fadeTime;
                        fadeTimer = fadeTime;
                    }
                }
                else
                {
                    if (fadeTime > 0)
                    {
                        // The track is being restarted while its fade-out was still running, so it
                        // fades up from its current level without restarting.
                        if (lastTrack == currentTrack && currentVolume > 0)
                        {
                            lastTargetVolume = currentVolume;
                        }
                        else
                        {
                            currentVolume = 0;
                            lastTargetVolume = 0;
                            activeSource.SetVolumeModifier(currentVolume);
                            activeSource.Play(track);
                            activeSource.SetPlaybackTime(time);
                            activeSource.IsLooping = isLooping;
                        }

                        targetVolume = isBlocked ? 0 : 1;
                        this.fadeTime = fadeTime;
                        fadeTimer = fadeTime;
                    }
                    else
                    {
                        currentVolume = 1;
                        activeSource.SetVolumeModifier(1);
                        activeSource.Play(track);
                        activeSource.SetPlaybackTime(time);
                        activeSource.IsLooping = isLooping;
                    }
                }

                isPlaying = true;
                enabled = true;
            }
        }

        /// <summary>
        /// Stop the playing track with the default fade time.
        /// </summary>
        public void StopTrack()
        {
            StopTrack(false, defaultFadeTime);
        }

        /// <summary>
        /// Stop the playing track.
        /// </summary>
        /// <param name="instant">Whether to stop the track without fading.</param>
        public void StopTrack(bool instant)
        {
            StopTrack(instant, defaultFadeTime);
        }

        /// <summary>
        /// Stop the playing track.
        /// </summary>
        /// <param name="instant">Whether to stop the track without fading.</param>
        /// <param name="fadeTime">The fade out time.</param>
        public void StopTrack(bool instant, float fadeTime)
        {
            // Stopping while nothing plays does nothing, which also protects the
            // currentTrack.AssetId read from null.
            if (isPlaying)
            {
                lastTrack = currentTrack;
                lastTrackId = currentTrack.AssetId;

                SoundSource activeSource = GetActiveSoundSource();

                if (instant)
                {
                    activeSource.Stop();
                    activeSource.Clear();
                    GetInactiveSoundSource().Stop();

                    fadeTimer = 0;
                    isPlaying = false;
                    currentVolume = 0;
                }
                else
                {
                    lastTargetVolume = currentVolume;
                    targetVolume = 0;
                    this.fadeTime = fadeTime;
                    fadeTimer = fadeTime;
                    // isPlaying turns false straight away, although the audio is still fading out.
                    isPlaying = false;
                    enabled = true;
                }
            }
        }

        /// <summary>
        /// Clear stored tracks and stop all playback immediately.
        /// </summary>
        public void ClearTracks()
        {
            currentTrack = null;
            currentTrackId = string.Empty;

            lastTrack = null;
            lastTrackId = string.Empty;

            mainSource.Stop();
            alternateSource.Stop();

            currentVolume = 0;
            targetVolume = 0;
            lastTargetVolume = 0;

            otherVolume = 0;
            otherLastTargetVolume = 0;
            otherTargetVolume = 0;

            isPlaying = false;
        }

        /// <summary>
        /// Sets the block status of current and new tracks.
        /// </summary>
        /// <param name="block">Whether to block.</param>
        /// <param name="increment">Whether to increment or decrement the block count per call.</param>
        public void SetBlocked(bool block, bool increment)
        {
            if (increment)
            {
                // Nested blockers are counted, and the music stays blocked while the count is
                // above zero. Example: two blocks and one unblock leave it blocked.
                blockCount += block ? 1 : -1;
                block = blockCount > 0;
            }

            if (isBlocked != block)
            {
                // Counted blocks only fade while music is playing. A direct call always fades.
                if (isPlaying || !increment)
                {
                    SoundSource activeSource = GetActiveSoundSource();

                    // activeSource is a Unity object, so the check catches a destroyed source.
                    // Line 1165 still dereferences it.
                    lastTargetVolume = activeSource ? currentVolume : 0;

                    if (block && !isBlocked)
                    {
                        targetVolume = 0;
                    }
                    else if (!block && isBlocked)
                    {
                        targetVolume = 1;

                        // Sources are stopped rather than paused when the block was not fully
                        // faded in time, so they may need a restart.
                        if (!activeSource.IsPlaying)
                            activeSource.Play();

                        activeSource.UnPause();
                    }

                    fadeTime = defaultFadeTime;
                    fadeTimer = defaultFadeTime;
                    enabled = true;
                }

                isBlocked = block;
            }
        }

        /// <summary>
        /// Pause and un-pause the music tracks.
        /// </summary>
        /// <param name="paused">Whether the tracks are paused.</param>
        public void SetPaused(bool paused)
        {
            isPaused = paused;

            if (isPlaying)
            {
                // Both sources are paused, so a crossfade in progress freezes as a whole.
                mainSource.SetPause(paused);
                alternateSource.SetPause(paused);
            }
        }

        private bool TryGetTrack(string trackId, out SoundAsset track)
        {
            TryInitialize();

            return musicTracks.TryGetValue(trackId, out track);
        }

        /// <summary>
        /// Returns which sound source should be modified at runtime.
        /// </summary>
        SoundSource GetActiveSoundSource()
        {
            return isToggled ? alternateSource : mainSource;
        }

        /// <summary>
        /// Returns the sound source that is not currently active.
        /// </summary>
        SoundSource GetInactiveSoundSource()
        {
            return isToggled ? mainSource : alternateSource;
        }

        /// <summary>
        /// Cross fades the sound sources playing tracks.
        /// </summary>
        /// <param name="track">The track to fade in.</param>
        /// <param name="playbackTime">The time to start the new track at.</param>
        /// <param name="fadeTime">The cross fade time.</param>
        void StartCrossFade(SoundAsset track, float playbackTime, float fadeTime)
        {
            SoundSource activeSource = GetActiveSoundSource();
            SoundSource inactiveSource = GetInactiveSoundSource();

            this.fadeTime = fadeTime;

            // Update new track volumes
            lastTargetVolume = 0;
            targetVolume = isBlocked ? 0 : 1;

            // Start fading out fading in
            if (!activeSource.IsPlaying || otherTrack != track)
            {
                currentVolume = 0;
                fadeTimer = fadeTime;

                activeSource.SetVolumeModifier(currentVolume);
                activeSource.Play(track);
                activeSource.SetPlaybackTime(playbackTime);
                activeSource.IsLooping = isLooping;
            }
            else
            {
                // A source that is still playing the requested track keeps playing. The remaining
                // time is mirrored so the fade continues from about the same mix. Example: fadeTime 4
                // with 1 left becomes 3.
                fadeTimer = fadeTime - fadeTimer;
            }

            // Update fading out track
            if (inactiveSource.IsPlaying)
            {
                otherVolume = inactiveSource.VolumeModifier;
                otherLastTargetVolume = otherVolume;
                otherTargetVolume = 0;
            }

            otherTrack = lastTrack;

            enabled = true;
        }
    }
}
