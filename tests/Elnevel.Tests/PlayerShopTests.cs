using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The level's shop counter behind the player's start: a bandage on display, bought with coins by the interact key.</summary>
    public class PlayerShopTests
    {
        internal static int Count(PlayerEntity p, string id) =>
            EntityManager.TryFindEntityType(id, out EntityConfig c) ? p.Inventory.GetItemQuantity((InventoryItemConfig)c) : -1;

        [Fact]
        public void InteractOnTheDisplayBuysTheBandageForItsPrice()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            PlayerRig.Command("GIVE item_coin 30");
            PlayerReadTests.Turn(-46.97f);   // the shop counter
            Assert.True(p.Interact.HasSelection, "the display ahead is selected");
            Game.Console("!press F", 60);
            Assert.Equal(20, Count(p, "item_coin"));
            Assert.Equal(1, Count(p, "item_bandage"));
            Assert.True(Object.FindObjectOfType<ShopItemDisplay>().IsSoldOut);
            PlayerRig.Command("NOTARGET 0");
        }
    }
}
