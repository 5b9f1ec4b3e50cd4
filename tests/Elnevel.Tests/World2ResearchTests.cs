using System;
using System.Linq;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Research;
using Elnevel.UI;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;
using Object = UnityEngine.Object;

namespace Elnevel.Tests
{
    /// <summary>
    /// Research through the RESEARCH command, on the atlas's "curios" entry: two researchables, the
    /// bandage, and the coin and the key sharing one identifier.
    /// </summary>
    public class World2ResearchTests
    {
        private const string EntryId = "curios";
        private static ResearchManager Research => GameManager.ResearchManager;

        private static InventoryItemConfig Item(string id)
        {
            Assert.True(EntityManager.TryFindEntityType(id, out InventoryItemConfig item));
            return item;
        }

        private static ResearchData Data()
        {
            Assert.True(Research.TryGetResearchData(EntryId, out ResearchData data));
            return data;
        }

        [Fact]
        public void ResearchingEachIdentifierCompletesTheEntryAndLogsIt()
        {
            Game.StartLevel();
            PlayerRig.CloseConsole();
            var log = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
            int lines = (int)Get(log, "activeLineCount");

            Assert.Contains("Item 'item_bandage' has been researched.", Game.Console("RESEARCH item_bandage"));
            Assert.Equal(1, Data().uniqueDiscoveryCount);
            Assert.False(Research.IsEntryComplete(EntryId));
            Assert.True(log.IsOpen);
            Assert.True((int)Get(log, "activeLineCount") > lines);

            Assert.Contains("Item 'item_bandage' has already been researched.", Game.Console("RESEARCH item_bandage"));
            Assert.Contains("Item 'item_coin' has been researched.", Game.Console("RESEARCH item_coin"));
            Assert.True(Research.IsEntryComplete(EntryId));

            // the key shares the coin's identifier: nothing is left to learn from it
            Assert.DoesNotContain(Game.Console("RESEARCH item_key_brass"), l => l.Contains("researched"));
            Assert.Equal(2, Data().uniqueDiscoveryCount);

            Assert.True(GameManager.Player.Equipment.TryGetOrCreateJournal(out PlayerJournal journal));
            Assert.True(journal.TryGetResearchData(EntryId, out ResearchData inJournal));
            Assert.Equal(2, inJournal.uniqueDiscoveryCount);
        }

        [Fact]
        public void ResearchCommandOnAnEntryIdCompletesIt()
        {
            Game.StartLevel();
            Assert.Contains("Entry '" + EntryId + "' has been researched.", Game.Console("RESEARCH " + EntryId));
            Assert.True(Research.IsEntryComplete(EntryId));
            Assert.True(Research.HasResearchedItem(Item("item_coin")));
            Assert.False(Research.HasResearchedItem(Item("item_key_brass")));   // its identifier came through the coin
        }
    }
}
