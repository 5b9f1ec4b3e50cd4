using Elnevel.Players;
using Elnevel.Entity;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level's crate on the shelf behind the player's start: the interact key lifts it into the
    /// carry slot, the fire key throws it, and it flies, lands on the floor away from the player and
    /// comes to rest there.
    /// </summary>
    public class PlayerCarryTests
    {
        [Fact]
        public void InteractLiftsTheCrateAndFireThrowsItToLandOnTheFloorAway()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            PlayerReadTests.Turn(55f);   // the crate on the shelf
            PhysicsBehaviour crate = GameObject.Find("Crate").GetComponent<PhysicsBehaviour>();
            Assert.True(p.Interact.HasSelection, "the crate ahead is selected");
            Game.Console("!press F", 30);
            Assert.True(p.Interact.IsCarrying);
            Assert.Same(crate, p.Interact.CarryPhysics);

            PlayerReadTests.Turn(-145f);            // the open floor toward -z
            Game.Console("!mouse 0 -45 20", 10);   // looking down at it
            Game.Console("!press Mouse0", 90);
            Assert.False(p.Interact.IsCarrying);
            Assert.False(crate.WasThrown, "its landing was reported as an impact");
            Assert.True(crate.Rigidbody.IsSleeping(), "it has come to rest");
            Vector3 at = crate.transform.position, from = p.transform.position;
            Assert.InRange(at.y, 0.19f, 0.22f);   // its 0.4 m box stands on the floor
            Assert.InRange(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(from.x, from.z)), 3f, 10f);
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void SavingWhileAStackFromTheClosedCaseComesToHandSavesWithoutFault()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.LogCallback logged = (text, trace, type) => { if (type == LogType.Exception) exceptions.Add(text); };
            Application.logMessageReceived += logged;
            try
            {
                PlayerEntity p = PlayerRig.Start();
                PlayerRig.Command("GIVE item_bandage 3");
                PlayerRig.Command("NOTARGET 1");
                Game.Console("!press Tab", 40);
                Game.Console("!click Luggage(Clone)", 90);
                Game.Console("!drag Cell 0 Cell 13", 10);   // the stack is picked up and held
                Game.Console("!press Tab", 5);              // the case closes, the stack goes to his hand
                Assert.True(p.Interact.HasNextCarry, "the stack is on its way to his hand");
                Assert.Contains(PlayerRig.Command("SAVEGAME 1"), l => l.Contains("Saving the game in slot 1."));
                Assert.Empty(exceptions);
            }
            finally
            {
                Application.logMessageReceived -= logged;
                PlayerRig.Command("NOTARGET 0");
            }
        }

        [Fact]
        public void ACoinPickedUpFliesToThePlayerWithoutMovingHim()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            // a player without the case has the coin put down in front of him
            Assert.Contains(PlayerRig.Command("SPAWN item_coin"), l => l.Contains("spawned 1 of 'item_coin'"));
            Entity.Items.ItemPickup coin = System.Array.Find(Object.FindObjectsOfType<Entity.Items.ItemPickup>(), k => k.ItemType.EntityId == "item_coin");
            PlayerRig.Command("GIVE item_luggage");
            Game.Frames(40);
            Assert.True(p.Interact.HasSelection, "the coin ahead is selected");
            Vector3 from = p.transform.position;
            Game.Console("!press F", 150);
            Assert.False(coin.gameObject.activeSelf, "the coin is taken");
            Assert.True(Vector3.Distance(from, p.transform.position) < 0.05f, $"he stays where he stood ({from} -> {p.transform.position})");
            PlayerRig.Command("NOTARGET 0");
        }

        /// <summary>A pickup's loot table rolls its quantities anywhere from the minimum to the maximum.</summary>
        [Fact]
        public void ALootTableRollsQuantitiesFromItsMinimumToItsMaximum()
        {
            Game.Boot();
            var table = Host.Build.Asset<ItemLootTable>("Coin Loot", ("quantityMin", 1), ("quantityMax", 5), ("loadedQuantityMin", 1), ("loadedQuantityMax", 5));
            var quantities = new System.Collections.Generic.SortedSet<int>();
            var loaded = new System.Collections.Generic.SortedSet<int>();
            for (int i = 0; i < 60; i++)
            {
                quantities.Add(table.RollQuantity());
                loaded.Add(table.RollLoadedQuantity());
            }
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, quantities);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, loaded);
        }
    }
}
