using System;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.UI.Journal;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;
using Object = UnityEngine.Object;

namespace Elnevel.Tests
{
    /// <summary>The player's journal: given as an item, opened with its key, closed with Escape.</summary>
    public class UI2JournalTests
    {
        [Fact]
        public void JournalKeyOpensTheJournalAndEscapeClosesIt()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            PlayerEquipment equipment = GameManager.Player.Equipment;

            Game.Console("GIVE item_journal");
            Game.Console("!press Escape", 3);
            Game.Console("!press J", 5);
            Assert.True(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.Journal, GameManager.Player.Control.ControlMode);

            Game.Console("!press Escape", 5);
            Assert.False(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.FirstPerson, GameManager.Player.Control.ControlMode);
        }
    }
}
