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
    /// <summary>
    /// The project's assets as the editor would have saved them: ScriptableObjects with plain
    /// values, and the prefabs (GameManager, console, player, entity models) as template objects
    /// under one inactive holder, so that only their instances wake.
    /// </summary>
    internal sealed class Assets
    {
        public const string TitleLevel = "Title";
        public const string LoadingLevel = "Loading";
        public const string PlayLevel = "Tutorial";

        public GameSetup GameSetup;
        public LevelDatabase LevelDatabase;
        public LevelSetupConfig LevelSetup;
        public AIFaction PlayerFaction, GuardFaction;
        public EntityConfig GuardConfig;
        private Transform prefabs;

        public static Assets Create()
        {
            var a = new Assets();
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            a.prefabs = holder.transform;

            a.LevelDatabase = Asset<LevelDatabase>("Level Database",
                ("splashLevel", TitleLevel), ("titleLevel", TitleLevel), ("loadingLevel", LoadingLevel),
                ("loadTransitionLevel", LoadingLevel), ("titleLevels", new[] { TitleLevel }),
                ("mainLevels", new[] { PlayLevel }), ("includeDevLevels", false), ("devLevels", new string[0]));
            a.LevelSetup = Asset<LevelSetupConfig>("Level Setup");

            a.GameSetup = Asset<GameSetup>("GameSetup",
                ("versionInfo", new VersionInfo { type = VersionInfo.VersionType.Development, name = "Elnevel", version = "0.1.0" }),
                ("saveVersion", new SaveVersion(1, 0, 0)));
            a.GameSetup.player = a.Player();
            Set(a.GameSetup, "entityLibrary", a.EntityLibrary());
            a.GameSetup.console = a.Console();
            a.GameSetup.gameManager = a.GameManager();
            return a;
        }

        private GameObject Prefab(string name) => Go(name, prefabs);

        // ------------------------------------------------------------------ GameManager prefab

        private GameManager GameManager()
        {
            GameObject root = Prefab("GameManager");
            // Component order is the Awake order Unity's execution order gives: GameManager first,
            // settings before the managers reading them, UI before captions.
            var gm = Add<GameManager>(root, ("gameSetup", GameSetup));
            gm.settingsManager = Add<SettingsManager>(root);
            gm.settingsManager.SettingsChanged = new UnityEngine.Events.UnityEvent();
            gm.stateManager = Add<GameStateManager>(root);
            gm.uiManager = UI(root.transform);
            gm.languageManager = Add<LanguageManager>(root);
            gm.difficultySettings = Add<DifficultySettings>(root,
                ("startDifficulty", DifficultyLevels.Normal), ("scheme", Difficulty()));
            gm.dateTimeManager = Add<DateTimeManager>(root, ("calendar", Asset<Seasonal.SeasonalEventCalendar>("Seasonal Calendar")));
            gm.cheatsManager = Add<CheatsManager>(root);
            gm.levelManager = Add<LevelManager>(root, ("levelDatabase", LevelDatabase),
                ("cinematicDatabase", Asset<LevelCinematicDatabase>("Level Cinematic Database")));
            gm.saveLoadManager = Add<SaveLoadManager>(root, ("saveMessage", Text("Save Messages", "SAVE_QUICKSAVE", "SAVE_QUICKSAVE_REFUSED", "SAVE_AUTOSAVE")));
            gm.entityManager = Add<EntityManager>(root,
                ("stimLibrary", Asset<EntityStimLibrary>("Stim Library")),
                ("effectLibrary", Asset<Entity.Effects.EntityEffectLibrary>("Effect Library")));
            gm.inputManager = Add<Input.InputManager>(root);
            gm.playerManager = Add<PlayerManager>(root, ("playerPrefab", GameSetup.player));
            gm.physicsManager = Add<PhysicsManager>(root);
            gm.aiManager = Add<AIManager>(root, ("factionTable", Factions()),
                ("globalSoundCueLibrary", Asset<AISoundCueGlobalLibrary>("AI Sound Cues")),
                ("taskDatabase", Asset<AI.Tasks.AITaskDatabase>("AI Task Database")));
            gm.renderManager = Add<RenderManager>(root);
            gm.roomManager = Add<RoomManager>(root, ("globalRoomConfigDefault", Asset<RoomConfig>("Global Room")));
            gm.soundManager = Sound(root);
            gm.musicManager = Add<MusicManager>(root, ("musicLibrary", Asset<SoundLibrary>("Music Library")),
                ("mainSource", Source(root.transform, "Music A")), ("alternateSource", Source(root.transform, "Music B")));
            gm.worldManager = World(root.transform);
            gm.weatherManager = Weather(root.transform);
            gm.postProcessManager = Add<PostProcessManager>(root);
            Child<DetectLifePostProcessManager>(root.transform, "Detect Life");
            gm.researchManager = Add<ResearchManager>(root,
                ("researchAtlas", Asset<ResearchEntryAtlas>("Research Entries")),
                ("researchSerumAtlas", Asset<ResearchSerumAtlas>("Research Serums")),
                ("researchSubstanceAtlas", Asset<ResearchSubstanceAtlas>("Research Substances")),
                ("researchItemLogText", Text("Research Item", "RESEARCH_ITEM")),
                ("duplicateResearchLogText", Text("Research Duplicate", "RESEARCH_DUPLICATE")),
                ("researchFormulaLogText", Text("Research Formula", "RESEARCH_FORMULA")),
                ("researchCompleteLogText", Text("Research Complete", "RESEARCH_COMPLETE")),
                ("researchPassiveLogText", Text("Research Passive", "RESEARCH_PASSIVE")));
            gm.captionManager = Add<CaptionManager>(root, ("config", Captions()), ("channelCount", 3));
            gm.screenshots = Add<Screenshotter>(root);
            return gm;
        }

        private static DifficultyScheme Difficulty()
        {
            var presets = new DifficultyPreset[5];
            string[] ids = { "DIFFICULTY_EASY", "DIFFICULTY_NORMAL", "DIFFICULTY_HARD", "DIFFICULTY_EXPERT", "DIFFICULTY_CUSTOM" };
            float[] damage = { 0.5f, 1f, 1.5f, 2f, 1f };
            for (int i = 0; i < presets.Length; i++)
                presets[i] = Asset<DifficultyPreset>(ids[i], ("nameId", ids[i]), ("isCustomized", i == 4),
                    ("playerDamageInput", damage[i]), ("allowQuicksave", i < 2), ("saveItemCost", i < 2 ? 0 : 1));
            return Asset<DifficultyScheme>("Difficulty Scheme", ("presets", presets));
        }

        private AIFactionTable Factions()
        {
            PlayerFaction = Asset<AIFaction>("Player");
            GuardFaction = Asset<AIFaction>("Guards");
            var players = Asset<AIFactionGroup>("Player Group", ("groupId", "player"), ("factions", new[] { PlayerFaction }));
            var guards = Asset<AIFactionGroup>("Guard Group", ("groupId", "guards"), ("factions", new[] { GuardFaction }));
            var enemies = Asset<AIFactionRelationship>("Guards vs Player", ("factionGroupA", guards), ("factionGroupB", players),
                ("relationType", AIRelationType.Enemy));
            return Asset<AIFactionTable>("Faction Table", ("relationships", new[] { enemies }),
                ("aiFactions", new[] { PlayerFaction, GuardFaction }), ("playerFaction", PlayerFaction));
        }

        private CaptionConfig Captions()
        {
            GameObject channel = Prefab("Caption Channel");
            channel.AddComponent<RectTransform>();
            var captionChannel = Widgets(Add<CaptionChannel>(channel, ("text", TextLine(channel.transform, "Text"))));
            return Asset<CaptionConfig>("Caption Config", ("channelPrefab", captionChannel),
                ("speakerNameGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()),
                ("speakerContentGradient", ScriptableObject.CreateInstance<TMP_ColorGradient>()));
        }

        /// <summary>A text asset of lines, each a localized id of the Menus table.</summary>
        private static TextEntryAsset Text(string name, params string[] ids)
        {
            var lines = new TextLine[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                lines[i] = new TextLine { id = ids[i] };
            }
            return Asset<TextEntryAsset>(name, ("lines", lines));
        }

        private static SoundSource Source(Transform parent, string name)
        {
            var go = Go(name, parent);
            go.AddComponent<AudioSource>();
            return Widgets(Add<SoundSource>(go));
        }

        private static SoundManager Sound(GameObject root)
        {
            var sound = Add<SoundManager>(root, ("library", Asset<SoundLibrary>("Sound Library")));
            Widgets(sound);   // mixers: blank mixer and groups
            Set(Get(sound, "propagation"), "config", Asset<SoundPropagationConfig>("Sound Propagation"));
            return sound;
        }

        private static WorldManager World(Transform root)
        {
            var go = Go("World", root);
            var ambience = Add<AmbienceManager>(go, ("ambientTrackLibrary", Asset<SoundLibrary>("Ambience Library")),
                ("mainSource", Source(go.transform, "Ambience A")), ("alternateSource", Source(go.transform, "Ambience B")));
            return Add<WorldManager>(go, ("ambienceManager", ambience));
        }

        private WeatherManager Weather(Transform root)
        {
            var go = Go("Weather", root);
            var weather = Add<WeatherManager>(go);
            var rain = (WeatherManager.RainPresets)Get(weather, "rainPresets");
            rain.rainEffectLight = WeatherFx("Rain Light");
            rain.rainEffectMedium = WeatherFx("Rain Medium");
            rain.rainEffectHeavy = WeatherFx("Rain Heavy");
            var snow = (WeatherManager.SnowPresets)Get(weather, "snowPresets");
            snow.snowEffectLight = WeatherFx("Snow Light");
            snow.snowEffectMedium = WeatherFx("Snow Medium");
            snow.snowEffectHeavy = WeatherFx("Snow Heavy");
            Set(weather, "config", Asset<WeatherConfig>("Weather"));
            var thunder = Go("Thunder", go.transform);
            Widgets(Add<ThunderController>(thunder, ("nearSoundSource", Source(thunder.transform, "Near")),
                ("farSoundSource", Source(thunder.transform, "Far")), ("thunderboltPrefab", Bolt())));
            return weather;
        }

        private GameObject Bolt()
        {
            GameObject bolt = Prefab("Thunderbolt");
            bolt.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Thunderbolt" };
            bolt.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Thunderbolt" };
            return bolt;
        }

        private WeatherParticleSystem WeatherFx(string name)
        {
            GameObject go = Prefab(name);
            var inner = Child<WeatherParticleSystemLayer>(go.transform, "Inner");
            inner.gameObject.AddComponent<ParticleSystem>();
            var outer = Child<WeatherParticleSystemLayer>(go.transform, "Outer");
            outer.gameObject.AddComponent<ParticleSystem>();
            return Add<WeatherParticleSystem>(go, ("innerParticles", inner), ("outerParticles", outer));
        }

        // ------------------------------------------------------------------ UI (on the GameManager)

        private UIManager UI(Transform root)
        {
            GameObject canvasGo = Go("Canvas", root);
            canvasGo.AddComponent<RectTransform>();
            var canvas = canvasGo.AddComponent<Canvas>();
            Transform c = canvasGo.transform;

            var eventSystem = Child<EventSystem>(root, "EventSystem");
            var ui = Add<UIManager>(root.gameObject, ("mainCanvas", canvas), ("eventSystem", eventSystem),
                ("canvasGroup", canvasGo.AddComponent<CanvasGroup>()),
                ("config", Asset<UIWindowConfig>("UI Windows", ("tutorialText", TextTemplate("Tutorial Text")))));
            ui.menuCursor = Widget<MenuCursor>(c, "Menu Cursor");
            ui.flashController = Widget<FlashController>(c, "Flash");
            ui.titleCard = Widget<FadeImage>(c, "Title Card");
            ui.examinableUI = Window<ReadableWindow>(c, "Readable");
            ui.inGameHUD = Hud(c);
            ui.text.versionText = TextLine(c, "Version");
            ui.text.alphaDisclaimerText = TextLine(c, "Alpha Disclaimer");
            ui.text.tutorialText = TextLine(c, "Tutorial");
            ui.text.interactText = TextLine(c, "Interact");
            ui.text.narrativeText = TextLine(c, "Narrative");
            Set(ui, "fadeFX", Widget<FadeImage>(c, "Fade"));
            var mirror = Widget<MirrorTransitionController>(c, "Mirror");
            ((RawImage)Get(mirror, "target")).material = new Material((Shader)null) { name = "Mirror" };
            Set(ui, "mirrorFX", mirror);
            Set(ui, "textTutorialWindow", Window<TextPromptWindow>(c, "Tutorial Window"));
            Set(ui, "textCreditWindow", Window<TextPromptWindow>(c, "Credit Window"));
            Set(ui, "actionLogWindow", Window<ActionLogWindow>(c, "Action Log",
                ("textLinePrefab", TextTemplate("Action Log Line")), ("textField", TextLine(c, "Action Log Text"))));
            Set(ui, "captionWindow", Window<CaptionWindow>(c, "Captions"));
            Set(ui, "earlyAccessEndWindow", Window<UIWindow>(c, "Early Access End"));
            Set(ui, "journal", Window<JournalUI>(c, "Journal"));
            ui.menuManager = Menus(c);
            return ui;
        }

        private MenuManager Menus(Transform canvas)
        {
            var menus = Window<MenuManager>(canvas, "Menus");
            Transform m = menus.transform;
            menus.newGameMenu = Window<NewGameMenu>(m, "New Game");
            menus.loadGameMenu = SaveSlots(Window<LoadGameMenu>(m, "Load Game"));
            Set(menus.loadGameMenu, "quickSaveSlotPanel", Widget<SaveSlotPanel>(menus.loadGameMenu.transform, "Quicksave Slot"));
            menus.saveGameMenu = SaveSlots(Window<SaveGameMenu>(m, "Save Game"));
            menus.pauseMenu = Window<PauseMenu>(m, "Pause");
            menus.settingsMenu = Window<SettingsMenu>(m, "Settings");
            menus.brightnessMenu = Window<BrightnessMenu>(m, "Brightness");
            menus.titleConfirmWindow = Window<TitleConfirmWindow>(m, "Title Confirm");
            menus.quitConfirmWindow = Window<QuitConfirmWindow>(m, "Quit Confirm");
            Set(menus, "backgroundVignette", Widget<FadeImage>(m, "Vignette"));
            Set(menus, "soundSource", Source(m, "Menu Sound"));
            return menus;
        }

        /// <summary>The save slot panels and the modal prompt the load and save menus hold.</summary>
        private T SaveSlots<T>(T menu) where T : MenuWindow
        {
            Transform t = menu.transform;
            Set(menu, "modalPrompt", Widget<ModalPrompt>(t, "Modal Prompt"));
            Set(menu, "modalSlotPanel", Widget<SaveSlotPanel>(t, "Modal Slot"));
            Set(menu, "saveSlotTemplate", Widget<SaveSlotPanel>(prefabs, "Save Slot"));
            Set(menu, "emptySlotTemplate", Widget<SaveSlotPanel>(prefabs, "Empty Slot"));
            return menu;
        }

        private InGameHUD Hud(Transform canvas)
        {
            var hud = Widget<InGameHUD>(canvas, "HUD");
            Transform h = hud.transform;
            hud.crosshair = Widget<Crosshair>(h, "Crosshair");
            hud.visibility = Widget<VisibilityMeter>(h, "Visibility");
            hud.health = Widget<StatusBar>(h, "Health");
            hud.bleeding = Widget<ScreenElement>(h, "Bleeding");
            hud.underwater = Widget<ScreenElement>(h, "Underwater");
            Set(hud, "cursor", Widget<ScreenElement>(h, "Cursor"));
            Set(hud, "inputStrengthMeter", Widget<StatusBar>(h, "Input Strength"));
            Set(hud, "flashController", Widget<FlashController>(h, "HUD Flash"));
            return hud;
        }

        /// <summary>A UI element on a RectTransform of its own, its Unity widgets in place.</summary>
        internal static T Widget<T>(Transform parent, string name, params (string field, object value)[] fields) where T : Component
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            if (typeof(ScreenElement).IsAssignableFrom(typeof(T)) || typeof(FadeImage).IsAssignableFrom(typeof(T)))
                go.AddComponent<Image>();
            return Widgets(Add<T>(go, fields));
        }

        /// <summary>A window: a canvas of its own holding the window component and its widgets.</summary>
        internal static T Window<T>(Transform parent, string name, params (string field, object value)[] fields) where T : Component
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Canvas>();
            return Widgets(Add<T>(go, fields));
        }

        internal static TextBehaviour TextLine(Transform parent, string name)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            var mesh = go.AddComponent<TextMeshProUGUI>();
            return Widgets(Add<TextBehaviour>(go, ("textMesh", mesh), ("localizeOnStart", false)));
        }

        private TextBehaviour TextTemplate(string name) => TextLine(prefabs, name);

        // ------------------------------------------------------------------ console prefab

        private ConsoleController Console()
        {
            GameObject root = Prefab("Console");
            GameObject windowGo = Go("Console Window", root.transform);
            windowGo.AddComponent<RectTransform>();
            windowGo.AddComponent<Canvas>();
            var inputField = Widget<TMP_InputField>(windowGo.transform, "Input");
            var scrollbar = Widget<Scrollbar>(windowGo.transform, "Scrollbar");
            var output = Widget<TextMeshProUGUI>(windowGo.transform, "Output");
            var window = Add<ConsoleWindow>(windowGo, ("inputField", inputField), ("scrollbar", scrollbar), ("output", output));
            return Add<ConsoleController>(root, ("window", window));
        }

        // ------------------------------------------------------------------ entities

        private EntityLibrary EntityLibrary()
        {
            var items = new EntityConfig[]
            {
                Item("item_coin", "ITEM_COIN"),
                Item("item_key_brass", "ITEM_KEY_BRASS"),
                Item("item_bandage", "ITEM_BANDAGE"),
                Weapon("weapon_cane", "WEAPON_CANE"),
                Weapon("weapon_pistol", "WEAPON_PISTOL"),
                Asset<PickupConfig>("pickup_ammo_pistol", ("entityId", "pickup_ammo_pistol"), ("entityType", EntityTypes.Pickups), ("localizationId", "PICKUP_AMMO_PISTOL")),
                GameSetup.player.Config,
            };
            GuardConfig = Asset<AIEntityConfig>("ai_guard", ("entityId", "ai_guard"), ("entityType", EntityTypes.AI), ("localizationId", "AI_GUARD"));
            var package = Asset<EntityPackage>("Core", ("assets", Append(items, GuardConfig)));
            return Asset<EntityLibrary>("EntityLibrary", ("packages", new[] { package }));
        }

        private static EntityConfig[] Append(EntityConfig[] list, EntityConfig more)
        {
            var all = new EntityConfig[list.Length + 1];
            list.CopyTo(all, 0);
            all[list.Length] = more;
            return all;
        }

        private InventoryItemConfig Item(string id, string loc)
        {
            var config = Asset<InventoryItemConfig>(id, ("entityId", id), ("entityType", EntityTypes.Items), ("localizationId", loc));
            GameObject prefab = Prefab(id);
            prefab.AddComponent<BoxCollider>();
            Add<InventoryItem>(prefab, ("config", config));
            Set(config, "prefab", Add<EntityBehaviour>(prefab, ("config", config)));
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
            var rooms = Child<RoomListener>(modelGo.transform, "Room Listener", ("collider", hitbox));
            var probe = Add<DynamicProbeLighting>(modelGo, ("config", Asset<DynamicProbeLightingConfig>("Player Probe Lighting")));
            var model = Add<PlayerModel>(modelGo, ("hands", hands), ("roomListener", rooms), ("collider", hitbox), ("hitbox", hitbox),
                ("probeLighting", probe), ("boneRig", BoneRig(modelGo.transform)),
                ("animator", modelGo.GetComponent<Animator>()),
                ("_visibility", Asset<VisibilityConfig>("Player Visibility")),
                ("config", Asset<ActorModelConfig>("Player Model")));

            var mobility = Add<PlayerMobility>(root, ("of", Asset<PlayerMobilityConfig>("Player Mobility")));
            var player = Add<PlayerEntity>(root, ("config", config), ("model", model), ("movement", mobility));
            var camera = Add<PlayerCameraController>(cameraRig, ("config", Asset<PlayerCameraConfig>("Player Camera")),
                ("player", player), ("cameras", cams));
            Set(player, "cameraController", camera);
            Add<PlayerHealth>(root, ("od", Asset<PlayerHealthConfig>("Player Health")));
            Add<PlayerSounds>(root, ("config", Asset<EntitySoundConfig>("Player Sounds")),
                ("library", Asset<EntitySoundLibrary>("Player Sound Library")));
            Add<PlayerInteract>(root, ("config", Asset<PlayerInteractConfig>("Player Interact")), ("carrySlot", Go("Carry Slot", cameraRig.transform).transform));
            Add<PlayerEquipment>(root, ("config", Equipment()), ("defaultLoadout", Asset<ItemLoadoutConfig>("Default Loadout")),
                ("rightHandPivot", Go("Right Hand", cameraRig.transform).transform), ("leftHandPivot", Go("Left Hand", cameraRig.transform).transform));
            var presets = new PlayerControlState.Presets
            {
                FPS = Preset("FPS", movement: true, look: true, interact: true, weapons: true, inventory: true, pause: true),
                inventory = Preset("Inventory", pause: true, inventory: true),
                inventoryExamine = Preset("Inventory Examine", pause: true),
                examine = Preset("Examine", pause: true),
                frob = Preset("Frob", look: true),
                journal = Preset("Journal", pause: true),
                telescope = Preset("Telescope", look: true),
                menu = Preset("Menu"),
                wait = Preset("Wait"),
                cutscene = Preset("Cutscene"),
                dead = Preset("Dead"),
                loading = Preset("Loading"),
            };
            Add<PlayerControlState>(root, ("presetConfigs", presets));
            return player;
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
            bool weapons = false, bool inventory = false, bool pause = false)
        {
            var p = Asset<PlayerControlPreset>(name);
            p.movement = movement; p.freeLook = look; p.interact = interact; p.examine = interact;
            p.weapons = weapons; p.inventory = inventory; p.allowPause = pause; p.cameraFX = look;
            return p;
        }

        private PlayerEquipmentConfig Equipment()
        {
            var config = Asset<PlayerEquipmentConfig>("Player Equipment",
                ("luggageItem", Item("item_luggage", "ITEM_LUGGAGE")), ("monocleItem", Item("item_monocle", "ITEM_MONOCLE")),
                ("invalidPlacementLogText", Text("Invalid Placement", "INVENTORY_INVALID_PLACEMENT")));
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
                ("inventoryFullLogText", Text("Inventory Full", "INVENTORY_FULL")), ("itemLogText", Text("Item", "INVENTORY_ITEM")),
                ("itemRequirementLogText", Text("Item Requirement", "INVENTORY_REQUIREMENT")),
                ("itemDroppedText", Text("Item Dropped", "INVENTORY_DROPPED")), ("itemCannotUseText", Text("Item Cannot Use", "INVENTORY_CANNOT_USE")));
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
                ("controller", controller), ("size", new Vector2Int(8, 6)));
            Set(inventory, "controller", controller);
            Set(inventory, "grids", new[] { grid });
            var model = Go("Model", root.transform);
            return Add<LuggageCase>(root, ("inventory", inventory), ("controller", controller), ("model", model),
                ("animator", model.AddComponent<Animator>()), ("soundSource", Source(root.transform, "Sound")));
        }
    }
}
