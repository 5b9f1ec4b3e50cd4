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
        /// <summary>The seasonal event the calendar runs every day of the year.</summary>
        public const string YearRoundEvent = "founding_year";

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
            gm.dateTimeManager = Add<DateTimeManager>(root, ("calendar", Asset<Seasonal.SeasonalEventCalendar>("Seasonal Calendar",
                ("seasonalEvents", new[] { Asset<Seasonal.SeasonalEvent>("Founding Year", ("eventId", YearRoundEvent),
                    ("startDate", new Seasonal.SeasonalDate(1, 1)), ("endDate", new Seasonal.SeasonalDate(31, 12))) }))));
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
                ("researchItemLogText", ItemText("Research Item", "RESEARCH_ITEM")),
                ("duplicateResearchLogText", ItemText("Research Duplicate", "RESEARCH_DUPLICATE")),
                ("researchFormulaLogText", ItemText("Research Formula", "RESEARCH_FORMULA")),
                ("researchCompleteLogText", ItemText("Research Complete", "RESEARCH_COMPLETE")),
                ("researchPassiveLogText", ItemText("Research Passive", "RESEARCH_PASSIVE")));
            gm.captionManager = Add<CaptionManager>(root, ("config", Captions()), ("channelCount", 3));
            gm.screenshots = Add<Screenshotter>(root);
            return gm;
        }

        private static DifficultyScheme Difficulty()
        {
            var presets = new DifficultyPreset[5];
            string[] ids = { "Easy", "Normal", "Hard", "Expert", "Custom" };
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

        /// <summary>A one-line text asset whose "{0}" is filled with the message's argument (an item's name).</summary>
        private static TextEntryAsset ItemText(string name, string id)
        {
            TextEntryAsset asset = Text(name, id);
            asset.GetLine(0).tags = new[] { new TextTag { id = "{0}", tagType = TextTagType.Argument, argumentIndex = 0 } };
            return asset;
        }

        /// <summary>A text asset of lines, each a localized id of the Prompts table.</summary>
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
            // The manager stays awake on its own object to listen for Escape while closed; it shows
            // and hides the canvas on its child, which holds the menus.
            GameObject root = Go("Menus", canvas);
            root.AddComponent<RectTransform>();
            GameObject canvasGo = Go("Menus Canvas", root.transform);
            canvasGo.AddComponent<RectTransform>();
            var menus = Widgets(Add<MenuManager>(root, ("canvas", canvasGo.AddComponent<Canvas>()),
                ("updateMode", UIWindowUpdateMode.Open | UIWindowUpdateMode.Closed)));
            Transform m = canvasGo.transform;
            menus.newGameMenu = NewGame(m);
            menus.loadGameMenu = SaveSlots(Window<LoadGameMenu>(m, "Load Game"));
            Set(menus.loadGameMenu, "quickSaveSlotPanel", SlotPanel(menus.loadGameMenu.transform, "Quicksave Slot"));
            menus.loadGameMenu.title = Go("Title", menus.loadGameMenu.transform);
            menus.loadGameMenu.noSaveTitle = Go("No Save Title", menus.loadGameMenu.transform);
            menus.saveGameMenu = SaveSlots(Window<SaveGameMenu>(m, "Save Game"));
            menus.pauseMenu = Window<PauseMenu>(m, "Pause");
            menus.settingsMenu = Window<SettingsMenu>(m, "Settings");
            menus.brightnessMenu = Window<BrightnessMenu>(m, "Brightness");
            menus.titleConfirmWindow = Window<TitleConfirmWindow>(m, "Title Confirm");
            menus.quitConfirmWindow = Window<QuitConfirmWindow>(m, "Quit Confirm");
            Set(menus, "backgroundVignette", Widget<FadeImage>(m, "Vignette"));
            Set(menus, "soundSource", Source(root.transform, "Menu Sound"));
            return menus;
        }

        /// <summary>The New Game window: a button a difficulty, and the texts its choice tags.</summary>
        private NewGameMenu NewGame(Transform menus)
        {
            var menu = Window<NewGameMenu>(menus, "New Game");
            Transform t = menu.transform;
            var buttons = menu.difficulty.buttons;
            buttons.easyButton = DifficultyButton(menu, t, "Easy", 0);
            buttons.normalButton = DifficultyButton(menu, t, "Normal", 1);
            buttons.hardButton = DifficultyButton(menu, t, "Hard", 2);
            buttons.expertButton = DifficultyButton(menu, t, "Expert", 3);
            menu.difficulty.promptText = TextLine(t, "Prompt");
            menu.difficulty.descriptText = LocalizedLine(t, "Description", "DIFFICULTY_DESCRIPTION");
            menu.difficulty.featuresText = LocalizedLine(t, "Features", "DIFFICULTY_FEATURES");
            return menu;
        }

        private static MenuButton DifficultyButton(NewGameMenu menu, Transform parent, string name, int index)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            var button = Widgets(Add<MenuButton>(go, ("label", TextLine(go.transform, "Label"))));
            button.Button.onClick.AddListener(() => menu.SelectDifficulty(index));
            return button;
        }

        /// <summary>A text line whose content a LocalizedText looks up by id (plus the tags appended to it).</summary>
        private static TextBehaviour LocalizedLine(Transform parent, string name, string contentId)
        {
            TextBehaviour text = TextLine(parent, name);
            var localizer = Add<LocalizedText>(text.gameObject, ("contentId", contentId), ("contentType", LanguageDataTypes.Menus));
            Set(text, "localizer", localizer);
            return text;
        }

        /// <summary>The save slot panels and the modal prompt the load and save menus hold.</summary>
        private T SaveSlots<T>(T menu) where T : MenuWindow
        {
            Transform t = menu.transform;
            Set(menu, "modalPrompt", Widget<ModalPrompt>(t, "Modal Prompt"));
            Set(menu, "modalSlotPanel", SlotPanel(t, "Modal Slot"));
            Set(menu, "saveSlotTemplate", SlotPanel(prefabs, "Save Slot"));
            Set(menu, "emptySlotTemplate", SlotPanel(prefabs, "Empty Slot"));
            return menu;
        }

        /// <summary>A save slot panel with the text lines it fills from a save file.</summary>
        private static SaveSlotPanel SlotPanel(Transform parent, string name)
        {
            var panel = Widget<SaveSlotPanel>(parent, name);
            foreach (string text in new[] { "slotLabel", "slotIndex", "fileName", "fileDescription", "fileDifficulty", "fileVersion", "compatibilityText" })
                Set(panel, text, TextLine(panel.transform, text));
            return panel;
        }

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
            return Add<TextBehaviour>(go, ("textMesh", mesh), ("localizeOnStart", false));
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
