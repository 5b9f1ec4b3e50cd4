using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The inventory items go into, and the pickups the interact key takes into it.</summary>
    public class PlayerInteractTests
    {
        private static InventoryItemConfig Coin => (InventoryItemConfig)FindConfig("item_coin");

        private static EntityConfig FindConfig(string id)
        {
            EntityManager.TryFindEntityType(id, out EntityConfig config);
            return config;
        }

        private static int Count(PlayerEntity p, InventoryItemConfig item) => p.Inventory.GetItemTypeQuantity(item, false);

        /// <summary>A pickup from the library placed at eye height ahead of the player (who faces +X), as a level holds it.</summary>
        private static ItemPickup PlacePickup(string id, float ahead = 1.2f)
        {
            PlayerEntity p = PlayerRig.Player;
            Vector3 at = p.transform.position + new Vector3(ahead, 1.6f, 0f);
            var pickup = (ItemPickup)Object.Instantiate(FindConfig(id).Prefab, at, Quaternion.identity);
            Game.Frames(3);
            return pickup;
        }

        /// <summary>How many lines the action log has written (a full inventory writes one).</summary>
        private static int ActionLogLines() =>
            (int)Host.Build.Get(GameManager.UIManager.GetWindow<UI.ActionLogWindow>(UI.UIWindowTypes.ActionLog), "activeLineCount");

        [Fact]
        public void GivenItemsStackInTheGridAndCanBeRemoved()
        {
            PlayerEntity p = PlayerRig.Start();
            int before = Count(p, Coin);
            Assert.Contains(PlayerRig.Command("GIVE item_coin 3"), l => l.Contains("received 3"));
            Assert.Equal(before + 3, Count(p, Coin));
            p.Inventory.RemoveItemQuantity(Coin, 2, default);
            Assert.Equal(before + 1, Count(p, Coin));
        }

        /// <summary>
        /// A fresh level whose player holds the luggage case, as after finding it: without the case
        /// the inventory stores nothing (PlayerInventory.TryAddItem), and a coin is refused.
        /// </summary>
        private static PlayerEntity StartWithLuggage()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_luggage");
            Assert.True(p.Equipment.HasLuggageCase);
            return p;
        }

        [Fact]
        public void PressingInteractOnASelectedPickupPutsItsItemInTheInventory()
        {
            PlayerEntity p = StartWithLuggage();
            int before = Count(p, Coin);
            ItemPickup pickup = PlacePickup("pickup_coin");
            Assert.True(p.Interact.HasSelection, "the pickup ahead is selected");
            Game.Console("!press F", 150);
            Assert.Equal(before + 1, Count(p, Coin));
            Assert.False(pickup.gameObject.activeSelf, "the pickup left the world");
        }

        [Fact]
        public void APickupThatFindsNoRoomStaysInTheWorld()
        {
            PlayerEntity p = StartWithLuggage();
            var bandage = (InventoryItemConfig)FindConfig("item_bandage");
            int coins = Count(p, Coin);
            PlayerRig.Command("GIVE item_bandage 240");   // 48 cells of 5
            ItemPickup pickup = PlacePickup("pickup_coin");
            int lines = ActionLogLines();
            try
            {
                Game.Console("!press F", 10);
                Assert.Equal(coins, Count(p, Coin));
                Assert.True(pickup.gameObject.activeSelf, "the pickup is still in the world");
                Assert.Equal(lines + 1, ActionLogLines());
            }
            finally
            {
                p.Inventory.RemoveItemQuantity(bandage, Count(p, bandage), default);
                Object.Destroy(pickup.gameObject);
                Game.Frames(2);
            }
        }
    }
}
