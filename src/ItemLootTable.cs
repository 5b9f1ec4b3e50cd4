/*
 * Configures a loot item with two quantity ranges and a per-difficulty spawn chance, and rolls
 * quantities from them.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "LootTable", menuName = "Configs/Loot Table", order = 40)]
    public class ItemLootTable : ScriptableObject
    {
        [SerializeField] private InventoryItemConfig item;

        [SerializeField] private int quantityMin;
        [SerializeField] private int quantityMax;

        [SerializeField] private int loadedQuantityMin;
        [SerializeField] private int loadedQuantityMax;

        [SerializeField, Range(0, 100)]
        [Tooltip("% based chance of the item spawning per difficulty.")]
        private int[] difficultySpawnChances = new int[5] { 100, 100, 100, 100, 100 };

        public InventoryItemConfig ItemType => item;

        /// <summary>
        /// Rolls a random quantity of units for the 
        /// loot item and return the rolled quantity.
        /// </summary>
        public int RollQuantity()
        {
            // The difficulty level indexes difficultySpawnChances, so it must be below the array
            // length, which is five by default.
            var diffLevel = (int)GameManager.DifficultySettings.DifficultyLevel;
            var itemRollValue = MathHelper.RandomInt(0, 100, incRangeMax: true);
            // A roll at or under the chance passes: with a chance of 30, a roll of 25 passes and a
            // roll of 45 fails.
            var canSpawn = itemRollValue <= difficultySpawnChances[diffLevel];
            
            // A failed roll still yields quantityMin, not zero.
            return canSpawn ? MathHelper.RandomInt(quantityMin, quantityMax, incRangeMax: true) : quantityMin;
        }

        /// <summary>
        /// Makes the same spawn roll as RollQuantity, but picks from the loaded range and falls
        /// back to loadedQuantityMin.
        /// </summary>
        public int RollLoadedQuantity()
        {
            var diffLevel = (int)GameManager.DifficultySettings.DifficultyLevel;
            var itemRollValue = MathHelper.RandomInt(0, 100, incRangeMax: true);
            var canSpawn = itemRollValue <= difficultySpawnChances[diffLevel];

            return canSpawn ? MathHelper.RandomInt(loadedQuantityMin, loadedQuantityMax, incRangeMax: true) : loadedQuantityMin;
        }
    }
}
