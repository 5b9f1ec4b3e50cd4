/*
 * Fans calls out to a set of sound sources so they can be played, stopped or given a preset or
 * asset together. The working list is built on the first call that needs it, combining the
 * serialized array with every SoundSource found by GetComponentsInChildren. Later additions and
 * removals change only that list. Start applies the configured play preset when applyPreset is
 * set.
 */
namespace Elnevel.Sound
{
    using System.Collections.Generic;
    using UnityEngine;

    public class SoundSourceGroup : MonoBehaviour
    {
        [SerializeField] 
        private bool applyPreset;
        [SerializeField] 
        private SoundPlayPresets playPreset;
        [SerializeField] 
        private SoundSource[] soundSources;
        
        private List<SoundSource> soundSourceList;
        /// <summary>
        /// False until Initialize builds soundSourceList; every public method checks it first, so
        /// calls made before Start still find a list.
        /// </summary>
        private bool HasInitialized { get; set; }
        
        private void Initialize()
        {
            // A new list replaces any existing one, so this must run once; the HasInitialized
            // checks ensure that.
            soundSourceList = new List<SoundSource>();

            int count = soundSources.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList.Add(soundSources[i]);
                }
            }

            // GetComponentsInChildren also includes this GameObject; a source that is both in the
            // array and found here is added twice and receives each call twice.
            SoundSource[] children = GetComponentsInChildren<SoundSource>();
            count = children != null ? children.Length : 0;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList.Add(children[i]);
                }
            }

            HasInitialized = true;
        }

        private void Start()
        {
            if (applyPreset)
            {
                SetPlayPreset(playPreset);
            }
        }

        public void AddSoundSource(SoundSource soundSource)
        {
            if (soundSource == null)
            {
                return;
            }
            
            // The list must exist before Add, and initializing first keeps the added source from
            // being lost to a later rebuild.
            if (!HasInitialized)
            {
                Initialize();
            }
            
            soundSourceList.Add(soundSource);
        }

        public void RemoveSoundSource(SoundSource soundSource)
        {
            if (soundSource == null)
            {
                return;
            }
            
            if (!HasInitialized)
            {
                Initialize();
            }

            // Remove drops only the first match, so a source listed twice stays once.
            if (soundSourceList.Contains(soundSource))
            {
                soundSourceList.Remove(soundSource);
            }
        }

        public void SetPlayPreset(SoundPlayPresets preset)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            
            int count = soundSourceList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList[i].SetPlayPreset(preset);
                }
            }
        }

        public void SetSoundAsset(SoundAsset soundAsset)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            
            int count = soundSourceList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList[i].SetSoundAsset(soundAsset);
                }
            }
        }

        public void Play()
        {
            // Uses the group's own GameObject as the instigator.
            Play(gameObject);
        }

        public void Play(GameObject instigator)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            
            int count = soundSourceList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList[i].Play(instigator);
                }
            }
        }

        public void Stop()
        {
            // The parameterless stop is instant.
            Stop(true);
        }
        
        public void Stop(bool instant)
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            int count = soundSourceList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    soundSourceList[i].Stop(instant);
                }
            }
        }
    }
}
