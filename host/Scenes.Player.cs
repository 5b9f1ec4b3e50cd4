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
    /// stands on a shelf at z = 8.
    /// </summary>
    internal static partial class Scenes
    {
        private static void BuildPlayerThings()
        {
            GameObject board = Go("Notice Board", null, new Vector3(2.25f, 1.5f, 6.5f));
            // furniture stands on Default, as the floor does: it holds things up without blocking a reach to them
            board.layer = LayerMask.NameToLayer("Default");
            board.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1.2f, 2f);
            Readable(assets.Note, "NOTE_CELLAR", new Vector3(2.35f, 1.6f, 6f), false);
            Readable(assets.Map, "MAP_GROUNDS", new Vector3(2.35f, 1.6f, 7f), true);

            GameObject shelf = Go("Shelf", null, new Vector3(2.6f, 0.7f, 8f));
            shelf.layer = LayerMask.NameToLayer("Default");
            shelf.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.4f, 0.8f);
            UnityEngine.Object.Instantiate(assets.Crate.Prefab.gameObject, new Vector3(2.6f, 1.6f, 8f), Quaternion.identity).name = "Crate";

            ShopCounter(new Vector3(2.6f, 0f, 4.5f));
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
