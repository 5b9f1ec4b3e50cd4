/*
 * Serializable page description holding the page index, the localization id and index of its
 * header, and the ids of the panels placed on that page.
 */
using System;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    [Serializable]
    public class JournalPageProperty
    {
        [SerializeField] private int pageIndex;
        
        [Header("Header")]
        [SerializeField] private string headerTextId;
        [SerializeField] private int headerIndex;

        [Header("Panels")]
        [SerializeField] private string[] panelIds;

        public int PageIndex => pageIndex;
        public string HeaderTextId => headerTextId;
        public int HeaderIndex => headerIndex;
    }
}
