/*
 * Plays a soundscape's looping ambient track and its scattered one-shot effects around this
 * object. Two track sources swap between active and inactive roles through isToggled, so a new
 * track can fade in on one while the old one fades out on the other; Update advances that fade and
 * a wait timer that fires effects on a detached effect source. SetSoundscape is the normal entry
 * point, SetOverrideSoundscape temporarily replaces it until ClearOverrideSoundscape restores the
 * remembered base soundscape, and Stop ends both. The fade and timer state lives in fields shared
 * by all these methods.
 */
using Elnevel.World.Rooms;
using UnityEngine;

namespace Elnevel.Sound
{
    public class SoundscapeEmitter : MonoBehaviour
    {
        [SerializeField]
        private Soundscape soundscape;
        [SerializeField]
        private SoundSource trackSourceMain;
        [SerializeField]
        private SoundSource trackSourceAlt;
        [SerializeField]
        private float crossfadeTime;
        [SerializeField]
        private SoundSource effectSource;

        [SerializeField]
        private RoomListener roomListener;
        [SerializeField]
        private bool debugMode = false;



        /// <summary>
        /// Added to each sampled effect angle before placement: a quarter turn in radians.
        /// </summary>
        private const float globalOffset = (float)System.Math.PI / 2f;
        private const float fadeOutTime = 0.3f;
        /// <summary>
        /// Caps how many effects of one soundscape are used and sizes ambientFXPlayTime; entries
        /// past the sixteenth are never played.
        /// </summary>
        private const int maxAmbientFXCount = 16;

        private bool hasOverrideSoundscape = false;
        private bool isPlayingTracks = false;
        private bool isPlayingEffects = false;
        private bool isToggled = false;
        /// <summary>
        /// Seconds left before the next ambient effect attempt; it counts down only in Update while
        /// effects are on.
        /// </summary>
        private float waitTimer = 0f;
        /// <summary>
        /// Seconds left in the current track fade; 0 means no fade is running.
        /// </summary>
        private float fadeTimer = 0f;
        /// <summary>
        /// currentVolume, lastTargetVolume and targetVolume are the active source's volume and the
        /// start and end of its fade; the other* fields hold the same for the inactive source.
        /// </summary>
        private float currentVolume = 0f;
        private float lastTargetVolume = 0f;
        private float targetVolume = 0f;
        private float otherVolume = 0f;
        private float otherLastTargetVolume = 0f;
        private float otherTargetVolume = 0f;
        private int ambientFXCount = 0;
        /// <summary>
        /// Index of the most recently played effect, left out of the next pick when more than one
        /// effect exists.
        /// </summary>
        private int lastPlayedIndex = -1;
        private Transform sourceTr;
        private Transform tr;
        private SoundAsset currentTrack = null;
        private Soundscape overrideSoundscape;
        /// <summary>
        /// Time.time at which each effect last played, read for its cooldown check.
        /// </summary>
        private float[] ambientFXPlayTime;
        private System.Collections.Generic.List<int> ambientFXList;



        private void Awake()
        {
            tr = GetComponent<Transform>();
            // Without an effect source, the emitter's own transform is the one moved to each
            // effect's position.
            sourceTr = effectSource ? effectSource.transform : tr;
            ambientFXList = new System.Collections.Generic.List<int>();
            ambientFXPlayTime = new float[maxAmbientFXCount];
        }

        private void Start()
        {
            // Detaches the effect source from this object so the world position set for each
            // effect is not carried along when the emitter moves.
            sourceTr.SetParent(null);
        }

