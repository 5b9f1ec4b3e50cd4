/*
 * Plays music for a linked AI entity based on its state. While playing, each update checks whether
 * the entity has a target and whether it is enraged. It switches between the idle, combat and
 * enraged tracks only when that choice changes. Play starts these checks and wakes the component,
 * and Stop ends them and lets it sleep. The entity is looked up lazily, and its death event can
 * stop the music. Only the playing flag is saved, so a load restarts the checks and picks the
 * track from the entity's state at that time.
 */
using System;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Sound;
using Elnevel.Entity.AI;
using Elnevel.Saving;

namespace Elnevel.AI
{
    /// <summary>
    /// Plays an idle, combat or enraged music track for a linked AI entity depending on its current state.
    /// </summary>
    public class AIMusicTrigger : GameLoopComponent, ISaveComponent
    {
        [SerializeField] private bool startPlaying;
        [SerializeField] private AIEntityLink entityLink;
        [SerializeField] private SoundAsset idleMusicAsset;
        [SerializeField] private SoundAsset combatMusicAsset;
        [SerializeField] private SoundAsset enragedMusicAsset;
        [SerializeField] private bool stopMusicOnDeath = true;

        private bool isPlaying;
        /// <summary>
        /// Track last handed to the music manager; None means no track from this component is known
        /// to be playing. TryStopMusic compares against it, so it must stay set until the music is
        /// stopped.
        /// </summary>
        private PhaseTracks currentTrack;
        /// <summary>
        /// Track chosen but not yet started. If its asset is unassigned it stays pending, and
        /// TrySetMusic retries it on every update.
        /// </summary>
        private PhaseTracks nextTrack;
        private bool playedIdleMusic;
        private bool playedCombatMusic;
        private bool playedEnrageMusic;

        private const string loadID = "ai_music";

        private bool HasFoundEntity { get; set; }

        public string LoadID { get { return loadID; } }

        /// <summary>
        /// A stopped trigger writes no save entry.
        /// </summary>
        public bool ShouldSave { get { return isPlaying; } }

        public SaveVersion SaveVersion { get { return saveVersion; } }

        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public object SaveData()
        {
            StateData data = new StateData
            {
                playing = isPlaying
            };

            return data;
        }

        public void LoadData(object dataIn)
        {
            // Resuming goes through Play, which works out the track from the entity's current
            // state rather than restoring a saved track.
            StateData data = (StateData)dataIn;
            if(data.playing)
            {
                Play();
            }
        }

        protected override void OnInitialize()
        {
            // The entity may not be linked yet at initialization; TrySetMusic keeps retrying the
            // lookup until it succeeds.
            HasFoundEntity = TryFindEntity();
            SaveLoadManager.AddSaveComponent(gameObject, this);
        }

        private void Start()
        {
            if(startPlaying)
            {
                Play();
            }
        }

