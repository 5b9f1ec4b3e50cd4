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

        /// <summary>
        /// The coin pickup that the level's ambush trigger (x = 1, z = 16) spawns at z = 17: the
        /// player walks back into the trigger, then stands before the coin and looks down at it.
        /// </summary>
        private static ItemPickup AmbushCoin()
        {
            WorldRig.At(16f);
            WorldRig.Walk("S", 50);
            ItemPickup coin = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), k => Mathf.Abs(k.transform.position.z - 17f) < 0.5f);
            WorldRig.At(17f, coin.transform.position.x - 1.2f);
            Game.Console("!mouse 0 -50 20", 10);
            return coin;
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
            WorldRig.Start();
            PlayerEntity p = PlayerRig.Player;
            PlayerRig.Command("GIVE item_luggage");
            Assert.True(p.Equipment.HasLuggageCase);
            return p;
        }

        [Fact]
        public void PressingInteractOnASelectedPickupPutsItsItemInTheInventory()
        {
            PlayerEntity p = StartWithLuggage();
            int before = Count(p, Coin);
            ItemPickup pickup = AmbushCoin();
            Assert.True(p.Interact.HasSelection, "the pickup ahead is selected");
            Game.Console("!press F", 150);
            Assert.Equal(before + 1, Count(p, Coin));
            Assert.False(pickup.gameObject.activeSelf, "the pickup left the world");
            PlayerRig.Command("SET encounter ambush 0");   // the encounter is off again when the level starts
            WorldRig.End();
        }

        [Fact]
        public void APickupThatFindsNoRoomStaysInTheWorld()
        {
            PlayerEntity p = StartWithLuggage();
            var bandage = (InventoryItemConfig)FindConfig("item_bandage");
            int coins = Count(p, Coin);
            PlayerRig.Command("GIVE item_bandage 240");   // 48 cells of 5
            ItemPickup pickup = AmbushCoin();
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
                PlayerRig.Command("SET encounter ambush 0");
                WorldRig.End();
            }
        }
    }
}
