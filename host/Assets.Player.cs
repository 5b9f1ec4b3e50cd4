using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The entity library and the player prefab with its HUD.</summary>
    internal sealed partial class Assets
    {
        private InGameHUD Hud(Transform canvas)
        {
            var hud = Widget<InGameHUD>(canvas, "HUD");
            Transform h = hud.transform;
            hud.crosshair = Widget<Crosshair>(h, "Crosshair");
            hud.visibility = Widget<VisibilityMeter>(h, "Visibility", ("sprites", new[] { Icon(0), Icon(1), Icon(2) }),
                ("counterText", TextLine(h, "Visibility Text")));
            hud.health = Widget<StatusBar>(h, "Health");
            hud.bleeding = Widget<ScreenElement>(h, "Bleeding");
            hud.underwater = Widget<ScreenElement>(h, "Underwater");
            Set(hud, "cursor", Widget<ScreenElement>(h, "Cursor"));
            Set(hud, "inputStrengthMeter", Widget<StatusBar>(h, "Input Strength"));
            Set(hud, "flashController", Widget<FlashController>(h, "HUD Flash"));
            return hud;
        }

        private static Sprite Icon(int index)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            sprite.name = "Visibility " + index;
            return sprite;
        }

        // ------------------------------------------------------------------ entities

        private EntityLibrary EntityLibrary()
        {
            InventoryItemConfig ammo = Item("item_ammo_pistol", "ITEM_AMMO_PISTOL", ItemGroups.Ammo, 12);
            InventoryItemConfig coin = Item("item_coin", "ITEM_COIN", ItemGroups.Currency, 50);
            var items = new EntityConfig[]
            {
                coin,
                Pickup("pickup_coin", "PICKUP_COIN", coin, 1),
                Item("item_key_brass", "ITEM_KEY_BRASS", ItemGroups.Keys),
                Item("item_bandage", "ITEM_BANDAGE", ItemGroups.Consumables, 5),
                Weapon("weapon_cane", "WEAPON_CANE"),
                Weapon("weapon_pistol", "WEAPON_PISTOL"),
                ammo,
                Pickup("pickup_ammo_pistol", "PICKUP_AMMO_PISTOL", ammo, 6),
                GameSetup.player.Config,
            };
            var package = Asset<EntityPackage>("Core", ("assets", Append(items, Guard())));
            return Asset<EntityLibrary>("EntityLibrary", ("packages", new[] { package }));
        }

        private static EntityConfig[] Append(EntityConfig[] list, EntityConfig more)
        {
            var all = new EntityConfig[list.Length + 1];
            list.CopyTo(all, 0);
            all[list.Length] = more;
            return all;
        }

        private InventoryItemConfig Item(string id, string loc, ItemGroups group = ItemGroups.Equipment, int stack = 1)
        {
            var config = Asset<InventoryItemConfig>(id, ("entityId", id), ("entityType", EntityTypes.Items), ("localizationId", loc),
                ("itemGroup", group), ("stackCountMax", stack));
            GameObject prefab = Prefab(id);
            prefab.AddComponent<BoxCollider>();
            Add<InventoryItem>(prefab, ("config", config));
            Set(config, "prefab", Add<EntityBehaviour>(prefab, ("config", config)));
            return config;
        }

        /// <summary>A pickup in the world that gives its item, quantity on it.</summary>
        private PickupConfig Pickup(string id, string loc, InventoryItemConfig item, int quantity)
        {
            var config = Asset<PickupConfig>(id, ("entityId", id), ("entityType", EntityTypes.Pickups), ("localizationId", loc), ("item", item));
            Set(item, "pickup", config);
            GameObject prefab = Prefab(id);
            // the model the player looks at: a small box on the Interactive layer, selectable
            GameObject modelGo = Go("Model", prefab.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.3f, 0.3f, 0.3f);
            var interaction = Add<InteractiveBehaviour>(modelGo);
            var model = Add<ItemModel>(modelGo, ("collider", box), ("interaction", interaction));
            Set(config, "prefab", Add<ItemPickup>(prefab, ("config", config), ("model", model), ("startQuantity", quantity)));
            return config;
        }

        private WeaponConfig Weapon(string id, string loc)
        {
            var config = Asset<WeaponConfig>(id, ("entityId", id), ("entityType", EntityTypes.Weapons), ("localizationId", loc));
            GameObject prefab = Prefab(id);
            Set(config, "prefab", Add<WeaponEntity>(prefab, ("config", config)));
            return config;
        }

        // ------------------------------------------------------------------ player prefab

        private PlayerEntity Player()
        {
            GameObject root = Prefab("Player");
            root.tag = "Player";
            var cc = root.AddComponent<CharacterController>();
            cc.height = 1.8f; cc.radius = 0.3f; cc.center = new Vector3(0f, 0.9f, 0f); cc.slopeLimit = 45f;
            var body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            root.AddComponent<UnityEngine.AI.NavMeshObstacle>();

            var config = Asset<PlayerConfig>("player", ("entityId", "player"), ("entityType", EntityTypes.Player), ("localizationId", "PLAYER"));

            // children the components find: camera rig, model, hands
            Transform tr = root.transform;
            var cameraRig = Go("Camera Rig", tr, new Vector3(0f, 1.6f, 0f));
            var cams = new PlayerCameraController.CameraSettings
            {
                mainCamera = Camera(cameraRig.transform, "Main Camera", "MainCamera"),
                flareCamera = Camera(cameraRig.transform, "Flare Camera", null),
                viewmodelCamera = Camera(cameraRig.transform, "Viewmodel Camera", null),
                worldUICamera = Camera(cameraRig.transform, "World UI Camera", null),
                uiCamera = Camera(cameraRig.transform, "UI Camera", null),
                dummyCamera = Camera(cameraRig.transform, "Dummy Camera", null),
            };
            cams.worldUICamera.gameObject.AddComponent<CameraController>();
            cams.mainCamera.gameObject.AddComponent<BrightnessContrastGamma>();
            cameraRig.AddComponent<BoxCollider>();

            var modelGo = Go("Model", tr);
            modelGo.AddComponent<Animator>();
            var hitbox = modelGo.AddComponent<CapsuleCollider>();
            var hands = Child<HandsManager>(modelGo.transform, "Hands");
            var rooms = Add<RoomListener>(modelGo, ("collider", hitbox));
            var probe = Add<DynamicProbeLighting>(modelGo, ("config", Asset<DynamicProbeLightingConfig>("Player Probe Lighting",
                ("ignoreCulling", true), ("brightnessMax", 1f))));
            var model = Add<PlayerModel>(modelGo, ("hands", hands), ("roomListener", rooms), ("collider", hitbox), ("hitbox", hitbox),
                ("probeLighting", probe), ("boneRig", BoneRig(modelGo.transform)),
                ("animator", modelGo.GetComponent<Animator>()),
                ("_visibility", Asset<VisibilityConfig>("Player Visibility")),
                ("config", Asset<ActorModelConfig>("Player Model")));

            Set(model, "physics", PhysicsListeners(modelGo.transform));

            // The layers the configs test against: the ground is World/Default, the level's walls
            // that block a reach are World, pickups and doors sit on Interactive.
            LayerMask world = LayerMask.GetMask("Default", "World");
            var mobilityConfig = Asset<PlayerMobilityConfig>("Player Mobility");
            object physics = Get(mobilityConfig, "physics");
            Set(physics, "groundCastLayers", world);
            // A jump launches at the capped fall speed (terminalVelocity 9.82); at 35 the feet rise
            // about the config's jump height (1.55 world units).
            Set(physics, "gravityStrength", 35f);
            PlayerFootsteps(mobilityConfig);
            Set(Get(mobilityConfig, "jump"), "checkLayer", world);
            Set(Get(mobilityConfig, "crouch"), "checkLayer", world);
            var mobility = Add<PlayerMobility>(root, ("of", mobilityConfig));
            var player = Add<PlayerEntity>(root, ("config", config), ("model", model), ("movement", mobility));
            var camera = Add<PlayerCameraController>(cameraRig, ("config", Asset<PlayerCameraConfig>("Player Camera")),
                ("player", player), ("cameras", cams), ("startClampAxisFlags", CameraAxisFlags.Pitch),
                ("startRotationAxisMin", new Vector3(-85f, 0f, 0f)), ("startRotationAxisMax", new Vector3(85f, 0f, 0f)));
            Set(player, "cameraController", camera);
            Add<PlayerHealth>(root, ("od", Asset<PlayerHealthConfig>("Player Health")));
            Add<PlayerSounds>(root, ("config", Asset<EntitySoundConfig>("Player Sounds")),
                ("library", Asset<EntitySoundLibrary>("Player Sound Library")), ("channels", SoundChannels(tr)));
            Add<PlayerInteract>(root, ("config", Asset<PlayerInteractConfig>("Player Interact", ("interactLayer", (LayerMask)LayerMask.GetMask("Interactive")),
                ("blockLayer", LayerHelper.World), ("blockLayerExclTrigger", LayerHelper.World))), ("carrySlot", Go("Carry Slot", cameraRig.transform).transform));
            Add<PlayerEquipment>(root, ("config", Equipment()), ("defaultLoadout", Asset<ItemLoadoutConfig>("Default Loadout")),
                ("rightHandPivot", Go("Right Hand", cameraRig.transform).transform), ("leftHandPivot", Go("Left Hand", cameraRig.transform).transform));
            var presets = new PlayerControlState.Presets
            {
                FPS = Preset("FPS", movement: true, look: true, interact: true, weapons: true, inventory: true, pause: true,
                    flags: PlayerControlFlags.Weapons | PlayerControlFlags.Inventory | PlayerControlFlags.Journal | PlayerControlFlags.Camera),
                inventory = Preset("Inventory", pause: true, inventory: true, flags: PlayerControlFlags.Inventory),
                inventoryExamine = Preset("Inventory Examine", pause: true),
                // Escape closes an examined object and the journal, so it does not pause there
                examine = Preset("Examine"),
                frob = Preset("Frob", look: true),
                journal = Preset("Journal", flags: PlayerControlFlags.Journal),
                telescope = Preset("Telescope", look: true),
                menu = Preset("Menu"),
                wait = Preset("Wait"),
                cutscene = Preset("Cutscene"),
                dead = Preset("Dead"),
                loading = Preset("Loading"),
            };
            Add<PlayerBeastForm>(root, ("config", Asset<EntityBeastFormConfig>("Player Beast Form")));
            Add<PlayerControlState>(root, ("presetConfigs", presets));

            // The player's objects sit on the Player layer, so its own colliders never count as
            // ground, ceiling or blocker.
            int playerLayer = LayerMask.NameToLayer("Player");
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = playerLayer;
            return player;
        }

        /// <summary>The model's trigger spheres, head to feet, that tell mobility what each part touches.</summary>
        private static EntityModelPhysicsLink[] PhysicsListeners(Transform model)
        {
            var parts = new (EntityModelPhysicsFlags flag, float y)[]
            {
                (EntityModelPhysicsFlags.Head, 1.6f), (EntityModelPhysicsFlags.Torso, 1.2f), (EntityModelPhysicsFlags.Body, 0.9f),
                (EntityModelPhysicsFlags.Legs, 0.5f), (EntityModelPhysicsFlags.Feet, 0.1f),
            };
            var links = new EntityModelPhysicsLink[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                GameObject go = Go(parts[i].flag.ToString(), model, new Vector3(0f, parts[i].y, 0f));
                var sphere = go.AddComponent<SphereCollider>();
                sphere.radius = 0.25f;
                sphere.isTrigger = true;
                links[i] = new EntityModelPhysicsLink();
                Set(links[i], "physicsFlag", parts[i].flag);
                Set(links[i], "physicsListener", Add<PhysicsListener>(go, ("collider", sphere)));
            }
            return links;
        }

        /// <summary>The sources each sound channel plays on, three a channel.</summary>
        private static EntitySoundChannel[] SoundChannels(Transform root)
        {
            var channels = new System.Collections.Generic.List<EntitySoundChannel>();
            foreach (EntitySoundChannels ch in Enum.GetValues(typeof(EntitySoundChannels)))
                for (int i = 0; i < 3; i++)
                {
                    var channel = new EntitySoundChannel();
                    Set(channel, "channel", ch);
                    Set(channel, "channelIndex", i);
                    Set(channel, "soundSource", Source(root, $"{ch} {i}"));
                    channels.Add(channel);
                }
            return channels.ToArray();
        }

        /// <summary>An item icon prefab: a canvas with a counter text.</summary>
        private TextIcon Icon(string name)
        {
            GameObject go = Prefab(name);
            go.AddComponent<RectTransform>();
            go.AddComponent<Canvas>();
            return Widgets(Add<TextIcon>(go, ("counterText", TextLine(go.transform, "Counter"))));
        }

        /// <summary>The skeleton a model's bones are looked up on (a root bone only).</summary>
        internal static EntityBoneRig BoneRig(Transform model)
        {
            var rig = Go("Rig", model);
            return Add<EntityBoneRig>(rig.gameObject, ("config", Asset<EntityBoneRigConfig>("Bone Rig")), ("root", Go("Root", rig.transform).transform));
        }

        private static Camera Camera(Transform parent, string name, string tag)
        {
            GameObject go = Go(name, parent);
            if (tag != null) go.tag = tag;
            return go.AddComponent<Camera>();
        }

        private static PlayerControlPreset Preset(string name, bool movement = false, bool look = false, bool interact = false,
            bool weapons = false, bool inventory = false, bool pause = false, PlayerControlFlags? flags = null)
        {
            var p = Asset<PlayerControlPreset>(name);
            if (flags.HasValue) Set(p, "controlFlags", flags.Value);
            p.movement = movement; p.freeLook = look; p.interact = interact; p.examine = interact;
            p.weapons = weapons; p.inventory = inventory; p.allowPause = pause; p.cameraFX = look;
            return p;
        }

        private PlayerEquipmentConfig Equipment()
        {
            // the case takes no grid cell: it is held, not stored in itself
            InventoryItemConfig luggageItem = Set(Item("item_luggage", "ITEM_LUGGAGE"), "gridShape", Vector2Int.zero);
            var config = Asset<PlayerEquipmentConfig>("Player Equipment",
                ("luggageItem", luggageItem), ("monocleItem", Item("item_monocle", "ITEM_MONOCLE")),
                ("invalidPlacementLogText", Text("Invalid Placement", "INVENTORY_INVALID_PLACEMENT")));
            // the case is given as its item and found again by it
            config.inventory.item = luggageItem;
            config.inventory.prefab = Luggage();
            Set(Get(config, "journal"), "journalItem", Item("item_journal", "ITEM_JOURNAL"));
            GameObject monocle = Prefab("Monocle");
            Set(config, "monocle", Add<LensZoom>(monocle, ("soundSrc", Source(monocle.transform, "Sound"))));
            return config;
        }

        private LuggageCase Luggage()
        {
            GameObject root = Prefab("Luggage");
            var inventoryConfig = Asset<InventoryConfig>("Inventory",
                ("inventoryFullLogText", Text("Inventory Full", "INVENTORY_FULL")), ("itemLogText", ItemText("Item", "INVENTORY_ITEM")),
                ("itemRequirementLogText", ItemText("Item Requirement", "INVENTORY_REQUIREMENT")),
                ("itemDroppedText", Text("Item Dropped", "INVENTORY_DROPPED")), ("itemCannotUseText", Text("Item Cannot Use", "INVENTORY_CANNOT_USE")));
            inventoryConfig.counterIcon = Icon("Counter Icon");
            inventoryConfig.equipIcon = Icon("Equip Icon");
            inventoryConfig.shortcutIcon = Icon("Shortcut Icon");
            var canvasGo = Go("Inventory Canvas", root.transform);
            canvasGo.AddComponent<RectTransform>();
            var canvas = canvasGo.AddComponent<Canvas>();
            var inventory = Add<PlayerInventory>(root, ("config", inventoryConfig), ("itemContainer", Go("Items", root.transform).transform));
            var controller = Add<InventoryController>(root, ("config", inventoryConfig), ("inventory", inventory), ("mainCanvas", canvas));
            GameObject cellGo = Prefab("Inventory Cell");
            cellGo.AddComponent<RectTransform>();
            cellGo.AddComponent<Image>();
            var cell = Widgets(Add<InventoryCell>(cellGo, ("config", Asset<InventoryCellConfig>("Inventory Cell")),
                ("fader", Widget<FadeImage>(cellGo.transform, "Fader"))));
            var grid = Window<InventoryGrid>(canvasGo.transform, "Grid", ("gridId", "main"), ("inventory", inventory), ("cellPrefab", cell),
                ("controller", controller), ("size", new Vector2Int(8, 6)), ("gridType", InventoryGridTypeFlags.Storage),
                ("itemSortFlags", (ItemGroupSortFlags)((1 << 11) - 1)));
            Set(inventory, "controller", controller);
            Set(inventory, "grids", new[] { grid });
            var model = Go("Model", root.transform);
            var luggage = Add<LuggageCase>(root, ("inventory", inventory), ("controller", controller), ("model", model),
                ("animator", model.AddComponent<Animator>()), ("soundSource", Source(root.transform, "Sound")));
            var shelfGo = Go("Shelf", model.transform);
            Set(luggage, "shelf", Add<LuggageCaseShelf>(shelfGo, ("luggageCase", luggage), ("soundSource", Source(shelfGo.transform, "Shelf Sound"))));
            return luggage;
        }
    }
}
