using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Using a bandage: its use effect gives back life and is used up.</summary>
    public class PlayerUseTests
    {
        [Fact]
        public void QuickUsingASpawnedBandageHeals()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();   // the way ahead is open there: the bandage lands within reach
            PlayerRig.Command("LIFE 50");
            // a fresh player has no case yet: the bandage is put down in front of him as a pickup
            Assert.Contains(PlayerRig.Command("SPAWN item_bandage"), l => l.Contains("spawned 1 of 'item_bandage'"));
            ItemPickup pickup = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), k => !k.HasVendor);   // not the shop's
            Game.Frames(10);
            Assert.True(p.Interact.HasSelection, "the bandage ahead is selected");

            Game.Console("!press Mouse1", 10);
            Assert.Equal(75, p.Health.LifeAmount);
            Assert.False(pickup.gameObject.activeSelf, "the bandage is used up");
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void DraggingABandageInTheOpenCaseMovesItToTheCellItIsLaidOn()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_bandage 3");
            Game.Console("!press Tab", 130);   // the case is set down in front of the player and opens
            Assert.Contains("[screen] window Storage Panel", Game.Look());
            Assert.True(p.Inventory.TryGetGrid("main", out InventoryGrid grid));
            Assert.True(grid.TryGetItemAtPoint(Vector2Int.zero, out InventoryItem bandage), "the bandages lie in the first cell");

            Game.Console("!drag Cell 0 Cell 13", 10);   // picked up, carried to row 1, column 5
            Game.Console("!click Cell 13", 10);                                           // and laid there
            Assert.Equal(new Vector2Int(5, 1), bandage.GridPosition);
            Assert.True(grid.TryGetItemAtPoint(new Vector2Int(5, 1), out InventoryItem there) && there == bandage);
            Assert.False(grid.TryGetItemAtPoint(Vector2Int.zero, out _), "its first cell is free");
            Game.Console("!press Tab", 60);
        }
    }
}
