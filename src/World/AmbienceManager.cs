/*
 * Plays looping ambient music by crossfading between two sound sources, and passes soundscape,
 * weather, thunder and room changes on to the emitters assigned in the inspector. Tracks are
 * looked up by id in a dictionary that is loaded once from the library and shared by every
 * instance through static fields. PlayTrack switches which source is active and sets volume
 * targets. Update then moves both sources' volume modifiers toward those targets over
 * crossFadeTime, and stops a source once its volume reaches zero. An override track takes the
 * inactive source and mutes the active one until ClearOverrideTrack restores it.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Elnevel.Sound;
using Elnevel.Players;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;

namespace Elnevel.World
{
    public class AmbienceManager : MonoBehaviour
    {
        [SerializeField]
        private SoundLibrary ambientTrackLibrary = null;
        [SerializeField]
        private SoundSource mainSource = null;
        [SerializeField]
        private SoundSource alternateSource = null;
        [SerializeField]
        private float crossFadeTime = 2.5f;
        [SerializeField]
        private SoundscapeEmitter soundscapeEmitter = null;
        [SerializeField]
        private WeatherSoundEmitter weatherSoundEmitter = null;
        [SerializeField]
        private ThunderController thunderEmitter = null;

        /// <summary>
        /// Static, so the track dictionary is loaded once and reused by every AmbienceManager. It
        /// stays false if loading threw, so the next lookup tries again.
        /// </summary>
        private static bool hasInitialized = false;
        private static Dictionary<string, SoundAsset> ambientTracks = null;

        private bool isPlaying = false;
        /// <summary>
        /// Picks the active source: false means mainSource and true means alternateSource.
        /// StartCrossFade flips it for each new track.
        /// </summary>
        private bool isToggled = false;
        /// <summary>
        /// While set, PlayTrack only swaps the asset on the muted active source and leaves the
        /// override playing on the inactive one.
        /// </summary>
        private bool hasOverrideTrack = false;
        /// <summary>
        /// Seconds left in the current fade. Update changes no volumes once this is zero or below.
        /// </summary>
        private float fadeTimer = 0f;
        /// <summary>
        /// The active source fades from lastTargetVolume to targetVolume, and currentVolume holds
        /// the value last applied to it.
        /// </summary>
        private float currentVolume = 0f;
        private float lastTargetVolume = 0f;
        private float targetVolume = 0f;
        /// <summary>
        /// The same three values for the source that is being faded out.
        /// </summary>
        private float otherVolume = 0f;
        private float otherLastTargetVolume = 0f;
        private float otherTargetVolume = 0f;
        private string currentTrackId = null;
        private SoundAsset currentTrack = null;
        private SoundAsset lastTrack = null;
        private Soundscape currentSoundscape = null;

        List<AmbientSoundEmitter> dynamicAmbientFX;

        private void Awake()
        {
            // Only the first instance to wake loads the library. Later instances reuse the static
            // dictionary.
            if(!hasInitialized) { LoadAmbientTracks(); }
            dynamicAmbientFX = new List<AmbientSoundEmitter>();
        }

        private void LoadAmbientTracks()
        {
            if(ambientTrackLibrary)
            {
                ambientTracks = ambientTrackLibrary.LoadAssets();
                hasInitialized = true;
            }
            else
            {
                // Throwing leaves hasInitialized false, so a later Awake or TryGetTrack tries
                // again.
                throw new Exception("No ambient track library assigned to AmbienceManager!");
            }
        }

        private void Update()
        {
            if(fadeTimer>0f)
            {
                fadeTimer -= Time.deltaTime;
                // Progress runs from 0 to 1 as the timer drains. With crossFadeTime 2.5 and 1.5 s
                // left, progress is 1 - 1.5/2.5 = 0.4, so a fade from 0 to 1 sits at 0.4. On the
                // last frame the timer can go below zero and progress above 1, but Mathf.Lerp
                // clamps, so the volume lands exactly on its target.
                float progress = 1f-(fadeTimer/crossFadeTime);

                if(currentVolume!=targetVolume)
                {
                    SoundSource activeSource = GetActiveSoundSource();
                    currentVolume = Mathf.Lerp(lastTargetVolume, targetVolume, progress);
                    activeSource.SetVolumeModifier(currentVolume);
                    // A fade-out that has reached zero stops the source. This is how a non-instant
                    // StopTrack finally silences the music.
                    if(targetVolume <= 0f && currentVolume <= 0f)
                    {
                        activeSource.Stop();
                    }
                }

                SoundSource inactiveSource = GetInactiveSoundSource();
                // The outgoing source is faded only while it still plays. Once stopped, it is left
                // alone.
                if(inactiveSource.IsPlaying && otherVolume!=otherTargetVolume)
                {
                    otherVolume = Mathf.Lerp(otherLastTargetVolume, otherTargetVolume, progress);
                    inactiveSource.SetVolumeModifier(otherVolume);
                    if(otherTargetVolume <= 0f && otherVolume <= 0f)
                    {
                        inactiveSource.Stop();
                    }
                }
            }
        }

        public void PlayTrack(string trackId)
        {
            // An unknown id is ignored and nothing changes.
            if(TryGetTrack(trackId, out SoundAsset track))
            {
                // With an override active, the new asset goes on the active source that
                // SetOverrideTrack muted. There is no fade and no change to the current-track
                // fields.
                if(hasOverrideTrack)
                {
                    GetActiveSoundSource().SetSoundAsset(track);
                    isPlaying = true;
                    return;
                }

                if(isPlaying)
                {
                    // Asking for the track already playing does not restart it. It only reverses a
                    // fade-out, fading back in from the present volume.
                    if(currentTrack==track) // retrigger track
                    {
                        if(targetVolume <= 0f)
                        {
                            lastTargetVolume = currentVolume;
                            targetVolume = 1f;
                            fadeTimer = crossFadeTime;
                        }
                        return;
                    }
                }
                else
                {
                    // Starts from silence. StartCrossFade below sets these same values again.
                    lastTargetVolume = 0f;
                    targetVolume = 1f;
                    fadeTimer = crossFadeTime;
                    isPlaying = true;
                }

                currentTrackId = trackId;
                lastTrack = currentTrack;
                currentTrack = track;
                StartCrossFade();
            }
        }

        /// <summary>
        /// Stops the music first, then the soundscape, then weather and thunder, giving each the
        /// same instant flag.
        /// </summary>
        public void Stop(bool instant = false)
        {
            StopTrack(instant);
            StopSoundscape(instant);
            StopWeatherEmitter(instant);
        }

        public void StopSoundscape(bool instant)
        {
            if(soundscapeEmitter) { soundscapeEmitter.Stop(instant); }
            if(currentSoundscape) { currentSoundscape = null; }
        }

        public void StopWeatherEmitter(bool instant)
        {
            if(weatherSoundEmitter) { weatherSoundEmitter.StopWeatherSFX(instant); }
            // The thunder emitter receives the negated flag, so a faded stop passes true to
            // StopThunderSFX.
            if(thunderEmitter) { thunderEmitter.StopThunderSFX(!instant); }
        }

        public void StopTrack()
        {
            StopTrack(false);
        }

        /// <summary>
        /// isPlaying is cleared at once even for a fade. A PlayTrack during the fade-out therefore
        /// takes the not-playing branch and crossfades to the other source.
        /// </summary>
        public void StopTrack(bool instant)
        {
            if(isPlaying)
            {
                SoundSource activeSource = GetActiveSoundSource();
                if(instant)
                {
                    activeSource.Stop();
                    isPlaying = false;
                }
                else
                {
                    // Fades from the present volume, so stopping in the middle of a fade-in does
                    // not jump. Update stops the source when it reaches zero.
                    lastTargetVolume = currentVolume;
                    targetVolume = 0f;
                    fadeTimer = crossFadeTime;
                    isPlaying = false;
                }
            }
        }

        /// <summary>
        /// Mutes the active track and plays the override at full volume on the inactive source.
        /// </summary>
        public void SetOverrideTrack(string trackId)
        {
            if(TryGetTrack(trackId, out SoundAsset track))
            {
                if(isPlaying)
                {
                    SoundSource currentSoundSource = GetActiveSoundSource();
                    currentSoundSource.SetVolumeModifier(0f);
                }

                // A stored entry whose asset tests false leaves the active source muted and starts
                // no override.
                if(track)
                {
                    SoundSource newSoundSource = GetInactiveSoundSource();
                    newSoundSource.SetVolumeModifier(1f);
                    newSoundSource.Play(track);
                    hasOverrideTrack = true;
                }
            }
        }

        /// <summary>
        /// Restores the active track to full volume only if music is marked as playing. It then
        /// stops whatever the inactive source holds.
        /// </summary>
        public void ClearOverrideTrack()
        {
            if(isPlaying)
            {
                SoundSource currentSoundSource = GetActiveSoundSource();
                currentSoundSource.SetVolumeModifier(1f);
            }
            SoundSource offTrackSoundSource = GetInactiveSoundSource();
            offTrackSoundSource.Stop();
            hasOverrideTrack = false;
        }

        public void SetSoundscape(Soundscape soundscape)
        {
            SetSoundscape(soundscape, false);
        }

        public void SetSoundscape(Soundscape soundscape, bool instant)
        {
            if(soundscapeEmitter)
            {
                soundscapeEmitter.SetSoundscape(soundscape, instant);
            }
        }

        public void SetOverrideSoundscape(Soundscape soundscape)
        {
            if(soundscapeEmitter)
            {
                soundscapeEmitter.SetOverrideSoundscape(soundscape);
            }
        }

        public void ClearOverrideSoundscape()
        {
            if(soundscapeEmitter)
            {
                soundscapeEmitter.ClearOverrideSoundscape();
            }
        }

        public void SetWeatherSoundProfile(WeatherSoundProfile weatherSoundProfile)
        {
            if(weatherSoundEmitter) { weatherSoundEmitter.SetWeatherSoundProfile(weatherSoundProfile); }
        }

        public void SetUnderwater(bool isUnderwater)
        {
            if(weatherSoundEmitter) { weatherSoundEmitter.SetUnderwater(isUnderwater); }
            if(thunderEmitter) { thunderEmitter.SetUnderwater(isUnderwater); }
        }

        public void RefreshWeatherSoundProfile()
        {
            if(weatherSoundEmitter) { weatherSoundEmitter.RefreshWeatherSoundProfile(); }
        }

        public void ForceNoWeatherSoundProfile()
        {
            if(weatherSoundEmitter) { weatherSoundEmitter.StopWeatherSFX(false); }
        }

        /// <summary>
        /// Passes the player's room listener to the soundscape emitter. player.Model is read
        /// whenever a soundscape emitter is assigned.
        /// </summary>
        public void SetPlayer(PlayerEntity player)
        {
            if(soundscapeEmitter)
            {
                soundscapeEmitter.SetRoomListener(player.Model.RoomListener);
            }
        }

        /// <summary>
        /// Loads the library on first use if Awake has not, and returns false for an id that is not
        /// in it. A null id makes Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        private bool TryGetTrack(string trackId, out SoundAsset track)
        {
            if(!hasInitialized) { LoadAmbientTracks(); }

            if(ambientTracks.TryGetValue(trackId, out track))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private SoundSource GetActiveSoundSource()
        {
            return isToggled ? alternateSource : mainSource;
        }

        private SoundSource GetInactiveSoundSource()
        {
            return isToggled ? mainSource : alternateSource;
        }

        /// <summary>
        /// Flips the active source and starts currentTrack on it at volume 0, fading up to 1 over
        /// crossFadeTime. If the newly inactive source is still sounding, its fade-out starts from
        /// its present volume modifier. A track caught mid-fade therefore continues from where it
        /// was.
        /// </summary>
        private void StartCrossFade()
        {
            isToggled = !isToggled;

            SoundSource activeSource = GetActiveSoundSource();
            SoundSource inactiveSource = GetInactiveSoundSource();

            lastTargetVolume = 0f;
            targetVolume = 1f;
            currentVolume = 0f;
            fadeTimer = crossFadeTime;
            activeSource.SetVolumeModifier(currentVolume);
            activeSource.Play(currentTrack);
            isPlaying = true;

            if(inactiveSource.IsPlaying)
            {
                otherVolume = inactiveSource.VolumeModifier;
                otherLastTargetVolume = otherVolume;
                otherTargetVolume = 0f;
            }
        }

        /// <summary>
        /// Registration is ignored until the static track library has loaded.
        /// </summary>
        public void AddDynamicAmbientEmitter(AmbientSoundEmitter fx)
        {
            if(hasInitialized)
            {
                dynamicAmbientFX.Add(fx);
            }
        }

        public void RemoveDynamicAmbientEmitter(AmbientSoundEmitter fx)
        {
            if(hasInitialized)
            {
                dynamicAmbientFX.Remove(fx);
            }
        }

        /// <summary>
        /// Forwards the room to each registered emitter in the order they were added.
        /// </summary>
        public void OnRoomChanged(Room room)
        {
            if(dynamicAmbientFX.Count>0)
            {
                for(int i = 0; i<dynamicAmbientFX.Count; i++)
                {
                    dynamicAmbientFX[i].OnRoomChanged(room);
                }
            }
        }
    }
}
