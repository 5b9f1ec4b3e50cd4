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
        /// <summary>
        /// The journal controller prefab the equipment config names (the host's config names none),
        /// as the project's assets have it. Returns what undoes it.
        /// </summary>
        internal static Action JournalPrefab()
        {
            var equipment = (PlayerEquipmentConfig)Get(GameManager.Player.Equipment, "config");
            object journal = Get(equipment, "journal");
            GameObject holder = Go("Journal Prefab Holder");
            holder.SetActive(false);
            GameObject go = Go("Journal", holder.transform);
            GameObject book = Go("Book", go.transform);
            Set(journal, "journalController", Add<PlayerJournal>(go, ("config", Asset<JournalConfig>("Journal Config")),
                ("controller", book.transform), ("viewmodel", Add<EntityViewmodel>(Go("Viewmodel", book.transform)))));
            return () =>
            {
                Set(journal, "journalController", null);
                Object.Destroy(holder);
            };
        }

        [Fact]
        public void JournalKeyOpensTheJournalAndEscapeClosesIt()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            Action undo = JournalPrefab();
            PlayerEquipment equipment = GameManager.Player.Equipment;

            Game.Console("GIVE item_journal");
            Game.Console("!press Escape", 3);
            Game.Console("!press J", 5);
            Assert.True(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.Journal, GameManager.Player.Control.ControlMode);

            Game.Console("!press Escape", 5);
            Assert.False(equipment.IsJournalOpen);
            Assert.Equal(PlayerControlModes.FirstPerson, GameManager.Player.Control.ControlMode);
            undo();
        }
    }
}
