/*
 * Inspector-editable pairing of a section config with the flags and tab id used when that section
 * is placed in the journal.
 */
using System;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    [Serializable]
    public class JournalSectionProperty
    {
        [SerializeField] private JournalSectionConfig config;
        [SerializeField] private JournalSectionFlags sectionFlags;
        [SerializeField] private string tabId;

        public JournalSectionConfig Config => config;
        public JournalSectionFlags SectionFlags => sectionFlags;
        public string TabId => tabId;
    }
}
