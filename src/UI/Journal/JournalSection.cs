/*
 * Runtime state of one journal section built from its JournalSectionConfig. It holds flags, a tab
 * index and optional parent and child section ids set after construction, and its sub-section
 * flags accumulate as a bitmask.
 */
namespace Elnevel.UI.Journal
{
    public class JournalSection
    {
        private readonly JournalSectionConfig config;

        private int sectionIndex;
        private JournalSectionFlags sectionFlags;
        private JournalSectionFlags subSectionFlags;
        private int tabIndex;
        private string childSectionId;
        private string parentSectionId;
        
        public JournalSection(JournalSectionConfig config, int sectionIndex, JournalSectionFlags sectionFlags)
        {
            this.config = config;
            this.sectionIndex = sectionIndex;
            this.sectionFlags = sectionFlags;
        }

        public string SectionId => config.SectionId;
        public JournalSectionFlags SectionFlags => sectionFlags;
        public JournalSectionConfig Config => config;
        public int TabIndex => tabIndex;
        public bool HasChildSection { get; private set; }
        public string ChildSectionId => childSectionId;
        public bool HasParentSection { get; private set; }
        public string ParentSectionId => parentSectionId;

        public void SetSectionFlags(JournalSectionFlags flags)
        {
            sectionFlags = flags;
        }
        
        /// <summary>
        /// True when any bit of flags is also set in the sub-section flags, not only when all are;
        /// with sub-section bits 0101, a query of 0011 is true because bit 0 is shared.
        /// </summary>
        public bool HasSubSectionFlags(JournalSectionFlags flags)
        {
            return (subSectionFlags & flags) != 0;
        }

        public void AddSubSectionFlags(JournalSectionFlags flags)
        {
            // Bits are OR-ed in and never cleared here, so repeated calls only add flags.
            subSectionFlags |= flags;
        }

        public void SetTabIndex(int index)
        {
            tabIndex = index;
        }

        public void SetChildSectionId(string id)
        {
            childSectionId = id;
            // A null or empty id clears HasChildSection, as for the parent id below.
            HasChildSection = !string.IsNullOrEmpty(id);
        }

        public void SetParentSectionId(string id)
        {
            parentSectionId = id;
            HasParentSection = !string.IsNullOrEmpty(id);
        }
    }
}
