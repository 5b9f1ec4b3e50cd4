/*
 * Holds the designer-set data for the journal as a ScriptableObject asset: the window reference,
 * the section configs, the status-page conditions, the animation sequences, two text entries for
 * storing documents, and the open, close and store sounds. All of it is exposed read-only through
 * properties and index lookups.
 */
using System;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    [CreateAssetMenu(fileName = "Journal", menuName = "Player/Journal")]
    public class JournalConfig : ScriptableObject
    {
        [SerializeField] private JournalUI window;

        [Header("Sections")]
        [SerializeField] private JournalSectionConfig[] sections = Array.Empty<JournalSectionConfig>();

        [Header("UI")]
        [SerializeField] private StatusPage statusPage = new StatusPage();

        [Header("Animation")]
        [SerializeField] private AnimationVariables animation;

        [SerializeField]
        private TextEntryAsset storeDocumentPrompt;

        [SerializeField]
        private TextEntryAsset storeDocumentLogText;

        [Header("FX")]
        [SerializeField]
        private Sound.SoundAsset openSound;

        [SerializeField]
        private Sound.SoundAsset closeSound;

        [SerializeField]
        private Sound.SoundAsset storeSound;

        public int SectionCount => sections.Length;

        public JournalUI JournalWindow => window;

        public Sound.SoundAsset OpenSound => openSound;
        public Sound.SoundAsset CloseSound => closeSound;
        public Sound.SoundAsset StoreSound => storeSound;

        public TextEntryAsset StoreDocumentPrompt => storeDocumentPrompt;
        public TextEntryAsset StoreDocumentLogText => storeDocumentLogText;

        public AnimationVariables Animation => animation;

        public JournalSectionConfig[] Sections => sections;

        /// <summary>
        /// Returns false both for an index outside 0..Length-1 and for an in-range slot left empty
        /// in the inspector. For example, index 3 on a 3-element array sets section to null and
        /// returns false.
        /// </summary>
        public bool TryGetSection(int index, out JournalSectionConfig section)
        {
            if (index >= 0 && index < sections.Length)
            {
                section = sections[index];

                return section != null;
            }

            section = null;

            return false;
        }

        /// <summary>
        /// Reads the condition straight from the status page's array and always reports success, so
        /// the caller must pass an index below the conditions array's length.
        /// </summary>
        public bool TryGetStatusCondition(int index, out ConditionParams condition)
        {
            condition = statusPage.conditions[index];

            return true;
        }

        [Serializable]
        public class AnimationVariables
        {
            [SerializeField]
            private Elnevel.Animation.AnimationSequence[] sequences;

            public Elnevel.Animation.AnimationSequence[] Sequences => sequences;
        }

        /// <summary>
        /// Display data for one status-page condition: an id paired with a text colour and a
        /// background colour.
        /// </summary>
        [System.Serializable]
        public struct ConditionParams
        {
            public string id;

            public Color textColor;
            public Color backgroundColor;
        }

        [Serializable]
        public class StatusPage
        {
            public ConditionParams[] conditions;
        }
    }
}
