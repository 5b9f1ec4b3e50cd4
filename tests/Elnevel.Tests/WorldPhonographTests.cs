using System.IO;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The phonograph save point (z = 18): a tap of the interact key saves the game, paid in wax
    /// cylinders (bandages) on a difficulty whose saves cost an item; and the autosave volume
    /// behind the lane (x = 1, z = 18).
    /// </summary>
    public class WorldPhonographTests
    {
        [Fact]
        public void TapSavesOnlyWhenTheCylinderCostIsPaid()
        {
            WorldRig.Start();
            PlayerRig.Command("DIFFICULTY hard");   // a save costs one cylinder
            int saved = WorldRig.Count("phonograph_saved");
            WorldRig.At(18f);
            WorldRig.F(30);
            Assert.Equal(saved, WorldRig.Count("phonograph_saved"));

            PlayerRig.Command("GIVE item_bandage 2");
            WorldRig.F(30);
            Assert.Equal(saved + 1, WorldRig.Count("phonograph_saved"));
            Assert.True(EntityManager.TryFindEntityType("item_bandage", out InventoryItemConfig cylinder));
            Assert.Equal(1, GameManager.Player.Inventory.GetItemQuantity(cylinder));
            PlayerRig.Command("DIFFICULTY normal");
            WorldRig.F(30);   // the last save, which a death goes back to, is a normal one again
            WorldRig.End();
        }

        [Fact]
        public void WalkingIntoTheAutosaveVolumeWritesTheAutosave()
        {
            WorldRig.Start();
            string folder = Path.Combine(Game.Root, "Saves", "Slot_" + GameManager.SaveLoadManager.CurrentSaveSlot);
            int saved = WorldRig.Count("autosaved");
            WorldRig.At(18f);
            WorldRig.Walk("S", 50);
            Game.Frames(5);
            Assert.Equal(saved + 1, WorldRig.Count("autosaved"));
            Assert.NotEmpty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            WorldRig.End();
        }
    }
}
