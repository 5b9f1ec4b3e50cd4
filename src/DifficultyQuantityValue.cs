/*
 * Pairs a configured quantity with a loaded quantity and defines ordering operators over the pair.
 * The constructor leaves the loaded count at 0, and in the shown code only serialization sets it
 * to anything else.
 */
using UnityEngine;

namespace Elnevel
{
    [System.Serializable]
    public struct DifficultyQuantityValue
    {
        [SerializeField] private int quantity;
        [SerializeField] private int loadedQuantity;

        public DifficultyQuantityValue(int quantity)
        {
            this.quantity = quantity;
            loadedQuantity = 0;
        }

        public int Quantity => quantity;

        public int LoadedQuantity => loadedQuantity;

        /// <summary>
        /// Quantity is compared first, and LoadedQuantity decides only when that test fails. For v1
        /// (3, loaded 5) and v2 (4, loaded 2), 3 &gt; 4 fails and then 5 &gt; 2 makes v1 &gt; v2
        /// true, while v1 &lt; v2 is also true because 3 &lt; 4.
        /// </summary>
        public static bool operator >(DifficultyQuantityValue v1, DifficultyQuantityValue v2)
        {
            if (v1.Quantity > v2.Quantity) return true;
            else
            {
                return v1.LoadedQuantity > v2.LoadedQuantity;
            }
        }
        public static bool operator >=(DifficultyQuantityValue v1, DifficultyQuantityValue v2)
        {
            if (v1.Quantity >= v2.Quantity) return true;
            else
            {
                return v1.LoadedQuantity >= v2.LoadedQuantity;
            }
        }
        public static bool operator <(DifficultyQuantityValue v1, DifficultyQuantityValue v2)
        {
            if (v1.Quantity < v2.Quantity) return true;
            else
            {
                return v1.LoadedQuantity < v2.LoadedQuantity;
            }
        }
        public static bool operator <=(DifficultyQuantityValue v1, DifficultyQuantityValue v2)
        {
            if (v1.Quantity <= v2.Quantity) return true;
            else
            {
                return v1.LoadedQuantity <= v2.LoadedQuantity;
            }
        }
    }
}
