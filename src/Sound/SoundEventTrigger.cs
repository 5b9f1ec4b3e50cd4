/*
 * Inspector-wired component whose Play asks the target SoundSource to play the assigned
 * SoundAsset, and does nothing if either reference is unassigned or destroyed.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    public class SoundEventTrigger : MonoBehaviour
    {
        [SerializeField]
        private SoundSource targetSource;
        [SerializeField]
        private SoundAsset soundAsset;


        public void Play()
        {
            if (targetSource && soundAsset)
            {
                targetSource.Play(soundAsset);
            }
        }
    }
}
