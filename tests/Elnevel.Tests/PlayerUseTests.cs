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
    }
}
