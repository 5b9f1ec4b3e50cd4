using System;
using System.Collections.Generic;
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
    /// <summary>
    /// The player's journal: given as an item, opened with its key and closed with Escape or the key
    /// again; its window lists what he read, kept and researched, a section under each tab.
    /// </summary>
    public class UIJournalTests
    {
        [Fact]
        public void JournalKeyOpensTheJournalAndEscapeClosesIt()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            PlayerEquipment equipment = GameManager.Player.Equipment;

            Game.Console("GIVE item_journal");
            Game.Console("!press Escape", 3);
            Game.Console("!press J", 60);       // the book comes up
            Assert.True(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.Journal, GameManager.Player.Control.ControlMode);

            Game.Console("!press Escape", 60);  // and is put away
            Assert.False(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.FirstPerson, GameManager.Player.Control.ControlMode);
        }

        /// <summary>The entries `!look` shows in a section's list on the journal's page.</summary>
        private static List<string> Entries(string section) =>
            Game.Look().FindAll(l => l.StartsWith($"[screen] text Journal Entry {section}: "));

        [Fact]
        public void TheJournalWindowListsTheReadNoteTheKeptMapAndAResearchedItemUnderTheirTabs()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            PlayerRig.Command("GIVE item_journal");
            PlayerRig.Command("GIVE item_luggage");
            Game.Console("!press F", 10);        // the note, read
            Game.Console("!press F", 40);
            PlayerReadTests.Turn(31.2f);          // the map beside it, read and kept
            Game.Console("!press F", 10);
            Game.Console("!press F", 40);
            PlayerRig.Command("RESEARCH item_bandage");
            PlayerRig.Command("RESEARCH item_ammo_pistol");

            Game.Console("!press J", 60);        // the book comes up and its window is laid open
            Assert.True(p.Equipment.IsJournalOpen);
            Assert.Contains("[screen] window Journal Window", Game.Look());
            Game.Console("!press Alpha1", 60);   // the documents
            Assert.Single(Entries("documents"));
            Assert.Empty(Entries("maps"));
            Game.Console("!press Alpha2", 60);   // the maps
            Assert.Single(Entries("maps"));
            Assert.Empty(Entries("documents"));
            Game.Console("!press Alpha3", 60);   // the research
            Assert.Equal(new[] { "[screen] text Journal Entry research: Curios", "[screen] text Journal Entry research: Munitions" }, Entries("research"));

            Game.Console("!press J", 60);
            Assert.False(p.Equipment.IsJournalOpen);
            Assert.DoesNotContain("[screen] window Journal Window", Game.Look());
            PlayerRig.Command("NOTARGET 0");
        }

        /// <summary>An entry added after the section's list was shown once is listed when it is shown again.</summary>
        [Fact]
        public void ResearchDoneAfterTheJournalWasOpenedIsListedWhenItOpensAgain()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            PlayerRig.Command("GIVE item_journal");
            PlayerRig.Command("RESEARCH item_bandage");
            Game.Console("!press J", 60);
            Game.Console("!press Alpha3", 60);
            Assert.Equal(new[] { "[screen] text Journal Entry research: Curios" }, Entries("research"));
            Game.Console("!press J", 60);

            PlayerRig.Command("RESEARCH item_ammo_pistol");
            Game.Console("!press J", 60);
            Game.Console("!press Alpha3", 60);
            Assert.Equal(new[] { "[screen] text Journal Entry research: Curios", "[screen] text Journal Entry research: Munitions" }, Entries("research"));
            Game.Console("!press J", 60);
            Assert.False(p.Equipment.IsJournalOpen);
            PlayerRig.Command("NOTARGET 0");
        }
    }
}
