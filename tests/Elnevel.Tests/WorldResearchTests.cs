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
    /// bandage, and the coin and the key sharing one identifier; and at the level's research table
    /// (x = 5.5, z 35 to 39), on the "rat" entry, whose skull the lens studies and whose serum the
    /// burner distills from the skull, salts and bile.
    /// </summary>
    public class WorldResearchTests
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

        /// <summary>
        /// Gives the item, opens the case and drags the item from its first cell onto the named part
        /// of the research table (x = 5.5, z 35 to 39), which the player stands facing; then closes the case.
        /// </summary>
        private static void PlaceOnTable(string item, string part)
        {
            PlayerRig.Command("GIVE " + item);
            Game.Console("!press Tab", 40);
            Game.Console("!click Luggage(Clone)", 90);
            Game.Console("!drag Cell 0 " + part, 30);
            Game.Console("!press Tab", 60);
            // the drag left the view raised toward the receptacle: the player looks level again
            double pitch = Math.Asin(Camera.main.transform.forward.y) * 180.0 / Math.PI;
            Game.Console(FormattableString.Invariant($"!mouse 0 {-pitch:0.##} 20"), 10);
        }

        [Fact]
        public void AtTheTableTheLensStudiesAPlacedSkullAndTheBurnerDistillsItWithBothSubstancesIntoASerum()
        {
            WorldRig.Start();
            int studied = WorldRig.Count("research_studied"), started = WorldRig.Count("distillation_started"),
                ended = WorldRig.Count("distillation_ended"), taken = WorldRig.Count("serum_taken");
            WorldRig.At(35f);
            PlaceOnTable("item_specimen_rat", "Item Receptacle");
            Assert.Equal(0, GameManager.Player.Inventory.GetItemQuantity(Item("item_specimen_rat")));
            WorldRig.At(36f);
            WorldRig.F();   // the lens
            Assert.Equal(studied + 1, WorldRig.Count("research_studied"));
            Assert.Contains("Item 'item_specimen_rat' has already been researched.", PlayerRig.Command("RESEARCH item_specimen_rat"));
            Assert.True(Research.IsEntryComplete("rat"));

            WorldRig.At(35f);
            PlaceOnTable("item_specimen_rat", "Item Receptacle");
            WorldRig.At(39f);
            WorldRig.F();   // the burner, with no substances yet
            Assert.Equal(started, WorldRig.Count("distillation_started"));
            WorldRig.At(37f);
            PlaceOnTable("item_substance_salts", "Substance Receptacle 0");
            WorldRig.At(38f);
            PlaceOnTable("item_substance_bile", "Substance Receptacle 1");
            WorldRig.At(39f);
            WorldRig.F();
            Assert.Equal(started + 1, WorldRig.Count("distillation_started"));
            Game.Frames(200);
            Assert.Equal(ended + 1, WorldRig.Count("distillation_ended"));
            WorldRig.At(35f);
            WorldRig.F();   // the syringe
            Assert.Equal(taken + 1, WorldRig.Count("serum_taken"));
            Assert.Equal(1, GameManager.Player.Inventory.GetItemQuantity(Item("item_serum_rat")));
            WorldRig.End();
        }

        [Fact]
        public void AMixThatIsNotTheSerumsFormulaDistillsASpoiledSerum()
        {
            WorldRig.Start();
            int spoiled = GameManager.Player.Inventory.GetItemQuantity(Item("item_serum_spoiled"));
            WorldRig.At(35f);
            PlaceOnTable("item_specimen_rat", "Item Receptacle");
            WorldRig.At(37f);
            PlaceOnTable("item_substance_salts", "Substance Receptacle 0");
            WorldRig.At(38f);
            PlaceOnTable("item_substance_salts", "Substance Receptacle 1");   // salts twice, no bile
            WorldRig.At(39f);
            WorldRig.F();
            Game.Frames(200);
            WorldRig.At(35f);
            WorldRig.F();
            Assert.Equal(spoiled + 1, GameManager.Player.Inventory.GetItemQuantity(Item("item_serum_spoiled")));
            WorldRig.End();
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
