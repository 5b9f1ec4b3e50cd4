/*
 * Asset for a moving platform entity that holds its start, stop and motion loop sounds and its
 * carve flags; the three sound properties read from the nested SoundSettings bundle.
 */
using Elnevel.Physics;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "MovingPlatform", menuName = "Entity/Physics")]
    public class MovingPlatformConfig : EntityConfig
    {
        [System.Serializable]
        public class SoundSettings
        {
            [SerializeField]
            private SoundAsset motionLoopSound;

            [SerializeField]
            private SoundAsset startSound;

            [SerializeField]
            private SoundAsset stopSound;

            public SoundAsset MotionLoopSound => motionLoopSound;
            public SoundAsset StartSound => startSound;
            public SoundAsset StopSound => stopSound;
        }

        [Header("Sound")]
        [SerializeField]
        private SoundSettings sounds;

        [SerializeField]
        private SoundAsset startSound;

        [SerializeField]
        private SoundAsset stopSound;

        [SerializeField]
        private SoundAsset loopSound;

        /// <summary>
        /// Unlike the sound settings, carveFlags is a public field, so code can read and write it
        /// directly.
        /// </summary>
        [EnumMask]
        public MovingPlatformCarveFlags carveFlags;

        /// <summary>
        /// These properties read from the sounds bundle, not from the top-level sound fields
        /// declared above.
        /// </summary>
        public SoundAsset MotionLoopSound => sounds.MotionLoopSound;
        public SoundAsset StartSound => sounds.StartSound;
        public SoundAsset StopSound => sounds.StopSound;
    }
}
