using System;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.World;
using Elnevel.World.Rooms;
using TMPro;
using UnityEngine;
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
            // the full-screen overlays: the monocle's lens, the beast form's flash, the water's tint
            // and the bleeding vignette, their images clear until the game fades them in
            var overlays = new[]
            {
                Overlay(HUDOverlayFlags.Monocle, Widget<ScreenElement>(h, "Monocle Overlay")),
                Overlay(HUDOverlayFlags.Beastform, Widget<FlashController>(h, "Beastform Overlay")),
                Overlay(HUDOverlayFlags.Underwater, hud.underwater),
                Overlay(HUDOverlayFlags.Bleeding, hud.bleeding),
            };
            foreach (InGameHUD.HUDOverlay overlay in overlays) overlay.element.targetImage.color = Color.clear;
            Set(hud, "overlays", overlays);
            return hud;
        }

        private static InGameHUD.HUDOverlay Overlay(HUDOverlayFlags flag, ScreenElement element) =>
            new InGameHUD.HUDOverlay { flag = flag, element = element };

        private static Sprite Icon(int index)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            sprite.name = "Visibility " + index;
            return sprite;
        }

        /// <summary>
        /// The window a readable opens in: the note's pages (title, body, page number) and the map,
        /// one shown at a time.
        /// </summary>
        private ReadableWindow ReadableWindow()
        {
            var window = Window<ReadableWindow>(prefabs, "Readable Window");
            Transform w = window.transform;
            var note = Widget<ReadableNoteUI>(w, "Note");
            Transform n = note.transform;
            GameObject pageGo = Go("Page", n);
            pageGo.AddComponent<RectTransform>();
            Transform pt = pageGo.transform;
            var page = Widgets(Add<ReadableWindowPage>(pageGo, ("titleText", TextLine(pt, "Readable Title")),
                ("contentText", TextLine(pt, "Readable Text")), ("pageNumberText", TextLine(pt, "Readable Page Number"))));
            var paginator = Widget<Paginator>(n, "Paginator", ("leftText", TextLine(n, "Page Left")), ("rightText", TextLine(n, "Page Right")),
                ("pageLeftNumberText", TextLine(n, "Page Left Number")), ("pageRightNumberText", TextLine(n, "Page Right Number")),
                ("spriteConfig", Asset<PageSpriteConfig>("Page Sprites")));
            Set(Set(note, "pageWindow", page), "paginator", paginator);
            Set(window, "readableNote", note);
            // the map, with its side panel listing the maps of its set, one button each
            GameObject panel = Go("Map Areas", w);
            panel.AddComponent<RectTransform>();
            RectTransform contents = Widget<RectTransform>(panel.transform, "Contents");
            GameObject button = Go("Map Area Button", contents);
            button.AddComponent<RectTransform>();
            button.AddComponent<Button>().targetGraphic = button.AddComponent<Image>();
            Widget<TextMeshProUGUI>(button.transform, "Label");
            Set(window, "readableMap", Widget<ReadableMapUI>(w, "Map", ("areaPanel", panel), ("areaContents", contents),
                ("areaButtonTemplate", button)));
            return window;
        }

        // ------------------------------------------------------------------ entities

        /// <summary>The readables the level places: a note on paper, and a map that the journal keeps.</summary>
        public ReadableConfig Note, Map;
        public EntityConfig Crate;
        /// <summary>What the level's shop counter sells.</summary>
        public InventoryItemConfig ShopStock;

        private EntityLibrary EntityLibrary()
        {
            InventoryItemConfig ammo = Item("item_ammo_pistol", "ITEM_AMMO_PISTOL", ItemGroups.Ammo, 12);
            InventoryItemConfig coin = Item("item_coin", "ITEM_COIN", ItemGroups.Currency, 50);
            PickupConfig coinPickup = Pickup("pickup_coin", "PICKUP_COIN", coin, 1);
            PlayerWeaponConfig cane = Cane(), pistol = Pistol(ammo), lantern = equipment.offhands.lantern;
            InventoryItemConfig bandage = ShopStock = Bandage(coin);
            // a brass key lying in the world: which lock it opens is set on each placed one (keyId)
            InventoryItemConfig key = Item("item_key_brass", "ITEM_KEY_BRASS", ItemGroups.Keys);
            Pickup("pickup_key_brass", "PICKUP_KEY_BRASS", key, 1);
            var items = new EntityConfig[]
            {
                coin, coinPickup,
                key, key.Pickup,
                bandage, bandage.Pickup,
                cane, cane.ItemType, cane.ItemType.Pickup,
                pistol, pistol.ItemType, pistol.ItemType.Pickup,
                ammo,
                Pickup("pickup_ammo_pistol", "PICKUP_AMMO_PISTOL", ammo, 6),
                GameSetup.player.Config,
                luggageItem, monocleItem, journalItem,
                lantern, lantern.ItemType, lantern.ItemType.Pickup,
            };
            Note = Asset<ReadableConfig>("readable_note_cellar", ("entityId", "readable_note_cellar"), ("entityType", EntityTypes.Readables),
                ("localizationId", "NOTE_CELLAR"), ("readableType", ReadableTypes.Document), ("showTitle", true));
            Map = Asset<MapConfig>("map_grounds", ("entityId", "map_grounds"), ("entityType", EntityTypes.Readables),
                ("localizationId", "MAP_GROUNDS"), ("readableType", ReadableTypes.Map), ("showTitle", true),
                ("mapSprite", Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero)));
            Crate = CrateConfig();
            items = Append(Append(Append(items, Note), Map), Crate);
            var package = Asset<EntityPackage>("Core", ("assets", Append(items, Guard())));
            return Asset<EntityLibrary>("EntityLibrary", ("packages", new[] { package, ResearchPackage() }));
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
            Add<InventoryItem>(prefab, ("config", config));
            Set(config, "prefab", Add<EntityBehaviour>(prefab, ("config", config)));
            return config;
        }

        /// <summary>
        /// A wooden crate: a loose body the player lifts and throws, its model a box on the
        /// Interactive layer with a sound source for its knocks.
        /// </summary>
        private EntityConfig CrateConfig()
        {
            var config = Asset<EntityConfig>("prop_crate", ("entityId", "prop_crate"), ("entityType", EntityTypes.Props), ("localizationId", "PROP_CRATE"));
            GameObject prefab = Prefab("prop_crate");
            prefab.AddComponent<Rigidbody>();
            GameObject modelGo = Go("Model", prefab.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.4f, 0.4f, 0.4f);
            var model = Add<EntityModel>(modelGo, ("collider", box), ("interaction", Add<InteractiveBehaviour>(modelGo)),
                ("soundSources", new[] { Source(modelGo.transform, "Impact Sound") }));
            Add<PhysicsBehaviour>(prefab, ("config", Asset<PhysicsConfig>("Crate Physics")),
                ("carryConfig", Asset<PhysicsCarryConfig>("Crate Carry")), ("collider", box));
            Set(config, "prefab", Add<PhysicsEntity>(prefab, ("config", config), ("model", model)));
            return config;
        }

        /// <summary>A bandage: using one spends one of the stack and gives back 25 life at once.</summary>
        private InventoryItemConfig Bandage(InventoryItemConfig coin)
        {
            var heal = new Entity.Effects.EntityStatModifier();
            Defaults(heal);
            Set(heal, "stat", EntityStats.LifeAmount);
            Set(heal, "modifyType", EntityStatModifyType.Add);
            Set(heal, "valueMin", 25f);
            Set(heal, "valueMax", 25f);
            var effect = Asset<Entity.Effects.EntityEffect>("Bandage Heal", ("effectId", "heal_bandage"), ("modifiers", new[] { heal }));
            InventoryItemConfig bandage = Set(Set(Item("item_bandage", "ITEM_BANDAGE", ItemGroups.Consumables, 5), "useEffect", effect), "allowQuickUse", true);
            // sold for ten coins, bought back for five
            Set(bandage, "tradeValue", new[] { new ItemTypeValue { itemType = coin, buyValue = 10, sellValue = 5 } });
            // a loose body: laid down where the player places it, and weighed on the merchant's scale
            Pickup("pickup_bandage", "PICKUP_BANDAGE", bandage, 1, loose: true);
            return bandage;
        }

        /// <summary>
        /// A pickup in the world that gives its item, quantity on it. Its body rests where it lies
        /// (in the level or in a merchant's tray) until dropped, or falls when loose; the pickup
        /// turns its collider off while it flies to the player.
        /// </summary>
        private PickupConfig Pickup(string id, string loc, InventoryItemConfig item, int quantity, bool loose = false)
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
            prefab.AddComponent<Rigidbody>().isKinematic = !loose;
            Add<PhysicsBehaviour>(prefab, ("config", Asset<PhysicsConfig>(id + " Physics")),
                ("carryConfig", Asset<PhysicsCarryConfig>(id + " Carry")), ("collider", box));
            return config;
        }

        /// <summary>
        /// The cane: one swing on the fire button, a short ray ahead that strikes what stands on the
        /// AI or a physics layer within reach.
        /// </summary>
        private PlayerWeaponConfig Cane()
        {
            LayerMask hit = LayerHelper.CreateMask(LayerTypes.AI, LayerTypes.PhysicsSmall, LayerTypes.PhysicsMedium, LayerTypes.PhysicsLarge);
            WeaponAttackState swing = Asset<WeaponAttackState>("Cane Swing", ("duration", 0.3f), ("hitLayer", hit),
                ("hitscans", new[] { Hitscan(2.5f, hit) }),
                ("damage", Asset<DamageConfig>("Cane Damage", ("amountMin", 15), ("amountMax", 15))));
            return PlayerWeapon("weapon_cane", "WEAPON_CANE", "item_cane", Attack("Cane", "swing", swing, null, 0));
        }

        /// <summary>
        /// The pistol: each shot a long ray that costs one loaded round of pistol ammunition; a
        /// magazine of six, reloaded a round at a time from the ammunition the player carries.
        /// </summary>
        private PlayerWeaponConfig Pistol(InventoryItemConfig ammo)
        {
            LayerMask hit = LayerHelper.CreateMask(LayerTypes.AI, LayerTypes.World, LayerTypes.Hitbox);
            // the report: loud to the ears of AI (Major, heard within a hearing config's major
            // range) and carried much farther than a footstep
            var report = Asset<Elnevel.Sound.SoundAsset>("Pistol Report", ("clips", new[] { AudioClip.Create("pistol_shot", 22050, 1, 44100, false) }),
                ("AILevelMin", Elnevel.AI.AISoundType.Major), ("AILevelMax", Elnevel.AI.AISoundType.Major), ("rangeMax", 30f));
            WeaponAttackState shot = Asset<WeaponAttackState>("Pistol Shot", ("duration", 0.4f), ("hitLayer", hit),
                ("ammoCost", 1), ("hitscans", new[] { Hitscan(40f, hit) }), ("soundAsset", report),
                ("contactTable", ImpactFX),
                ("damage", Asset<DamageConfig>("Pistol Damage", ("amountMin", 40), ("amountMax", 40), ("damageType", DamageTypeFlags.Ballistic))));
            PlayerWeaponConfig pistol = PlayerWeapon("weapon_pistol", "WEAPON_PISTOL", "item_pistol", Attack("Pistol", "fire", shot, ammo, 1));
            var round = Asset<WeaponAmmoTypeConfig>("Pistol Round", ("itemType", ammo));
            // each feed plays the reload clip, whose event puts one round in
            var feed = Asset<WeaponReloadState>("Pistol Feed", ("duration", 0.3f), ("ammoFeedCount", 1), ("playAnimation", true));
            Set(pistol, "ammoTypes", Asset<WeaponAmmoTypeGroupConfig>("Pistol Ammo Types", ("ammoTypes", new[] { round })));
            Set(pistol, "ammoCapacityMax", 6);
            Set(pistol, "reload", Asset<WeaponReloadSequence>("Pistol Reload", ("open", State("Pistol Open", 0.3f)), ("feed", feed),
                ("close", State("Pistol Close", 0.3f)), ("playAnimation", false)));
            var reloadClip = new AnimationClip { name = "Reload", length = 0.3f };
            reloadClip.events = new[] { new AnimationEvent { time = 0.1f, functionName = "OnReloadFeed", intParameter = 1 } };
            var viewmodel = (WeaponViewmodel)Get(pistol, "viewmodel");
            // the source the shot's report plays on (the model's first)
            Set(viewmodel, "soundSources", new[] { Source(viewmodel.transform, "Pistol Sound") });
            viewmodel.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController(new[] { reloadClip },
                new AnimatorControllerParameter { name = "Reload" });
            Add<WeaponAnimEventListener>(viewmodel.gameObject, ("target", viewmodel));
            Set(pistol.ItemType, "loadedType", ammo);
            Set(pistol.ItemType, "loadedCountMax", 6);
            return pistol;
        }

        private static WeaponHitscanEvent Hitscan(float reach, LayerMask layers)
        {
            var ray = new WeaponHitscanEvent();
            Defaults(ray);
            Set(ray, "rayDistance", reach);
            Set(ray, "rayHitLayers", layers);
            return ray;
        }

        /// <summary>An attack on the fire button: one press runs one sequence of the given state, paying its ammunition.</summary>
        private static PlayerWeaponAttack Attack(string weapon, string id, WeaponAttackState state, InventoryItemConfig ammo, int cost)
        {
            var sequence = Asset<WeaponAttackSequence>(weapon + " Attack Sequence", ("states", new WeaponState[] { state }), ("playAnimation", false));
            var input = new PlayerWeaponInput();
            Defaults(input);
            Set(input, "sequence", sequence);
            return Asset<PlayerWeaponAttack>(weapon + " Attack", ("attackId", id), ("input", new[] { input }), ("ammoType", ammo), ("ammoCost", cost));
        }

        private static WeaponState State(string name, float duration) => Asset<WeaponState>(name, ("duration", duration));

        private static WeaponBasicSequence Basic(string name) =>
            Asset<WeaponBasicSequence>(name, ("states", new[] { State(name + " State", 0.2f) }), ("playAnimation", false));

        /// <summary>
        /// A player weapon and the inventory item that carries it (group Weapons): the item is what
        /// GIVE, SPAWN and pickups hand over, the weapon what is drawn from it.
        /// </summary>
        private PlayerWeaponConfig PlayerWeapon(string id, string loc, string itemId, PlayerWeaponAttack attack)
        {
            var weapon = Asset<PlayerWeaponConfig>(id, ("entityId", id), ("entityType", EntityTypes.Weapons), ("localizationId", loc),
                ("attacks", attack ? new WeaponAttack[] { attack } : new WeaponAttack[0]), ("requireReleaseAfterDraw", false),
                ("draw", Basic(loc + " Draw")), ("holster", Basic(loc + " Holster")));
            Set(weapon, "prefab", Add<PlayerWeapon>(Prefab(id), ("config", weapon)));
            // the model in the player's hands, drawn by the viewmodel camera
            GameObject viewmodel = Prefab(id + " Viewmodel");
            Set(weapon, "viewmodel", Add<WeaponViewmodel>(viewmodel, ("animator", viewmodel.AddComponent<Animator>())));
            InventoryItemConfig item = Item(itemId, loc, ItemGroups.Weapons);
            Set(item, "weapon", weapon);
            Set(weapon, "itemType", item);
            // lying in the world, it is picked up as its item
            Pickup(itemId.Replace("item_", "pickup_"), loc, item, 1);
            return weapon;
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
            // the main camera carries the camera controller, the other cameras hang under it
            var cameraRig = Go("Main Camera", tr, new Vector3(0f, 1.6f, 0f));
            cameraRig.tag = "MainCamera";
            var cams = new PlayerCameraController.CameraSettings
            {
                mainCamera = cameraRig.AddComponent<Camera>(),
                flareCamera = Camera(cameraRig.transform, "Flare Camera", null),
                viewmodelCamera = Camera(cameraRig.transform, "Viewmodel Camera", null),
                worldUICamera = Camera(cameraRig.transform, "World UI Camera", null),
                uiCamera = Camera(cameraRig.transform, "UI Camera", null),
                dummyCamera = Camera(cameraRig.transform, "Dummy Camera", null),
            };
            cams.worldUICamera.gameObject.AddComponent<CameraController>();
            cams.mainCamera.gameObject.AddComponent<BrightnessContrastGamma>();
            CameraEffects(cams.mainCamera);
            cameraRig.AddComponent<BoxCollider>();

            var modelGo = Go("Model", tr);
            modelGo.AddComponent<Animator>();
            var hitbox = modelGo.AddComponent<CapsuleCollider>();
            // the body's hitbox, as tall as the controller: what strikes and touch senses meet
            GameObject hitboxGo = Go("Hitbox", modelGo.transform);
            var bodyHitbox = hitboxGo.AddComponent<CapsuleCollider>();
            bodyHitbox.height = cc.height; bodyHitbox.radius = cc.radius; bodyHitbox.center = cc.center;
            var hands = Child<HandsManager>(modelGo.transform, "Hands");
            var rooms = Add<RoomListener>(modelGo, ("collider", hitbox));
            var probe = Add<DynamicProbeLighting>(modelGo, ("config", Asset<DynamicProbeLightingConfig>("Player Probe Lighting",
                ("ignoreCulling", true), ("brightnessMax", 1f))));
            var model = Add<PlayerModel>(modelGo, ("hands", hands), ("roomListener", rooms), ("collider", hitbox), ("hitbox", bodyHitbox),
                ("probeLighting", probe), ("boneRig", BoneRig(modelGo.transform)),
                ("animator", modelGo.GetComponent<Animator>()),
                ("_visibility", Asset<VisibilityConfig>("Player Visibility")),
                ("config", Asset<ActorModelConfig>("Player Model")));

            Set(model, "physics", PhysicsListeners(modelGo.transform));
            Set(model, "hitboxes", new EntityHitbox[] { Add<PlayerHitbox>(hitboxGo, ("collider", bodyHitbox)) });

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
            Set(Get(mobilityConfig, "climbable"), "grabCheckLayer", (LayerMask)LayerMask.GetMask("Climbable"));
            Set(Get(mobilityConfig, "climbable"), "ropeControllerRadius", 0.2f);   // narrower than the 0.3 capsule, on a rope
            var mobility = Add<PlayerMobility>(root, ("of", mobilityConfig));
            var player = Add<PlayerEntity>(root, ("config", config), ("model", model), ("movement", mobility));
            var camera = Add<PlayerCameraController>(cameraRig, ("config", Asset<PlayerCameraConfig>("Player Camera")),
                ("player", player), ("cameras", cams), ("startClampAxisFlags", CameraAxisFlags.Pitch),
                ("startRotationAxisMin", new Vector3(-85f, 0f, 0f)), ("startRotationAxisMax", new Vector3(85f, 0f, 0f)));
            Set(player, "cameraController", camera);
            // the body stays where it fell: the game resets to the last save after the death sequence
            Add<PlayerHealth>(root, ("od", Asset<PlayerHealthConfig>("Player Health", ("deathType", EntityDeathTypes.None))));
            Add<PlayerSounds>(root, ("config", Asset<EntitySoundConfig>("Player Sounds")),
                ("library", Asset<EntitySoundLibrary>("Player Sound Library")), ("channels", SoundChannels(tr)),
                ("listener", Child<Elnevel.Sound.SoundListener>(cameraRig.transform, "Ears", ("owner", root), ("roomListener", rooms))));
            Add<PlayerInteract>(root, ("config", Asset<PlayerInteractConfig>("Player Interact", ("interactLayer", (LayerMask)LayerMask.GetMask("Interactive")),
                ("blockLayer", LayerHelper.World), ("blockLayerExclTrigger", LayerHelper.World), ("examinableWindow", ReadableWindow()),
                ("placing", new PlayerInteractConfig.PlaceSettings { placeLayers = LayerMask.GetMask("Default", "World", "Interactive"), placeTargetLayer = LayerTypes.Placement }))), ("carrySlot", Go("Carry Slot", cameraRig.transform).transform));
            Add<PlayerEquipment>(root, ("config", Equipment()), ("defaultLoadout", Asset<ItemLoadoutConfig>("Default Loadout")),
                ("rightHandPivot", Go("Right Hand", cameraRig.transform).transform), ("leftHandPivot", Go("Left Hand", cameraRig.transform).transform));
            var presets = new PlayerControlState.Presets
            {
                FPS = Preset("FPS", movement: true, look: true, interact: true, weapons: true, inventory: true, pause: true,
                    hud: HUDFlags.Crosshair | HUDFlags.Visibility, flags: PlayerControlFlags.Weapons | PlayerControlFlags.Inventory | PlayerControlFlags.Journal | PlayerControlFlags.Camera),
                inventory = Preset("Inventory", pause: true, inventory: true, hud: HUDFlags.Cursor, flags: PlayerControlFlags.Inventory),
                inventoryExamine = Preset("Inventory Examine", pause: true),
                // Escape closes an examined object and the journal, so it does not pause there; the
                // interact key closes what is examined
                examine = Preset("Examine", interact: true),
                frob = Preset("Frob", look: true, hud: HUDFlags.Crosshair | HUDFlags.Visibility),
                journal = Preset("Journal", flags: PlayerControlFlags.Journal),
                telescope = Preset("Telescope", look: true, hud: HUDFlags.Visibility),
                menu = Preset("Menu"),
                wait = Preset("Wait"),
                cutscene = Preset("Cutscene"),
                dead = Preset("Dead"),
                loading = Preset("Loading"),
            };
            Add<PlayerBeastForm>(root, ("config", BeastForm()));
            // what items' use effects and the beast form's transitions apply to
            Add<Entity.Effects.EntityStatus>(root);
            Add<PlayerControlState>(root, ("presetConfigs", presets));

            // The player's objects sit on the Player layer, so its own colliders never count as
            // ground, ceiling or blocker.
            int playerLayer = LayerMask.NameToLayer("Player");
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = playerLayer;
            // but the hitbox sits on the Hitbox layer, apart from the volumes the body walks into
            hitboxGo.layer = (int)LayerTypes.Hitbox;
            HitboxCollisions();
            return player;
        }

        /// <summary>
        /// The project's collision matrix for the Hitbox layer: a hitbox meets only what strikes or
        /// touches it (other hitboxes, hurtboxes, projectiles) and the world's solid surfaces, not
        /// the trigger volumes, water or rooms that the body's controller and listeners enter.
        /// </summary>
        private static void HitboxCollisions()
        {
            foreach (LayerTypes layer in Enum.GetValues(typeof(LayerTypes)))
                if (layer != LayerTypes.Hitbox && layer != LayerTypes.Hurtbox && layer != LayerTypes.Projectile && layer != LayerTypes.World)
                    UnityEngine.Physics.IgnoreLayerCollision((int)LayerTypes.Hitbox, (int)layer);
        }

        /// <summary>
        /// The player's beast form: one mode, the wolf, entered and left with a flash of the HUD's
        /// beast form overlay; as he enters it he goes on all fours, his body and view lower by
        /// two fifths, until it ends.
        /// </summary>
        private static EntityBeastFormConfig BeastForm()
        {
            var stance = new EntityPropertyModifier();
            Defaults(stance);
            Set(Set(Set(stance, "propertyId", "controllerHeightModifier"), "operation", MathArithmeticOperation.Multiply), "floatValue", 0.6f);
            var mobility = new EntityComponentModifier();
            Defaults(mobility);
            Set(Set(Set(mobility, "nameId", "wolf_stance"), "componentId", "component_mobility"), "modifiers", new[] { stance });
            var property = new EntityBeastFormModeProperty();
            Defaults(property);
            Set(Set(property, "stageFlags", EntityBeastFormStageFlags.Enter), "modifiers", new[] { mobility });
            var config = Asset<EntityBeastFormConfig>("Player Beast Form",
                ("modes", new[] { Asset<EntityBeastFormMode>("Wolf Form", ("modeId", "form_wolf"), ("properties", new[] { property })) }));
            foreach (string transition in new[] { "formEnterTransition", "formExitWarningTransition", "formExitTransition" })
            {
                object t = Get(config, transition);
                Set(t, "duration", 0.5f);
                Set(t, "screenFlash", Asset<ScreenFlashConfig>("Beast Form Flash"));
            }
            return config;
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
            bool weapons = false, bool inventory = false, bool pause = false, HUDFlags hud = HUDFlags.None, PlayerControlFlags? flags = null)
        {
            var p = Asset<PlayerControlPreset>(name, ("HUDFlags", hud));
            if (flags.HasValue) Set(p, "controlFlags", flags.Value);
            p.movement = movement; p.freeLook = look; p.interact = interact; p.examine = interact;
            p.weapons = weapons; p.inventory = inventory; p.allowPause = pause; p.cameraFX = look;
            return p;
        }

        private PlayerEquipmentConfig equipment;
        private InventoryItemConfig luggageItem, monocleItem, journalItem;

        private PlayerEquipmentConfig Equipment()
        {
            // the case takes no grid cell: it is held, not stored in itself
            luggageItem = Set(Item("item_luggage", "ITEM_LUGGAGE"), "gridShape", Vector2Int.zero);
            monocleItem = Set(Item("item_monocle", "ITEM_MONOCLE"), "subGroupIndex", (int)ItemEquipmentTypes.Eye);
            // the journal is kept with the case, not in a grid cell
            journalItem = Set(Set(Item("item_journal", "ITEM_JOURNAL", ItemGroups.Miscellaneous), "subGroupIndex", (int)ItemMiscTypes.Journal),
                "gridShape", Vector2Int.zero);
            var config = Asset<PlayerEquipmentConfig>("Player Equipment",
                ("luggageItem", luggageItem), ("monocleItem", monocleItem),
                ("invalidPlacementLogText", Text("Invalid Placement", "INVENTORY_INVALID_PLACEMENT")));
            // the case is given as its item and found again by it
            config.inventory.item = luggageItem;
            config.inventory.prefab = Luggage();
            // the case is set down on the ground in front of the feet, clear of the level's walls
            config.inventory.placeLayer = LayerMask.GetMask("Default", "World");
            config.inventory.blockLayer = LayerHelper.World;
            config.inventory.placePoint = new Vector3(0f, 0f, 0.8f);
            config.inventory.placeRadius = 0.2f;
            config.inventory.placeMaxHeight = 1f;
            object journal = Get(config, "journal");
            Set(journal, "journalItem", journalItem);
            Set(journal, "journalController", Journal());
            GameObject monocle = Prefab("Monocle");
            Set(config, "monocle", Add<LensZoom>(monocle, ("soundSrc", Source(monocle.transform, "Sound"))));
            config.offhands.lantern = Lantern();
            return equipment = config;
        }

        /// <summary>
        /// The journal the journal key opens: the book in the player's hands, its window on the
        /// pages. The book's clips lay the window open once the book is up (SetWindowOpen) and
        /// change the section shown halfway through a page turn (OnTurnPageApplyEvent).
        /// </summary>
        private PlayerJournal Journal()
        {
            GameObject go = Prefab("Journal");
            GameObject book = Go("Book", go.transform);
            GameObject bookModel = Go("Viewmodel", book.transform);
            var open = new AnimationClip { name = "Open", length = 0.5f };
            open.events = new[] { new AnimationEvent { time = 0.4f, functionName = "SetWindowOpen" } };
            var turn = new AnimationClip { name = "PageTurn", length = 0.4f };
            turn.events = new[] { new AnimationEvent { time = 0.2f, functionName = "OnTurnPageApplyEvent" } };
            var close = new AnimationClip { name = "Close", length = 0.4f };
            var animator = bookModel.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(new[] { open, turn, close },
                new AnimatorControllerParameter { name = "Open" }, new AnimatorControllerParameter { name = "PageTurn" },
                new AnimatorControllerParameter { name = "Close" });
            var sequences = new[]
            {
                BookMotion("journal_open", "Open", 0.5f), BookMotion("journal_close", "Close", 0.4f),
                BookMotion("journal_close_fast", "Close", 0.1f),
                BookMotion("journal_pageturn_left", "PageTurn", 0.4f), BookMotion("journal_pageturn_right", "PageTurn", 0.4f),
            };
            var config = Asset<JournalConfig>("Journal Config", ("sections", new[]
            {
                Section("documents", JournalSectionFlags.Documents, 0), Section("maps", JournalSectionFlags.Maps, 1),
                Section("research", JournalSectionFlags.Research, 2),
            }));
            Set(Get(config, "animation"), "sequences", sequences);
            var journal = Add<PlayerJournal>(go, ("config", config), ("controller", book.transform),
                ("viewmodel", Add<EntityViewmodel>(bookModel, ("animator", animator))), ("soundSource", Source(go.transform, "Sound")),
                ("window", JournalWindow(book.transform, "documents", "maps", "research")));
            Add<PlayerJournalAnimEventListener>(bookModel, ("journal", journal));
            return journal;
        }

        /// <summary>One of the book's motions: its clip started by the trigger of that name, lasting the given time.</summary>
        private static Animation.AnimationSequence BookMotion(string id, string trigger, float duration)
        {
            object play = new Animation.AnimatorPlayParameters();
            Set(Set(play, "animationId", trigger), "animationVarType", Animation.AnimatorParameterType.Trigger);
            var sequence = new Animation.AnimationSequence();
            Defaults(sequence);
            Set(Set(Set(sequence, "sequenceId", id), "playParams", (Animation.AnimatorPlayParameters)play), "duration", duration);
            return sequence;
        }

        /// <summary>A section of the journal: its tab, and on the left page its panel of entries, both named by its id.</summary>
        private static JournalSectionConfig Section(string id, JournalSectionFlags flags, int tab)
        {
            var page = new JournalSectionConfig.PageSettings();
            Defaults(page);
            Set(Set(Set(page, "pageIndex", 0), "panelIds", new[] { id }), "header", Set(Get(page, "header"), "headerId", id));
            return Asset<JournalSectionConfig>("Journal Section " + id, ("sectionId", id), ("sectionFlags", flags), ("tabIndex", tab),
                ("pages", new[] { page }));
        }

        /// <summary>
        /// The journal's window: a strip with a tab for each section (the keys 1, 2, 3 turn to
        /// them) and the left page with a panel for each, listing the section's entries.
        /// </summary>
        private JournalUI JournalWindow(Transform book, params string[] sections)
        {
            var window = Window<JournalUI>(book, "Journal Window");
            Transform w = window.transform;
            var strip = Window<JournalWindow>(w, "Journal Tabs");
            var page = Window<JournalWindow>(w, "Journal Page", ("header", TextLine(w, "Journal Header")));
            var tabs = new JournalTab[sections.Length];
            var panels = new JournalPanel[sections.Length];
            for (int i = 0; i < sections.Length; i++)
            {
                string id = sections[i];
                // a tab rests in the strip, not held to another transform
                tabs[i] = Set(Window<JournalTab>(strip.transform, "Tab " + id, ("tabId", id)), "parentConstraint", null);
                Set(tabs[i], "button", MenuButtonOn(tabs[i].transform, "Tab Button"));
                // each entry a button whose label is named by its list, a line a fifth of the list's height
                MenuButton entry = MenuButtonOn(prefabs, "Journal Entry " + id);
                entry.Label.name = "Journal Entry " + id;
                ((RectTransform)entry.transform).sizeDelta = new Vector2(100f, 20f);
                panels[i] = Window<JournalPanel>(page.transform, "Panel " + id, ("panelId", id));
                Set(panels[i], "categoryButtonList", Window<MenuButtonList>(panels[i].transform, "List " + id, ("buttonPrefab", entry)));
            }
            Set(strip, "tabs", tabs);
            Set(page, "panels", panels);
            Set(Set(window, "tabsSectionWindow", strip), "pageWindowLeft", page);
            Set(window, "paginator", Widget<Paginator>(w, "Journal Paginator", ("spriteConfig", Asset<PageSpriteConfig>("Journal Page Sprites"))));
            return window;
        }

        /// <summary>
        /// The hand lantern, held in the off hand: a player weapon without attacks that the lantern
        /// key draws and holsters, its light on the lantern's model.
        /// </summary>
        private PlayerWeaponConfig Lantern()
        {
            PlayerWeaponConfig lantern = PlayerWeapon("weapon_lantern", "ITEM_LANTERN", "item_lantern", null);
            Set(Set(lantern.ItemType, "itemGroup", ItemGroups.Equipment), "subGroupIndex", (int)ItemEquipmentTypes.Offhand);
            GameObject prefab = lantern.Prefab.gameObject;
            // the flame: a point light in the lantern's model (its viewmodel), lit while drawn and
            // carried with the player's hand
            var viewmodel = (WeaponViewmodel)Get(lantern, "viewmodel");
            GameObject lightGo = Go("Light", viewmodel.transform);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6f;
            light.intensity = 2f;
            light.color = new Color(1f, 0.85f, 0.6f);
            var group = Add<RendererGroup>(lightGo);
            var lightSource = Add<Elnevel.World.Lighting.LightSource>(lightGo, ("lights", new[] { light }), ("rendererGroup", group),
                ("isDynamic", true), ("saveState", false));
            Set(viewmodel, "lightSource", lightSource);
            Add<HandLantern>(prefab, ("config", Asset<HandLanternConfig>("Hand Lantern")), ("weapon", prefab.GetComponent<PlayerWeapon>()),
                ("renderGroup", group), ("light", light), ("lightSource", lightSource));
            return lantern;
        }

        /// <summary>
        /// The window a right click on an item in the case opens: a button for each action the item
        /// allows (use, examine, drop, ...); F presses the one selected.
        /// </summary>
        private ItemActionWindow ActionWindow()
        {
            var window = Window<ItemActionWindow>(prefabs, "Item Action Window", ("buttonPrefab", MenuButtonOn(prefabs, "Item Action Button")));
            GameObject background = Go("Background", window.transform);
            Set(window, "background", background.AddComponent<RectTransform>());
            return window;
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
            inventoryConfig.actionWindowPrefab = ActionWindow();
            var canvasGo = Go("Inventory Canvas", root.transform);
            canvasGo.AddComponent<RectTransform>();
            var canvas = canvasGo.AddComponent<Canvas>();
            // the case's grids are drawn on the case itself, seen through the world UI camera
            canvas.renderMode = RenderMode.WorldSpace;
            var inventory = Add<PlayerInventory>(root, ("config", inventoryConfig), ("itemContainer", Go("Items", root.transform).transform));
            var controller = Add<InventoryController>(root, ("config", inventoryConfig), ("inventory", inventory), ("mainCanvas", canvas),
                ("soundSource", Source(root.transform, "Inventory Sound")));
            GameObject cellGo = Prefab("Inventory Cell");
            cellGo.AddComponent<RectTransform>();
            cellGo.AddComponent<Image>();
            var cell = Widgets(Add<InventoryCell>(cellGo, ("config", Asset<InventoryCellConfig>("Inventory Cell")),
                ("fader", Widget<FadeImage>(cellGo.transform, "Fader"))));
            // the storage side of the case: the panel the open case shows, the grid on it
            GameObject panelGo = Go("Storage Panel", canvasGo.transform);
            panelGo.AddComponent<RectTransform>();
            panelGo.AddComponent<Canvas>();
            panelGo.AddComponent<GraphicRaycaster>();
            var panel = Widgets(Add<InventoryPanel>(panelGo, ("inventory", inventory), ("panelType", InventoryPanelTypes.Storage)));
            Set(controller, "panels", new[] { panel });
            var grid = Window<InventoryGrid>(panelGo.transform, "Grid", ("gridId", "main"), ("inventory", inventory), ("cellPrefab", cell), ("panel", panel),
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
