/*
 * ScriptableObject asset describing a journal section by its id, flags and tab index, the pages it
 * shows, and nested section configs that form a tree of sub-sections. Each page names its index, a
 * header and the panel ids shown on it, all edited through the nested serializable types in the
 * inspector.
 */
using System;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    [CreateAssetMenu(fileName = "JournalSectionConfig", menuName = "UI/Journal/Section Config")]
    public class JournalSectionConfig: ScriptableObject
    {
        [SerializeField] private string sectionId;
        [SerializeField] private JournalSectionFlags sectionFlags;
        [SerializeField] private int tabIndex;
        [SerializeField] private PageSettings[] pages;
        [SerializeField] private JournalSectionConfig[] subSections;

        public string SectionId => sectionId;
        public JournalSectionFlags SectionFlags => sectionFlags;
        public int TabIndex => tabIndex;
        /// <summary>
        /// Counts read the serialized arrays directly, so they match the lengths set on the asset.
        /// </summary>
        public int PageCount => pages.Length;
        public PageSettings[] Pages => pages;
        public int SubSectionCount => subSections.Length;
        public JournalSectionConfig[] SubSections => subSections;

        [Serializable]
        public class PageSettings
        {
            [SerializeField] private int pageIndex;
            [SerializeField] private HeaderSettings header;
            [SerializeField] private string[] panelIds;

            public int PageIndex => pageIndex;
            public HeaderSettings Header => header;
            public string[] PanelIds => panelIds;
        }

        [Serializable]
        public class HeaderSettings
        {
            [SerializeField] private string headerId;
            [SerializeField] private Vector3 positionOffset;
            
            public string HeaderId => headerId;
        }

        [Serializable]
        public class PanelSettings
        {
            [SerializeField] private string panelId;

            public string PanelId => panelId;
        }
    }
}
