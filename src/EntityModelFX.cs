/*
 * Holds the inspector settings for one model effect: a VFX system, bone attachment, playback
 * option, speed and delay, an optional sound asset with source index, and flags for playing on the
 * model or ignoring the player. Every field is exposed read-only. The string id is turned into a
 * PropertyName only on the first read of FXId and cached for later reads.
 */
using System;
using UnityEngine;
using Elnevel.Sound;
using Elnevel.VFX;

namespace Elnevel
{
    namespace Entity
    {
        [Serializable]
        public class EntityModelFX
        {
            [SerializeField]
            private string fxId;
            [SerializeField]
            private VFXSystem fxSystem;
            [SerializeField]
            private EntityBoneAttachParams attachment;
            [SerializeField]
            private FXPlaybackOptions playbackOption = FXPlaybackOptions.Play;
            [SerializeField]
            private bool playOnModel;
            [SerializeField]
            private EntityModelFXIdType modelFXIdType;
            [SerializeField]
            private int modelIndex;
            [SerializeField]
            private float speed = 1.0f;
            [SerializeField]
            private float delay;
            [SerializeField]
            private bool ignorePlayer;
            [Header("SFX")]
            [SerializeField]
            private SoundAsset soundAsset;
            [SerializeField]
            private int soundSourceIndex;

            /// <summary>
            /// Marks that fxPropertyId has been built; it is not serialized, so it starts false on
            /// every instance.
            /// </summary>
            private bool HasFXId { get; set; }

            private PropertyName fxPropertyId;

            public PropertyName FXId => GetFXId();
            public VFXSystem FXSystem => fxSystem;
            public SoundAsset SoundAsset => soundAsset;
            public EntityBoneAttachParams Attachment => attachment;
            public FXPlaybackOptions PlaybackOption => playbackOption;
            public EntityModelFXIdType ModelFXIdType => modelFXIdType;
            public bool PlayOnModel => playOnModel;
            public bool IgnorePlayer => ignorePlayer;
            public int ModelIndex => modelIndex;
            public float Delay => delay;
            public float Speed => speed;
            public int SoundSourceIndex => soundSourceIndex;

            /// <summary>
            /// Builds the PropertyName from fxId on the first call only, then returns the cached
            /// value so later lookups skip the conversion.
            /// </summary>
            private PropertyName GetFXId()
            {
                if (!HasFXId)
                {
                    fxPropertyId = new PropertyName(fxId);
                    HasFXId = true;
                }

                return fxPropertyId;
            }

            public enum EntityModelFXIdType
            {
                Index,
                Id,
            }
        }
    }
}
