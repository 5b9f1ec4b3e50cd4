using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The player's things in the level: x 0..3 near z = 6, behind the player's start (he turns
    /// round to face -x). A board at x = 2.3 holds the note (z = 6) and the map (z = 7); a crate
    /// stands on a shelf at z = 8, a clock at z = 9.6 with the cellar key behind it; the shop counter at
    /// z = 4.5, its merchant scale beside it at z = 3.2.
    /// </summary>
    internal static partial class Scenes
    {
        private static void BuildPlayerThings()
        {
            GameObject board = Go("Notice Board", null, new Vector3(2.25f, 1.5f, 6.5f));
            // furniture stands on Default, as the floor does: it holds things up without blocking a reach to them
            board.layer = LayerMask.NameToLayer("Default");
            board.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1.2f, 2f);
            ReadableEntity note = Readable(assets.Note, "NOTE_CELLAR", new Vector3(2.35f, 1.6f, 6f), false);
            // read, the note is written into the reader's journal (when he has one) and stays pinned to the board
            var read = new InteractionEvent();
            read.AddPersistentListener(note, "AddReadable");
            Set(note.GetComponentInChildren<InteractiveBehaviour>(), "InputActions", new[] { new InteractionAction(
                new Input.InputParams { action = Input.InputActions.Interact, inputType = Input.InputActivateTypes.Press }, read) });
            Readable(assets.Map, "MAP_GROUNDS", new Vector3(2.35f, 1.6f, 7f), true);

            GameObject shelf = Go("Shelf", null, new Vector3(2.6f, 0.7f, 8f));
            shelf.layer = LayerMask.NameToLayer("Default");
            shelf.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.4f, 0.8f);
            UnityEngine.Object.Instantiate(assets.Crate.Prefab.gameObject, new Vector3(2.6f, 1.6f, 8f), Quaternion.identity).name = "Crate";

            MerchantScale(ShopCounter(new Vector3(2.6f, 0f, 4.5f)), new Vector3(2.6f, 0f, 3.2f));

            // a case clock beside the shelf, and the cellar key that the note tells of hanging behind it
            GameObject clock = Go("Clock", null, new Vector3(2.7f, 1f, 9.6f));
            clock.layer = LayerMask.NameToLayer("Default");
            clock.AddComponent<BoxCollider>().size = new Vector3(0.4f, 2f, 0.5f);
            var key = (Entity.Items.ItemPickup)UnityEngine.Object.Instantiate(assets.LibraryEntity("pickup_key_brass").Prefab, new Vector3(2.4f, 1.6f, 9.6f), Quaternion.identity);
            key.name = "Cellar Key";
            key.SetKeyId("cellar");
        }

        /// <summary>
        /// A shop counter: one display on it stocked from the shop's one inventory, a bandage at
        /// ten coins, bought with the interact key.
        /// </summary>
        private static ShopManager ShopCounter(Vector3 position)
        {
            GameObject counter = Go("Shop Counter", null, position + new Vector3(0f, 0.7f, 0f));
            counter.layer = LayerMask.NameToLayer("Default");
            counter.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.4f, 1f);

            GameObject displayGo = Go("Shop Display", null, position + new Vector3(0f, 1.6f, 0f));
            displayGo.SetActive(false);
            GameObject modelGo = Go("Model", displayGo.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.4f, 0.4f, 0.4f);
            var interaction = Add<InteractiveBehaviour>(modelGo);
            var spawner = Child<Entity.Items.ItemPickupSpawner>(displayGo.transform, "Spawn Point", ("spawnOnStart", false));
            var display = Add<ShopItemDisplay>(displayGo, ("config", Asset<EntityConfig>("shop_display", ("entityId", "shop_display"))),
                ("model", Add<EntityModel>(modelGo, ("collider", box), ("interaction", interaction))), ("spawner", spawner),
                ("displayType", ShopDisplayType.Stand), ("selectionBox", interaction));

            var entry = new Entity.Items.ShopItemEntry();
            Defaults(entry);
            Set(entry, "itemType", assets.ShopStock);
            Set(entry, "displayTypes", ShopDisplayType.Stand);
            Set(entry, "stackQuantity", 1);
            var stock = Asset<ShopInventoryConfig>("Counter Stock", ("inventoryId", "counter"), ("items", new[] { entry }));
            GameObject shopGo = Go("Shop", null, position);
            shopGo.SetActive(false);
            var shop = Add<ShopManager>(shopGo, ("config", Asset<ShopConfig>("Counter Shop", ("merchant", Asset<MerchantConfig>("Counter Merchant")),
                ("inventories", new[] { stock }))), ("displays", new[] { display }), ("transactionSound", Sound(shopGo.transform)));
            displayGo.SetActive(true);
            shopGo.SetActive(true);
            return shop;
        }

        /// <summary>
        /// The merchant's scale: an item laid on its platform is weighed into a sale; once the
        /// platform has been still a while, coins worth its sell value stand in the tray and the
        /// receipt is printed and slides out; taking the coins sells the items on the platform.
        /// Register cards above show the sum. Items weighed count in scale_items, sales in scale_sales.
        /// </summary>
        private static MerchantShopScale MerchantScale(ShopManager shop, Vector3 position)
        {
            GameObject root = Go("Merchant Scale", null, position);
            root.SetActive(false);
            // a platform scale: the platform on the floor, a column behind it with the coin tray,
            // the receipt slot and the register on top
            GameObject pan = Go("Scale Platform", root.transform, new Vector3(0f, 0.05f, 0f));
            pan.layer = LayerMask.NameToLayer("Default");
            pan.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.1f, 0.8f);
            GameObject column = Go("Scale Column", root.transform, new Vector3(-0.45f, 0.6f, 0f));
            column.layer = LayerMask.NameToLayer("Default");
            column.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1.2f, 0.1f);
            // what lies on the platform is weighed: a trigger over it on the Trigger layer, which
            // placing passes through down to the platform
            root.layer = LayerMask.NameToLayer("Trigger");
            var weighed = root.AddComponent<BoxCollider>();
            weighed.isTrigger = true;
            weighed.center = new Vector3(0f, 0.5f, 0f);
            weighed.size = new Vector3(0.9f, 0.8f, 0.9f);

            var stacker = Child<CurrencyStacker>(root.transform, "Coin Tray", ("currencyPrefab", (Entity.Items.ItemPickup)assets.ShopStock.TradeValue[0].itemType.Pickup.Prefab));
            stacker.transform.localPosition = new Vector3(0.1f, 1f, 0.55f);
            Transform slot = Go("Receipt Slot", root.transform, new Vector3(-0.45f, 1.2f, 0.1f)).transform;
            GameObject paper = Go("Receipt", slot);
            var paperBox = paper.AddComponent<BoxCollider>();
            paperBox.size = new Vector3(0.01f, 0.3f, 0.1f);
            paperBox.enabled = false;

            var scale = Add<MerchantShopScale>(root, ("shopManager", shop), ("stacker", stacker), ("receiptOrigin", slot), ("receipt", paper.transform),
                ("receiptCollider", paperBox), ("receiptRT", assets.ReceiptTexture), ("shopReceiptUI", assets.ReceiptPrinter(root.transform)),
                ("receiptAnimCurve", AnimationCurve.EaseInOut(0f, 0f, 1f, 1f)), ("receiptAnimationTime", 0.75f),
                ("receiptSoundSource", Sound(root.transform, "Printer")), ("updateDelay", 0.5f));
            // the receipt is printed again whenever the weighed items change: its slide back in
            // outlasts the settle delay, so it comes out again with the new sum
            scale.ItemAdded.AddListener(_ => scale.StartRetractingReceipt());
            scale.ItemRemoved.AddListener(_ => scale.StartRetractingReceipt());
            scale.ValueChanged.AddListener(RegisterCards(root.transform).SetValue);
            On(scale.ItemAdded, Count("scale_items"));
            On(stacker.OnCollected, Count("scale_sales"));
            root.SetActive(true);
            return scale;
        }

        /// <summary>Six digit cards in a row, each a five by two atlas of the digits.</summary>
        private static MerchantRegisterCards RegisterCards(Transform parent)
        {
            Transform container = Go("Register", parent, new Vector3(-0.45f, 1.5f, 0f)).transform;
            var cards = System.Array.CreateInstance(typeof(MerchantRegisterCards).GetNestedType("RegisterCard", System.Reflection.BindingFlags.NonPublic), 6);
            for (int i = 0; i < cards.Length; i++)
            {
                GameObject card = Go("Card " + i, container, new Vector3(0f, 0f, 0.25f - 0.1f * i));
                object entry = System.Activator.CreateInstance(cards.GetType().GetElementType());
                Set(entry, "transform", card.transform);
                Set(entry, "atlas", Add<TextureAtlas>(card, ("columns", 5), ("rows", 2)));
                cards.SetValue(entry, i);
            }
            return Add<MerchantRegisterCards>(container.gameObject, ("cardContainer", container), ("cards", cards),
                ("animCurve", AnimationCurve.EaseInOut(0f, 0f, 1f, 1f)), ("soundSource", Sound(container, "Card Flap")));
        }

        private static Sound.SoundSource Sound(Transform parent)
        {
            GameObject go = Go("Till", parent);
            go.AddComponent<AudioSource>();
            return Widgets(Add<Sound.SoundSource>(go));
        }

        /// <summary>A sheet pinned to the board facing +x, read with the interact key; a kept one goes into the journal.</summary>
        private static ReadableEntity Readable(ReadableConfig config, string contentId, Vector3 position, bool keep)
        {
            GameObject go = Go(config.EntityId, null, position);
            go.SetActive(false);
            GameObject modelGo = Go("Model", go.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var sheet = modelGo.AddComponent<BoxCollider>();
            sheet.size = new Vector3(0.02f, 0.4f, 0.4f);
            var model = Add<EntityModel>(modelGo, ("collider", sheet), ("interaction", Add<InteractiveBehaviour>(modelGo)));
            var readable = Add<ReadableEntity>(go, ("config", config), ("model", model), ("contentId", contentId),
                ("storeInJournal", keep), ("createInputEvents", true));
            go.SetActive(true);
            return readable;
        }
    }
}
