/*
 * Holds a door's sound settings and turns door state into the sound to play. One-shot sounds are
 * chosen by move state, motion loops by direction with a shared loop as fallback, and each
 * direction has its own threshold value. Every lookup reads the one serialized SoundProperties
 * block, and the Try methods return false when no asset is set, so callers can skip playback.
 */
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Door", menuName = "Entity/Door/Door")]
    public class DoorConfig : EntityConfig
    {
        [Header("FX")]
        [SerializeField] private SoundProperties sounds;

        public bool AlwaysPlayMotionSound => sounds.AlwaysPlayMotion;
        public SoundAsset MotionLoopSound => sounds.MotionLoop;
        public SoundAsset ObstructedSound => sounds.Obstructed;

        public bool TryGetSound(Door.MoveStates moveState, out SoundAsset soundAsset)
        {
            // Each of the four move states maps to its own asset. Any other state yields null, so
            // the method returns false.
            soundAsset = moveState switch
            {
                Door.MoveStates.Opened  => sounds.OpenComplete,
                Door.MoveStates.Closed  => sounds.CloseComplete,
                Door.MoveStates.Opening => sounds.OpenStart,
                Door.MoveStates.Closing => sounds.CloseStart,
                _ => null
            };
            // An empty slot gives false just as an unmapped state does. For example, Opening with
            // no openStart assigned returns false.
            return soundAsset != null;
        }

        public float GetMotionSoundThreshold(bool open)
        {
            // Both values are limited to 0–1 in the Inspector. The open value defaults to 0 and
            // the close value to 1.
            return open ? sounds.OpenMotionThreshold : sounds.CloseMotionThreshold;
        }

        public bool TryGetMotionLoop(bool open, out SoundAsset soundAsset)
        {
            // A direction-specific loop wins over the shared MotionLoop. For example, closing with
            // no closeMotion but with motionLoop set returns motionLoop and true.
            bool found = false;
            // If the door is opening and openMotion is empty, the !open branch cannot match, so
            // the shared loop is tried next.
            if (open && sounds.OpenMotion)
            {
                soundAsset = sounds.OpenMotion;
                found = true;
            }
            else if (!open && sounds.CloseMotion)
            {
                soundAsset = sounds.CloseMotion;
                found = true;
            }
            else if (sounds.MotionLoop)
            {
                soundAsset = sounds.MotionLoop;
                found = true;
            }
            else
                soundAsset = null;
            return found;
        }

        [System.Serializable]
        public class SoundProperties
        {
            [SerializeField] private bool alwaysPlayMotion;
            [SerializeField] private SoundAsset motionLoop;
            [SerializeField, Range(0f, 1f)] private float openMotionThreshold;
            [SerializeField] private SoundAsset openStart;
            [SerializeField] private SoundAsset openMotion;
            [SerializeField] private SoundAsset openComplete;
            /// <summary>
            /// This is the only field with a non-zero default, so a new asset starts with the close
            /// threshold at 1 and the open threshold at 0.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float closeMotionThreshold = 1f;
            [SerializeField] private SoundAsset closeStart;
            [SerializeField] private SoundAsset closeMotion;
            [SerializeField] private SoundAsset closeComplete;
            [SerializeField] private SoundAsset obstructed;

            public bool AlwaysPlayMotion => alwaysPlayMotion;
            public SoundAsset MotionLoop => motionLoop;
            public float OpenMotionThreshold => openMotionThreshold;
            public SoundAsset OpenStart => openStart;
            public SoundAsset OpenMotion => openMotion;
            public SoundAsset OpenComplete => openComplete;
            public float CloseMotionThreshold => closeMotionThreshold;
            public SoundAsset CloseStart => closeStart;
            public SoundAsset CloseMotion => closeMotion;
            public SoundAsset CloseComplete => closeComplete;
            public SoundAsset Obstructed => obstructed;
        }
    }
}
