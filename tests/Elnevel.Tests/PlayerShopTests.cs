using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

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
        /// A display that may be stocked twice, bought out twice, is stocked no more: neither the
        /// sale nor a save loaded afterwards count its stockings anew.
        /// </summary>
        [Fact]
        public void ADisplayBoughtOutIsNotRestockedPastItsLimit()
        {
            ShopItemDisplay Display(out ShopInventoryConfig stock)
            {
                ShopItemDisplay found = Object.FindObjectOfType<ShopItemDisplay>();
                Set(found, "stockCountMax", 2);
                ((ShopConfig)Get(found.manager, "config")).TryGetInventory("counter", out stock);
                return found;
            }
            PlayerReadTests.FacingBack();
            PlayerRig.Command("GIVE item_coin 30");
            PlayerReadTests.Turn(-46.97f);
            Game.Console("!press F", 60);                 // the first stocking, bought
            ShopItemDisplay display = Display(out ShopInventoryConfig stock);
            Assert.True(display.IsSoldOut);
            display.StockItem("item_bandage", stock);     // the second
            Assert.True(display.IsStocked);
            display.SetSoldOut(true);
            display.StockItem("item_bandage", stock);
            Assert.False(display.IsStocked, "stocked past its limit after a sale");

            try
            {
                PlayerRig.Command("SAVEGAME 1");
                Game.Frames(3);
                PlayerRig.Command("LOADGAME 1");
                Game.Frames(60);
                PlayerRig.CloseConsole();
                display = Display(out stock);
                Assert.True(display.IsSoldOut);
                display.StockItem("item_bandage", stock);
                Assert.False(display.IsStocked, "stocked past its limit after a load");
            }
            finally
            {
                PlayerRig.Start();
                PlayerRig.Command("NOTARGET 0");
                PlayerRig.Command("SAVEGAME 1");   // the last save, which a death goes back to, a fresh one again
                Game.Frames(3);
            }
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
