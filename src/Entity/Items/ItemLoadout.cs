/*
 * Wraps a serialized array of loadout entries for embedding in other objects.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
    [System.Serializable]
    public class ItemLoadout
    {
        [SerializeField]
        private ItemLoadoutEntry[] entries;

        public int EntryCount { get { return entries.Length; } }

        public ItemLoadoutEntry GetEntry(int index)
        {
            // Index must lie between 0 and EntryCount - 1, or the array access throws.
            return entries[index];
        }
    }
}
