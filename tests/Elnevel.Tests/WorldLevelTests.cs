/*
 * Checks that the exit door moves the player between the two levels while keeping his health and
 * inventory. Also checks that the SPAWN console command picks entities by type or group name,
 * judged by counting scene objects before and after.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The exit door (z = 26) to the second level, the cellar, and its door back up.</summary>
    public class WorldLevelTests
    {
        /// <summary>
        /// Yields -1 when no bandage type is registered, so a missing type fails the count
        /// assertions instead of passing as zero.
        /// </summary>
        private static int Bandages() =>
            EntityManager.TryFindEntityType("item_bandage", out InventoryItemConfig bandage) ? GameManager.Player.Inventory.GetItemQuantity(bandage) : -1;

        [Fact]
        public void TheExitDoorTakesThePlayerToTheCellarAndBackWithHisHealthAndItems()
        {
            WorldRig.Start();
            PlayerRig.Command("GIVE item_bandage");
            PlayerRig.Command("LIFE 40");
            WorldRig.At(26f);
            WorldRig.F(200);
            Assert.Equal("Level_Cellar", SceneManager.GetActiveScene().name);
            Assert.Contains("40/100", string.Join(" ", PlayerRig.Command("LIFE")));
            Assert.Equal(1, Bandages());
            Assert.Equal(new Vector3(4f, 0f, 0f), GameManager.Player.transform.position);   // at the marker by the door up

            // back up (where depends on a developer's placed marker, which wins in developer mode)
            WorldRig.F(5);
            // Polls in 5-frame steps, up to 60 times (300 frames), for the return to
            // Level_Tutorial; the assertion below reports a timeout.
            for (int i = 0; i < 60 && SceneManager.GetActiveScene().name != "Level_Tutorial"; i++) Game.Frames(5);
            Game.Frames(30);
            Assert.Equal("Level_Tutorial", SceneManager.GetActiveScene().name);
            Assert.Contains("40/100", string.Join(" ", PlayerRig.Command("LIFE")));
            Assert.Equal(1, Bandages());
            WorldRig.End();
        }

        /// <summary>
        /// Counts every entity in the scene whose Config is set and whose type is Readables.
        /// </summary>
        private static int Readables() =>
            System.Linq.Enumerable.Count(Object.FindObjectsOfType<EntityBehaviour>(), e => e.Config && e.Config.EntityType == EntityTypes.Readables);

        [Fact]
        public void SpawningByAPluralTypeNameTakesThatType()
        {
            WorldRig.Start();
            int players = Object.FindObjectsOfType<PlayerEntity>().Length;
            int pickups = Object.FindObjectsOfType<ItemPickup>().Length;
            int readables = Readables();
            PlayerRig.Command("SPAWN readable");
            Assert.Equal(players, Object.FindObjectsOfType<PlayerEntity>().Length);   // the type at index 7 is Player
            Assert.True(Readables() > readables);
            // The command's reply names the group it drew from, and the pickup count must then
            // rise.
            Assert.Contains("from group 'Pickups'", string.Join(" ", PlayerRig.Command("SPAWN pickup")));
            Assert.True(Object.FindObjectsOfType<ItemPickup>().Length > pickups);
            WorldRig.End();
        }
    }
}