        private void Update()
        {
            if (isPlayingEffects)
            {
                // The timer counts down only while SoundManager.IsFocused is false and no track
                // fade is running, so effects wait out crossfades.
                bool gamePaused = GameManager.SoundManager.IsFocused;
                if (waitTimer > 0f && fadeTimer <= 0f && !gamePaused)
                {
                    waitTimer -= Time.deltaTime;
                    if (waitTimer <= 0f)
                    {
                        // An effect is skipped, not queued, when the previous one is still
                        // playing; the next interval is drawn either way.
                        if (!effectSource.IsPlaying)
                        {
                            PlayAmbientEffect();
                        }

                        waitTimer = GetEffectSoundscape().RandomInterval;
                    }
                }
            }

            if (fadeTimer > 0f)
            {
                fadeTimer -= Time.deltaTime;
                // progress runs from 0 to 1 over crossfadeTime: with crossfadeTime 2 and 1.5 s
                // left it is 0.25, and a lerp from 0 to 0.8 gives 0.2. Mathf.Lerp clamps progress,
                // so an overshoot on the last frame lands exactly on the target.
                float progress = 1f - (fadeTimer / crossfadeTime);

                if (currentVolume != targetVolume)
                {
                    var active = GetActiveSoundSource();
                    currentVolume = Mathf.Lerp(lastTargetVolume, targetVolume, progress);
                    active.SetVolumeModifier(currentVolume);

                    // A source faded down to zero is stopped so it does not keep playing silently.
                    if (targetVolume <= 0f && currentVolume <= 0f)
                    {
                        active.Stop();
                    }
                }

                var source = GetInactiveSoundSource();
                // The inactive source is faded only while it is still playing, from the volume
                // recorded when the fade began toward otherTargetVolume.
                if (source.IsPlaying && otherVolume != otherTargetVolume)
                {
                    otherVolume = Mathf.Lerp(otherLastTargetVolume, otherTargetVolume, progress);
                    source.SetVolumeModifier(otherVolume);

                    if (otherTargetVolume <= 0f && otherVolume <= 0f)
                    {
                        source.Stop();
                    }
                }
            }
        }


        public void Play()
        {
            if (hasOverrideSoundscape)
            {
                return;
            }

            if (soundscape)
            {
                // The field is cleared first because SetSoundscape ignores the soundscape it
                // already holds; clearing it forces a full start of the inspector-assigned asset.
                var requested = soundscape;
                soundscape = null;
                SetSoundscape(requested);
                // SetSoundscape has stored the requested soundscape back into the field, so it is
                // non-null here; this interval replaces the one drawn in SetAmbientFXData.
                waitTimer = soundscape.RandomInterval;
            }
        }

        public void Stop(bool instant)
        {
            soundscape = null;
            overrideSoundscape = null;
            var activeSource = GetActiveSoundSource();
            var inactiveSource = GetInactiveSoundSource();

            // An instant stop silences and clears both track sources, stops the effect source and
            // zeros both timers.
            if (instant)
            {
                activeSource.Stop();
                activeSource.Clear();
                inactiveSource.Stop();
                inactiveSource.Clear();
                effectSource.Stop();

                waitTimer = 0f;
                fadeTimer = 0f;
            }
            else
            {
                // Otherwise both tracks fade from their current modifiers to 0 over crossfadeTime
                // in Update, which stops a source once it reaches 0, and a playing effect gets a
                // short fade.
                lastTargetVolume = activeSource.VolumeModifier;
                targetVolume = 0f;
                otherLastTargetVolume = inactiveSource.VolumeModifier;
                otherTargetVolume = 0f;
                fadeTimer = crossfadeTime;
                if (effectSource.IsPlaying)
                {
                    effectSource.Stop(fadeOutTime);
                }
            }

            // The flags reset in both cases, so Update fires no more effects and a later
            // SetSoundscape treats the track as not playing.
            isPlayingTracks = false;
            isPlayingEffects = false;
            hasOverrideSoundscape = false;
        }

        public void SetRoomListener(RoomListener roomListener)
        {
            this.roomListener = roomListener;
        }

        public void SetSoundscape(Soundscape soundscape)
        {
            SetSoundscape(soundscape, false);
        }

