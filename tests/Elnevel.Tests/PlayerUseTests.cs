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
            ItemPickup pickup = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), k => !k.HasVendor && k.ItemType.EntityId == "item_bandage");   // not the shop's
            Game.Frames(40);   // it falls to the floor ahead
            Game.Console("!mouse 0 -45 20", 10);
            Assert.True(p.Interact.HasSelection, "the bandage ahead is selected");

            Game.Console("!press Mouse1", 10);
            Assert.Equal(75, p.Health.LifeAmount);
            Assert.False(pickup.gameObject.activeSelf, "the bandage is used up");
            PlayerRig.Command("NOTARGET 0");
        }

        /// <summary>
        /// Tab sets the case down in front of the player and opens it; the pointer is put on the case
        /// while it lands, as a hand would rest there (at a screen edge the open case's view scrolls).
        /// </summary>
        private static void OpenCase()
        {
            Game.Console("!press Tab", 40);
            Game.Console("!click Luggage(Clone)", 90);
        }

        [Fact]
        public void UsingABandageFromTheOpenCaseHealsAndTakesOneFromTheStack()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_bandage 3");
            PlayerRig.Command("LIFE 50");
            PlayerRig.Command("NOTARGET 1");   // the guard would break the case open
            OpenCase();
            Assert.True(p.Inventory.TryGetGrid("main", out InventoryGrid grid));
            Assert.True(grid.TryGetItemAtPoint(Vector2Int.zero, out InventoryItem bandage));

            Game.Console("!click Cell 0 right", 10);   // the bandage's actions open on their first row
            Assert.Contains("[screen] window Item Action Window(Clone)", Game.Look());
            Game.Console("!press S", 3);                // down to Use
            Game.Console("!press F", 10);
            Assert.Equal(75, p.Health.LifeAmount);
            Assert.Equal(2, bandage.Quantity);
            Game.Console("!press Tab", 60);
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void DraggingABandageInTheOpenCaseMovesItToTheCellItIsLaidOn()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_bandage 3");
            PlayerRig.Command("NOTARGET 1");
            OpenCase();
            Assert.Contains("[screen] window Storage Panel", Game.Look());
            Assert.True(p.Inventory.TryGetGrid("main", out InventoryGrid grid));
            Assert.True(grid.TryGetItemAtPoint(Vector2Int.zero, out InventoryItem bandage), "the bandages lie in the first cell");

            Game.Console("!drag Cell 0 Cell 13", 10);   // picked up, carried to row 1, column 5
            Game.Console("!click Cell 13", 10);                                           // and laid there
            Assert.Equal(new Vector2Int(5, 1), bandage.GridPosition);
            Assert.True(grid.TryGetItemAtPoint(new Vector2Int(5, 1), out InventoryItem there) && there == bandage);
            Assert.False(grid.TryGetItemAtPoint(Vector2Int.zero, out _), "its first cell is free");
            Game.Console("!press Tab", 60);
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void ClosingTheCaseWithAStackHeldDropsItAsABandageThatFallsWithoutFault()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.LogCallback logged = (text, trace, type) => { if (type == LogType.Exception) exceptions.Add(text); };
            Application.logMessageReceived += logged;
            try
            {
                PlayerRig.Start();
                PlayerRig.Command("GIVE item_bandage 3");
                PlayerRig.Command("NOTARGET 1");
                OpenCase();
                Game.Console("!drag Cell 0 Cell 13", 10);   // the stack is picked up and held
                Game.Console("!press Tab", 90);              // the case is closed with it in hand
                ItemPickup dropped = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), k => !k.HasVendor && k.ItemType.EntityId == "item_bandage");
                Assert.NotNull(dropped);
                Assert.Empty(exceptions);
                Object.Destroy(dropped.gameObject);
            }
            finally
            {
                Application.logMessageReceived -= logged;
                PlayerRig.Command("NOTARGET 0");
            }
        }
    }
}
