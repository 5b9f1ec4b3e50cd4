/*
 * Adds two things to the entity sound component for the player: saving and restoring the music
 * manager's state, and damage sounds. It registers with the save system under the "sounds" id when
 * the entity initializes and removes itself before destruction. On save it captures the track id,
 * loop, pause, block, time and priority, and on load it replays or stops the track before
 * restoring the block and pause state. Damage sounds are looked up in an ActorSoundLibrary and
 * played on the Vocal channel.
 */
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Players
{
    public class PlayerSounds : EntitySound, ISaveComponent
    {
        /// <summary>
        /// Snapshot of the music state that SaveData returns and LoadData casts back.
        /// </summary>
        private struct StateData
        {
            public bool music;
            public string musicTrack;
            public bool musicLoop;
            public bool musicPaused;
            public bool musicBlocked;
            public float musicTime;
            public int musicPriority;
        }
        #region Save

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        private const string loadID = "sounds";
        public string LoadID => loadID;
        public bool ShouldSave => true;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            return new StateData()
            {
                music = MusicManager.IsPlaying,
                musicTrack = MusicManager.GetSaveTrackId(),
                musicLoop = MusicManager.IsLooping,
                musicPaused = MusicManager.IsPaused,
                musicBlocked = MusicManager.IsBlocked,
                musicTime = MusicManager.TrackTime,
                musicPriority = MusicManager.TrackPriority
            };
        }

        public void LoadData(object dataIn)
        {
            try
            {
                // Any exception, whether from a payload that isn't StateData or from the music
                // calls, is caught and discarded, and the remaining restore steps are skipped.
                StateData data = (StateData)dataIn;
                if (data.music)
                    MusicManager.PlayTrack(data.musicTrack, data.musicLoop, data.musicTime, data.musicPriority);
                else
                    MusicManager.StopTrack(true);

                // Block and pause are applied after the play or stop call, so a restored pause
                // affects the track that was just started.
                MusicManager.SetBlocked(data.musicBlocked, false);
                MusicManager.SetPaused(data.musicPaused);
            }
            catch { }
        }

        #endregion

        private PlayerEntity PlayerEntity => entityBehaviour as PlayerEntity;
        private MusicManager MusicManager => GameManager.MusicManager;

        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();
            // Registration is tied to the owning entity rather than to this component's
            // GameObject.
            SaveLoadManager.AddSaveComponent(entityBehaviour, this);
        }

        public override bool TryPlayDamageSound(DamageEventInfo damageEvent)
        {
            // Returns false when there is no active library, the library is not an
            // ActorSoundLibrary, or it has no asset for this event.
            bool success = false;
            if (TryGetActiveLibrary(out EntitySoundLibrary soundLibrary))
            {
                if(soundLibrary is ActorSoundLibrary library)
                {
                    if(library.TryGetDamageSoundAsset(damageEvent, out SoundAsset soundAsset))
                    {
                        PlaySound(soundAsset, EntitySoundChannels.Vocal, damageEvent.instigator);
                        success = true;
                    }
                }
            }
            return success;
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