        public void SetSoundscape(Soundscape soundscape, bool instant)
        {
            // A null soundscape only clears the playing flags and the stored reference; it does
            // not stop the sources.
            if (soundscape)
            {
                if (soundscape != this.soundscape)
                {
                    // While an override is active the new soundscape is only remembered, for
                    // ClearOverrideSoundscape to restore later.
                    if (hasOverrideSoundscape)
                    {
                        this.soundscape = soundscape;
                        return;
                    }

                    // This flips when the track will restart, so GetActiveSoundSource below returns
                    // the source that was inactive before.
                    if (!isPlayingTracks || currentTrack != soundscape.AmbientTrack)
                    {
                        isToggled = !isToggled;
                    }
                    if (soundscape.AmbientTrack)
                    {
                        var active = GetActiveSoundSource();
                        if (!isPlayingTracks || currentTrack != soundscape.AmbientTrack)
                        {
                            currentTrack = soundscape.AmbientTrack;
                            // With a positive crossfadeTime and no instant request the new track
                            // fades in on the newly active source; otherwise it starts at full
                            // ambient volume and the other source is stopped at once.
                            if (crossfadeTime > 0f && !instant)
                            {
                                StartCrossFade(soundscape.AmbientTrack, soundscape.AmbientVolume);
                            }
                            else
                            {
                                lastTargetVolume = soundscape.AmbientVolume;
                                currentVolume = soundscape.AmbientVolume;
                                targetVolume = soundscape.AmbientVolume;
                                active.SetVolumeModifier(currentVolume);
                                active.Play(soundscape.AmbientTrack);
                                GetInactiveSoundSource().Stop();
                            }
                        }
                        else if (targetVolume < 1f)
                        {
                            // The same track is already playing, so it is not restarted; only its
                            // volume is retargeted from currentVolume over crossfadeTime, and only
                            // when targetVolume is below 1.
                            lastTargetVolume = currentVolume;
                            targetVolume = soundscape.AmbientVolume;
                            fadeTimer = crossfadeTime;
                        }

                        isPlayingTracks = true;
                    }
                    else
                    {
                        // Without an ambient track the flag is cleared, but this method stops
                        // neither track source.
                        isPlayingTracks = false;
                    }

                    // Effect data is reloaded on every soundscape change, which restarts cooldowns
                    // and the wait timer.
                    SetAmbientFXData(soundscape);
                    isPlayingEffects = ambientFXCount > 0;
                }
            }
            else
            {
                isPlayingTracks = false;
                isPlayingEffects = false;
            }

            this.soundscape = soundscape;
        }

        public void SetOverrideSoundscape(Soundscape soundscape)
        {
            // The override takes over at once on the current active source, with no crossfade;
            // when it has no ambient track only the flag is set, and GetEffectSoundscape keeps
            // using the base soundscape's effects.
            overrideSoundscape = soundscape;
            hasOverrideSoundscape = true;
            if (soundscape.AmbientTrack)
            {
                var active = GetActiveSoundSource();
                currentTrack = soundscape.AmbientTrack;
                currentVolume = soundscape.AmbientVolume;
                active.SetVolumeModifier(currentVolume);
                active.Play(soundscape.AmbientTrack);
                GetInactiveSoundSource().Stop();
                // Cancels any fade in progress so Update does not overwrite the override's volume.
                fadeTimer = 0f;
                SetAmbientFXData(soundscape);
                isPlayingEffects = ambientFXCount > 0;
            }
        }

        public void ClearOverrideSoundscape()
        {
            // Restoring replays the base soundscape's track from the start on the active source
            // with no fade; without a base soundscape the active track and the effects stop.
            if (hasOverrideSoundscape)
            {
                if (soundscape)
                {
                    if (soundscape.AmbientTrack)
                    {
                        var active = GetActiveSoundSource();
                        currentTrack = soundscape.AmbientTrack;
                        currentVolume = soundscape.AmbientVolume;
                        active.SetVolumeModifier(currentVolume);
                        active.Play(soundscape.AmbientTrack);
                    }

                    SetAmbientFXData(soundscape);
                    isPlayingEffects = ambientFXCount > 0;
                }
                else
                {
                    GetActiveSoundSource().Stop();
                    isPlayingEffects = false;
                }
                hasOverrideSoundscape = false;
            }
        }


        private void SetAmbientFXData(Soundscape soundscape)
        {
            // Caps the count at maxAmbientFXCount and resets each play time to 0, so an effect
            // counts as ready once Time.time reaches its cooldown.
            ambientFXCount = Mathf.Min(soundscape.AmbientEffects.Length, maxAmbientFXCount);
            if (ambientFXCount > 0)
            {
                for (int i = 0; i < ambientFXCount; i++)
                {
                    ambientFXPlayTime[i] = 0f;
                }

                // Routes effects through the soundscape's mixer group and draws a fresh interval;
                // with no effects the previous waitTimer is kept.
                effectSource.SetOutputMixerGroup(soundscape.MixerGroup);
                waitTimer = soundscape.RandomInterval;
            }

            // A still-playing effect fades out over fadeOutTime, or over the new wait when that is
            // shorter.
            if (effectSource.IsPlaying)
            {
                effectSource.Stop(Mathf.Min(fadeOutTime, waitTimer));
            }
        }

