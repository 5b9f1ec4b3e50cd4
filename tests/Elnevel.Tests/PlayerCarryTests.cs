using Elnevel.Players;
using Elnevel.Entity;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The level's crate on the shelf behind the player's start: the interact key lifts it into the carry slot, the fire key throws it.</summary>
    public class PlayerCarryTests
    {
        [Fact]
        public void InteractLiftsTheCrateIntoTheCarrySlotAndFireThrowsIt()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            PlayerReadTests.Turn(55f);   // the crate on the shelf
            PhysicsBehaviour crate = GameObject.Find("Crate").GetComponent<PhysicsBehaviour>();
            Assert.True(p.Interact.HasSelection, "the crate ahead is selected");
            Game.Console("!press F", 30);
            Assert.True(p.Interact.IsCarrying);
            Assert.Same(crate, p.Interact.CarryPhysics);

            Game.Console("!press Mouse0", 10);
            Assert.False(p.Interact.IsCarrying);
            Assert.True(crate.WasThrown);
            PlayerRig.Command("NOTARGET 0");
        }
    }
}
