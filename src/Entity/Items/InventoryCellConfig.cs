/*
 * Asset that maps each inventory cell state to a sprite and colour, read by the cells whenever
 * they change state or opacity.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    [CreateAssetMenu(fileName = "Inventory Cell Config", menuName = "Entity/Player/Components/Inventory Cell")]
    public class InventoryCellConfig : ScriptableObject
    {
        public StateSettings stateFX;

        /// <summary>
        /// Each known state returns its own entry. Any other value falls back to the empty entry
        /// rather than returning null, so callers can read color straight away, provided the entry
        /// itself was filled in.
        /// </summary>
        public StateFX GetStateFX(InventoryCellState state)
        {
            switch (state)
            {
                case InventoryCellState.Empty: return stateFX.empty;
                case InventoryCellState.Occupied: return stateFX.occupied;
                case InventoryCellState.Equipped: return stateFX.equipped;
                case InventoryCellState.Hover: return stateFX.hover;
                case InventoryCellState.Select: return stateFX.select;
                case InventoryCellState.Place: return stateFX.place;
                case InventoryCellState.Swap: return stateFX.swap;
                case InventoryCellState.Combine: return stateFX.combine;
                case InventoryCellState.Blocked: return stateFX.block;
                default: return stateFX.empty;
            }
        }

        /// <summary>
        /// Serializable, so Unity stores these entries inline in the asset and shows them in the
        /// inspector.
        /// </summary>
        [Serializable]
        public class StateSettings
        {
            public StateFX empty;
            public StateFX occupied;
            public StateFX equipped;
            public StateFX hover;
            public StateFX select;
            public StateFX place;
            public StateFX swap;
            public StateFX combine;
            public StateFX block;
        }

        /// <summary>
        /// The colour's alpha is the base that cells multiply by their opacity factors.
        /// </summary>
        [Serializable]
        public class StateFX
        {
            public Sprite sprite;
            public Color color;
        }
    }
}
