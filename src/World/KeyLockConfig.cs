using Elnevel.Entity;
using Elnevel.Sound;
using System;
using UnityEngine;

namespace Elnevel.World
{
    [CreateAssetMenu(fileName = "KeyLock", menuName = "Entity/World/Interaction/KeyLock")]
    public class KeyLockConfig : EntityConfig
    {
        /// <summary>
        /// KeyLock reads its sounds only from this group.
        /// </summary>
        [SerializeField] SoundProperties sounds;

        /// <summary>
        /// These top-level sound fields are not read by KeyLock, which plays sounds from the Sounds
        /// group instead.
        /// </summary>
        [Header("Sound")]
        [SerializeField] SoundAsset lockSound;
        [SerializeField] SoundAsset unlockSound;
        [SerializeField] SoundAsset unlockLoopSound;
        [SerializeField] SoundAsset failSound;

        public SoundProperties Sounds => sounds;

        /// <summary>
        /// Each sound may be left empty; KeyLock checks every one before playing and skips the ones
        /// that are unset.
        /// </summary>
        [Serializable]
        public class SoundProperties
        {
            /// <summary>
            /// The sound to play when the lock is locked.
            /// </summary>
            [SerializeField] SoundAsset lockSound;
            /// <summary>
            /// The sound to play when attempting to lock, but the lock attempt failed (skill check, missing item, etc).
            /// </summary>
            [SerializeField] SoundAsset lockFailSound;
            /// <summary>
            /// The sound to play when the lock is unlocked.
            /// </summary>
            [SerializeField] SoundAsset unlockSound;
            /// <summary>
            /// The sound to play when attempting to unlock, but the unlock attempt failed (skill check, missing item, etc).
            /// </summary>
            [SerializeField] SoundAsset unlockFailSound;
            /// <summary>
            /// The ambient/loop sound to play if the lock fails or is in any intermediate state while unlocking.
            /// </summary>
            [SerializeField] SoundAsset unlockLoopSound;

            public SoundAsset LockSound => lockSound;
            public SoundAsset LockFailSound => lockFailSound;
            public SoundAsset UnlockSound => unlockSound;
            public SoundAsset UnlockFailSound => unlockFailSound;
            public SoundAsset UnlockLoopSound => unlockLoopSound;
        }

        /// <summary>
        /// Can this key lock be relocked?
        /// </summary>
        public bool canRelock = true;
        /// <summary>
        /// Should the key be consumed?
        /// </summary>
        public bool consumeKeys;
        /// <summary>
        /// The amount of keys required to obtain proper access to this lock.
        /// Used for displaying counts for locks in the UI, and possible
        /// counting/validation in gameplay.
        /// </summary>
        public int requiredKeyCount = 1;
    }
}
