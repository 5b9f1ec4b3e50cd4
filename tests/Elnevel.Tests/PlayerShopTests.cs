using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level's shop counter behind the player's start: a bandage on display, bought with coins
    /// by the interact key; and the merchant scale beside it, where items are sold.
    /// </summary>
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

        /// <summary>
        /// A bandage dragged out of the open case onto the scale's platform is weighed once it lies
        /// still: coins worth its sell value stand in the tray and the receipt lists it; taking the
        /// coins sells it.
        /// </summary>
        [Fact]
        public void ABandageLaidOnTheScaleIsSoldWhenItsCoinsAreTaken()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();
            int sales = WorldRig.Count("scale_sales");
            PlayerRig.Command("GIVE item_bandage");
            PlayerReadTests.Turn(-63.4f);   // the scale
            Game.Console("!press Tab", 40);
            Game.Console("!click Luggage(Clone)", 90);
            Game.Console("!drag Cell 0 Scale Platform", 20);   // out of the case onto the platform
            Game.Console("!press Mouse0", 10);                 // and laid there
            Game.Console("!press Tab", 120);
            Assert.Equal(0, Count(p, "item_bandage"));
            ItemPickup sold = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), i => i.name == "pickup_bandage" && !i.HasVendor);
            Assert.True(sold, "the bandage lies on the scale");
            Assert.Contains("[screen] text Receipt Item(Clone): Bandage", Game.Look());

            PlayerReadTests.Turn(3.4f);
            Game.Console("!mouse 0 -260 1", 10);   // the coins in the tray
            Game.Console("!press F", 60);
            Assert.Equal(5, Count(p, "item_coin"));
            Assert.False(sold, "the bandage is sold");
            Assert.Equal(sales + 1, WorldRig.Count("scale_sales"));
            PlayerRig.Command("NOTARGET 0");
        }
    }
}