        private bool TryFindEntity()
        {
            if(entityLink && entityLink.HasEntity)
            {
                // A missing health component still counts as found; only the death hook is
                // skipped.
                if(entityLink.AIEntity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                {
                    health.OnKilled += OnEntityKilled;
                }

                return true;
            }

            return false;
        }

        protected override void OnUpdate(float deltaTime)
        {
            if(isPlaying)
            {
                TrySetMusic();
            }
        }

        protected override bool ShouldSleep()
        {
            // Sleeps only while stopped, so OnUpdate keeps checking the entity for as long as
            // music is active.
            if (isPlaying)
            {
                return false;
            }

            return true;
        }

        public void Play()
        {
            // Repeated calls do not wake the component again or choose the track again.
            if(isPlaying) 
                return;

            // Picks and starts the first track at once instead of waiting for the next update.
            TrySetMusic();
            isPlaying = true;
            Wake();
        }

        public void Stop()
        {
            // Must run before currentTrack and isPlaying are cleared, because TryStopMusic needs
            // both to recognise its own track.
            TryStopMusic();
            currentTrack = PhaseTracks.None;
            isPlaying = false;
            TrySleep();
        }

        private void TrySetMusic()
        {
            if(!HasFoundEntity)
            {
                HasFoundEntity = TryFindEntity();
            }

            if(HasFoundEntity)
            {
                AIEntity aiEntity = entityLink.AIEntity;

                //Decide which track we should be playing based on what action we're doing.
                //in combat? use the appropriate music, otherwise go to idle.
                if(!HasValidTarget(aiEntity))
                {
                    nextTrack = PhaseTracks.Idle;
                }
                else if (aiEntity.HasComponent(AIComponentFlags.Combat))
                {
                    if (aiEntity.Combat.IsEnraged)
                    {
                        nextTrack = PhaseTracks.Enraged;
                    }
                    else
                    {
                        nextTrack = PhaseTracks.Combat;
                    }
                }
            }

            // Example: the current track is Combat and the entity becomes enraged, so nextTrack is
            // Enraged, which differs. The enraged asset's id is played and nextTrack resets to
            // None. With a target but no combat component, nextTrack keeps its previous value and
            // nothing changes.
            if (nextTrack != PhaseTracks.None && nextTrack != currentTrack)
            {
                if(TryGetMusicId(nextTrack, out string id))
                {
                    GameManager.MusicManager.PlayTrack(id);
                    currentTrack = nextTrack;
                    nextTrack = PhaseTracks.None;
                }
            }
        }

        private bool HasValidTarget(AIEntity aiEntity)
        {
            // True only when the entity has a targeting component, has a target, and
            // HasNonPlayerTarget is false.
            bool hasValidTarget = false;

            if (aiEntity.HasComponent(AIComponentFlags.Targeting))
            {
                if (aiEntity.Targeting.HasTarget)
                {
                    if (!aiEntity.Targeting.HasNonPlayerTarget)
                    {
                        hasValidTarget = true;
                    }
                }
            }

            return hasValidTarget;
        }

        private bool TryGetMusicId(PhaseTracks track, out string assetId)
        {
            bool foundId = false;
            // None, or a track whose asset is unassigned, returns false with an empty id.
            assetId = string.Empty;

            //Convert the enum to the appropriate sound asset.
            SoundAsset musicAsset = track switch
            {
                PhaseTracks.Idle => idleMusicAsset,
                PhaseTracks.Combat => combatMusicAsset,
                PhaseTracks.Enraged => enragedMusicAsset,
                _ => null
            };

            if (musicAsset != null)
            {
                assetId = musicAsset.AssetId;
                foundId = true;
            }

            return foundId;
        }

        private void TryStopMusic()
        {
            if(isPlaying && GameManager.MusicManager)
            {
                // Stops only when the manager is playing this trigger's current asset, so music
                // started elsewhere is left alone. The ids are compared ignoring case under the
                // current culture.
                if(ContainsAssetId(GameManager.MusicManager.TrackId))
                {
                    GameManager.MusicManager.StopTrack();
                    // isPlaying is cleared only when the track was actually stopped here;
                    // otherwise updates continue.
                    isPlaying = false;
                }
            }
        }

        private bool ContainsAssetId(string assetId)
        {
            if (TryGetMusicId(currentTrack, out string id))
            {
                if(SameString(assetId, id))
                {
                    return true;
                }
            }

            return false;
        }

        private bool SameString(string a, string b)
        {
            return a.Equals(b, StringComparison.CurrentCultureIgnoreCase);
        }

        private void OnEntityKilled(DamageEventInfo damageInfo)
        {
            if(stopMusicOnDeath)
            {
                TryStopMusic();
            }
        }

        protected override void OnPreDestroy()
        {
            TryStopMusic();

            // Unsubscribes only if the lookup succeeded, which matches where TryFindEntity
            // subscribed.
            if (HasFoundEntity && entityLink.HasEntity)
            {
                if (entityLink.AIEntity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                {
                    health.OnKilled -= OnEntityKilled;
                }
            }

            // Pairs with the AddSaveComponent call in OnInitialize.
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        private enum PhaseTracks
        {
            /// <summary>
            /// Zero is the default value and means no track is chosen or current.
            /// </summary>
            None = 0,
            Idle,
            Combat,
            Enraged
        }

        [Serializable]
        private struct StateData
        {
            public bool playing;
        }
    }
}