        private void PlayAmbientEffect()
        {
            if (TryGetAmbientEffectIndex(out int ambientFXIndex))
            {
                var effect = GetEffectSoundscape().AmbientEffects[ambientFXIndex];
                // The effect is placed by passing the emitter position, the sampled radius and the
                // offset, clamped angle to MathHelper.ProjectYPlane, then raising the point by the
                // sampled height.
                float r = effect.RandomRadius;
                float angle = MathHelper.ClampAngle(effect.RandomAngle + globalOffset);
                float height = effect.RandomHeight;
                var ambientSound = effect.AmbientSound;

                var point = MathHelper.ProjectYPlane(tr.position, r, angle);
                point.y += height;

                sourceTr.position = point;
                // Propagating effects are marked to repropagate and, when the room listener
                // reports an active room, bound to that room.
                effectSource.SetPropagation(effect.Propagate);
                if (effect.Propagate)
                {
                    effectSource.SetRepropagate(true);
                    if (roomListener && roomListener.TryGetActiveRoom(out Room room))
                    {
                        effectSource.SetOverrideSoundRoom(room);
                    }
                }

                effectSource.SetSpatializeBlend(effect.SpatialBlend);
                effectSource.Attenuation = effect.Attenuation;
                // The audible range is set to twice the largest placement radius, so radiusMax 10
                // gives MaxRange 20.
                effectSource.MaxRange = effect.RadiusMax * 2f;
                effectSource.Play(ambientSound);

                // The recorded time and index feed the cooldown and no-repeat checks of the next
                // pick.
                ambientFXPlayTime[ambientFXIndex] = Time.time;
                lastPlayedIndex = ambientFXIndex;
            }
        }

        private bool TryGetAmbientEffectIndex(out int ambientFXIndex)
        {
            // Collects candidates into the reused list: an effect qualifies when its cooldown has
            // passed since it last played and, if more than one effect exists, it is not the last
            // played one. With three effects, last played 1, and effect 2 on a 10 s cooldown
            // played 4 s ago, only 0 remains.
            ambientFXList.Clear();
            for (int i = 0; i < ambientFXCount; i++)
            {
                if (ambientFXCount <= 1 || i != lastPlayedIndex)
                {
                    if (Time.time - ambientFXPlayTime[i] >= GetEffectSoundscape().AmbientEffects[i].Cooldown)
                    {
                        ambientFXList.Add(i);
                    }
                }
            }

            if (ambientFXList.Count > 0)
            {
                // One candidate is drawn from the list through MathHelper.RandomInt.
                ambientFXIndex = ambientFXList[MathHelper.RandomInt(0, ambientFXList.Count)];
                return true;
            }

            // Every effect is cooling down or excluded, so the caller plays nothing this round.
            ambientFXIndex = -1;
            return false;
        }

        private void StartCrossFade(SoundAsset track, float targetVolume)
        {
            // Callers flip isToggled first, so active here is the source that was idle: the new
            // track starts on it at volume 0 and Update raises it to targetVolume over
            // crossfadeTime.
            var active = GetActiveSoundSource();
            var source = GetInactiveSoundSource();

            lastTargetVolume = 0f;
            this.targetVolume = targetVolume;
            currentVolume = 0f;
            fadeTimer = crossfadeTime;
            active.SetVolumeModifier(currentVolume);
            active.Play(track);

            // The previously active source, now inactive, fades from its present modifier to 0
            // only if it is still playing.
            if (source.IsPlaying)
            {
                otherVolume = source.VolumeModifier;
                otherLastTargetVolume = otherVolume;
                otherTargetVolume = 0f;
            }
        }

        private SoundSource GetActiveSoundSource()
        {
            // The two getters always return opposite sources, so flipping isToggled swaps their
            // roles.
            return isToggled ? trackSourceAlt : trackSourceMain;
        }

        private SoundSource GetInactiveSoundSource()
        {
            return !isToggled ? trackSourceAlt : trackSourceMain;
        }

        private Soundscape GetEffectSoundscape()
        {
            // The override supplies effects only when it has an ambient track, the same condition
            // under which SetOverrideSoundscape loads its effect data.
            return hasOverrideSoundscape && overrideSoundscape && overrideSoundscape.AmbientTrack
                ? overrideSoundscape
                : soundscape;
        }
    }
}
