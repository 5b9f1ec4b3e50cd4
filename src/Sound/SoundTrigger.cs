/*
 * Plays the assigned SoundSource when OnTrigger is invoked, and does nothing when no source is
 * assigned.
 */
namespace Elnevel.Sound
{
    using UnityEngine;
    using Elnevel.Extensions;

    public class SoundTrigger : MonoBehaviour
    {
        // Music
        public bool playAmbience = false;
        public AmbientTracks ambience;

        public bool playMusic = false;
        public MusicPreset music;

        public SoundSource source;

        public void OnTrigger()
        {
            var player = GameManager.Player;

            if (source)
            {
                source.Play();
            }
        }
    }
}
