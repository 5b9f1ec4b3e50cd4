/*
 * Holds caption settings as an asset: the channel prefab, the default gradients for speaker names
 * and content, and a list of mode entries. TryGetModeConfig scans that list in order and returns
 * the first entry whose caption-mode flags and relationship flags both overlap the request. Entry
 * order therefore decides which entry wins when several match.
 */
using System;

using UnityEngine;
using Elnevel.AI;

using TMPro;

namespace Elnevel.Languages
{
    [CreateAssetMenu(fileName = "CaptionConfig", menuName = "Languages/Caption Config")]
    public class CaptionConfig : ScriptableObject
    {
        [SerializeField]
        private CaptionChannel channelPrefab;

        [SerializeField]
        private TMP_ColorGradient speakerNameGradient;

        [SerializeField]
        private TMP_ColorGradient speakerContentGradient;

        /// <summary>
        /// TryGetModeConfig checks these entries in array order, so an earlier entry shadows any
        /// later entry that matches the same flags.
        /// </summary>
        [SerializeField]
        private CaptionModeConfig[] modes;


        // Properties
        public CaptionChannel ChannelPrefab
        {
            get
            {
                return channelPrefab;
            }
        }

        public TMP_ColorGradient SpeakerNameGradient
        {
            get
            {
                return speakerNameGradient;
            }
        }

        /// <summary>
        /// The default colour of the speaker's content.
        /// </summary>
        public TMP_ColorGradient SpeakerContentGradient
        {
            get
            {
                return speakerContentGradient;
            }
        }


        // Public methods
        #region Public

        public bool TryGetModeConfig(CaptionMode captionMode, AIRelationType relationshipType, 
            out CaptionModeConfig config)
        {
            for(int i = 0; i < modes.Length; i++)
            {
                // Both tests are bitwise overlaps, not equality checks. An entry holding Dialogue
                // plus another mode matches a plain Dialogue request, and an entry whose mask is
                // zero never matches.
                if ((captionMode & modes[i].CaptionMode) != 0 && (relationshipType & modes[i].RelationshipType) != 0)
                {
                    config = modes[i];
                    return true;
                }
            }

            // Sets config to null and returns false when no entry overlaps, including when modes
            // is empty.
            config = null;
            return false;
        }

        #endregion


        // Internal classes
        #region Internal

        [Serializable]
        public class CaptionModeConfig
        {
            /// <summary>
            /// Each entry's captionMode and relationshipType are treated as sets of flags by the
            /// overlap test in TryGetModeConfig.
            /// </summary>
            [SerializeField, EnumMask]
            private CaptionMode captionMode;

            [SerializeField, EnumMask]
            private AIRelationType relationshipType;

            [SerializeField]
            private TMP_ColorGradient colorGradient;


            // Properties
            public CaptionMode CaptionMode
            {
                get
                {
                    return captionMode;
                }
            }

            public AIRelationType RelationshipType
            {
                get
                {
                    return relationshipType;
                }
            }

            public TMP_ColorGradient ColorGradient
            {
                get
                {
                    return colorGradient;
                }
            }
        }
        #endregion
    }
}
