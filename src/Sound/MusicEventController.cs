/*
 * Forwards inspector-set music commands to the game's MusicManager. Play either starts the
 * configured track with its loop flag, start time and priority, or hands off to Stop. SetBlocking
 * sends a counted block request.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    public class MusicEventController : MonoBehaviour
    {
        public enum MusicEventActions { Play, Stop }
        [SerializeField] MusicEventActions action;
        [SerializeField] string trackId;
        [SerializeField] bool looping = true;
        [SerializeField] float playbackTime;
        [SerializeField] int priority;
        [SerializeField] int fadeOutTime = -1;

        MusicManager MusicManager { get { return GameManager.MusicManager; } }

        public void Play()
        {
            switch (action)
            {
                case MusicEventActions.Play:
                    MusicManager.PlayTrack(trackId, looping, playbackTime, priority);
                    break;
                case MusicEventActions.Stop:
                    Stop();
                    break;
                default:
                    break;
            }
        }

        public void SetBlocking(bool block)
        {
            MusicManager.SetBlocked(block, true);
        }

        public void Stop()
        {
            // A fadeOutTime of zero or below, including the default -1, uses the manager's default
            // fade; only positive values override it.
            if (fadeOutTime > 0)
                MusicManager.StopTrack(false, fadeOutTime);
            else
                MusicManager.StopTrack();
        }
    }
}
