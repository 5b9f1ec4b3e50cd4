/*
 * Names an item by its group and its index in that group, plus a key string for items of the Keys
 * group; the == and != operators decide equality from these fields.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public struct ItemID
    {
        public ItemGroups group;
        public int groupIndex;
        public string keyID;

        public ItemID(ItemGroups group, int groupIndex)
        {
            this.group = group;
            this.groupIndex = groupIndex;
            this.keyID = string.Empty;
        }

        public ItemID(ItemGroups group, int groupIndex, string keyID)
        {
            this.group = group;
            this.groupIndex = groupIndex;
            this.keyID = keyID;
        }

        /// <summary>
        /// An ID is valid unless its group is None or its index is -1, so other negative indexes
        /// still pass.
        /// </summary>
        public bool IsValid => group != ItemGroups.None && groupIndex != -1;

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
        public bool Equals(ItemID id)
        {
            if (GetType() != id.GetType())
            {
                return false;
            }
            else
            {
                return this == id;
            }
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public static bool operator == (ItemID a, ItemID b)
        {
            if(a.group != b.group || a.groupIndex != b.groupIndex)
            {
                return false;
            }

            // keyID counts only for the Keys group: two Keys IDs with the same group and index but
            // different keyID values are unequal, while other groups ignore keyID.
            if(a.group == ItemGroups.Keys)
            {
                if(a.keyID != b.keyID)
                {
                    return false;
                }
            }

            return true;
        }
        public static bool operator != (ItemID a, ItemID b)
        {
            return !(a == b);
        }
    }
}
