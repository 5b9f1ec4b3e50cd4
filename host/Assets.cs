/*
 * Builds every project asset in code, in one fixed order. The order is: an inactive holder kept
 * across scene loads, the level database and level setup, then GameSetup with the player, the
 * entity library and its world and AI packages, then the console and the GameManager prefab last.
 * GameManager reads what came before: the player prefab, the level database, LevelSetup (for
 * Rooms) and library entities (for Research, which throws when an id is absent). Its components
 * are added in the order that their Awake and Start calls need. Shared helpers build text assets,
 * sound sources and UI widgets.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.Utility;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The project's assets as the editor would have saved them: ScriptableObjects with plain
    /// values, and the prefabs (GameManager, console, player, entity models) as template objects
    /// under one inactive holder, so that only their instances wake.
    /// </summary>
    internal sealed partial class Assets
    {
        /// <summary>
        /// The title level also serves as the splash level, and the loading level serves both
        /// loading slots of the level database.
        /// </summary>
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
        /// <summary>
        /// The holder's transform; Prefab and TextTemplate parent every template under it.
        /// </summary>
        private Transform prefabs;

        /// <summary>
        /// The steps below depend on each other, so their order has to stay as it is. The player
        /// must be set before GameManager reads it for the player manager. The library and its
        /// added packages must be in place before Research looks items up by id.
        /// </summary>
        public static Assets Create()
        {
            var a = new Assets();
            var holder = new GameObject("Prefabs");
            // Deactivated before anything is parented to it, so every template under it is
            // inactive in the hierarchy and its components do not wake.
            holder.SetActive(false);
            // The holder is a root object, so DontDestroyOnLoad applies to it, and the templates
            // survive each level load.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            a.prefabs = holder.transform;

            // Main levels run from the tutorial to the cellar; dev levels are turned off and
            // empty.
            a.LevelDatabase = Asset<LevelDatabase>("Level Database",
                ("splashLevel", TitleLevel), ("titleLevel", TitleLevel), ("loadingLevel", LoadingLevel),
                ("loadTransitionLevel", LoadingLevel), ("titleLevels", new[] { TitleLevel }),
                ("mainLevels", new[] { PlayLevel, CellarLevel }), ("includeDevLevels", false), ("devLevels", new string[0]));
            a.LevelSetup = Asset<LevelSetupConfig>("Level Setup");

            a.GameSetup = Asset<GameSetup>("GameSetup",
                ("versionInfo", new VersionInfo { type = VersionInfo.VersionType.Development, name = "Elnevel", version = "0.1.0" }),
                ("saveVersion", new SaveVersion(1, 0, 0)));
            a.GameSetup.player = a.Player();
            Set(a.GameSetup, "entityLibrary", a.EntityLibrary());
            // Both packages are added after the library's existing ones, world first and then AI.
            a.WorldPackage(a.GameSetup.EntityLibrary);
            a.AIPackage(a.GameSetup.EntityLibrary);
            a.GameSetup.console = a.Console();
            a.GameSetup.gameManager = a.GameManager();
            return a;
        }

        private GameObject Prefab(string name) => Go(name, prefabs);

        /// <summary>Adds a package of the assets to the library, after the packages it holds.</summary>
        private static void AddPackage(EntityLibrary library, string name, params EntityConfig[] assets)
        {
            // Copies the existing packages into an array one longer and puts the new package last.
            // For example, 3 packages become 4, with the new one at index 3.
            library.TryGetPackages(out EntityPackage[] packages);
            var all = new EntityPackage[packages.Length + 1];
            packages.CopyTo(all, 0);
            all[packages.Length] = Asset<EntityPackage>(name, ("assets", assets));
            Set(library, "packages", all);
        }

        // ------------------------------------------------------------------ GameManager prefab

        private GameManager GameManager()
        {
            GameObject root = Prefab("GameManager");
            // Component order is the Awake and Start order Unity's execution order gives: GameManager
            // first, input before settings (InputManager.Start loads the keybinds that
            // SettingsManager.Start writes back to user.ini), settings before the managers reading
            // them, UI before captions.
            var gm = Add<GameManager>(root, ("gameSetup", GameSetup));
            gm.inputManager = Add<Input.InputManager>(root);
            gm.settingsManager = Add<SettingsManager>(root);
            gm.settingsManager.SettingsChanged = new UnityEngine.Events.UnityEvent();
            gm.stateManager = Add<GameStateManager>(root);
            gm.uiManager = UI(root.transform);
            gm.languageManager = Add<LanguageManager>(root);
            // Play starts on Normal, and the scheme holds five presets built by Difficulty.
            gm.difficultySettings = Add<DifficultySettings>(root,
                ("startDifficulty", DifficultyLevels.Normal), ("scheme", Difficulty()));
            // The single event runs from SeasonalDate(1, 1) to SeasonalDate(31, 12), the whole
            // span of the calendar year.
            gm.dateTimeManager = Add<DateTimeManager>(root, ("calendar", Asset<Seasonal.SeasonalEventCalendar>("Seasonal Calendar",
                ("seasonalEvents", new[] { Asset<Seasonal.SeasonalEvent>("Founding Year", ("eventId", YearRoundEvent),
                    ("startDate", new Seasonal.SeasonalDate(1, 1)), ("endDate", new Seasonal.SeasonalDate(31, 12))) }))));
            gm.cheatsManager = Add<CheatsManager>(root);
            gm.levelManager = Add<LevelManager>(root, ("levelDatabase", LevelDatabase),
                ("cinematicDatabase", Asset<LevelCinematicDatabase>("Level Cinematic Database")));
            // The three message lines keep their order: quicksave, quicksave refused, autosave.
            gm.saveLoadManager = Add<SaveLoadManager>(root, ("saveMessage", Text("Save Messages", "SAVE_QUICKSAVE", "SAVE_QUICKSAVE_REFUSED", "SAVE_AUTOSAVE")));
            gm.entityManager = Add<EntityManager>(root,
                ("stimLibrary", Asset<EntityStimLibrary>("Stim Library")),
                ("effectLibrary", Asset<Entity.Effects.EntityEffectLibrary>("Effect Library")));
            gm.playerManager = Add<PlayerManager>(root, ("playerPrefab", GameSetup.player));
            gm.physicsManager = Add<PhysicsManager>(root);
            gm.aiManager = Add<AIManager>(root, ("factionTable", Factions()),
                ("globalSoundCueLibrary", Asset<AISoundCueGlobalLibrary>("AI Sound Cues")),
                ("taskDatabase", Asset<AI.Tasks.AITaskDatabase>("AI Task Database")));
            gm.renderManager = Add<RenderManager>(root);
            // Rooms needs LevelSetup from Create. World must come before Weather, which looks up
            // the AmbienceManager that World builds.
            gm.roomManager = Rooms(root);
            gm.soundManager = Sound(root);
            gm.musicManager = Music(root);
            gm.worldManager = World(root.transform);
            gm.weatherManager = Weather(root.transform);
            gm.postProcessManager = PostProcess(root);
            gm.researchManager = Research(root);
            // Three caption channels, each built from the channel template that Captions makes.
            gm.captionManager = Add<CaptionManager>(root, ("config", Captions()), ("channelCount", 3));
            gm.screenshots = Add<Screenshotter>(root);
            return gm;
        }

        /// <summary>
        /// Builds five presets from parallel arrays indexed together, so all three arrays must stay
        /// five long. Take index 2 ("Hard"): damage 1.5, health Low, no quicksave because 2 &lt; 2
        /// is false, and a save item cost of 1. Only index 4 ("Custom") is marked customized, and
        /// only Easy and Normal allow quicksave at no item cost.
        /// </summary>
        private static DifficultyScheme Difficulty()
        {
            var presets = new DifficultyPreset[5];
            string[] ids = { "Easy", "Normal", "Hard", "Expert", "Custom" };
            float[] damage = { 0.5f, 1f, 1.5f, 2f, 1f };
            var health = new[] { DifficultyQuantityPropOptions.High, DifficultyQuantityPropOptions.Medium, DifficultyQuantityPropOptions.Low, DifficultyQuantityPropOptions.Low, DifficultyQuantityPropOptions.Medium };
            for (int i = 0; i < presets.Length; i++)
                presets[i] = Asset<DifficultyPreset>(ids[i], ("nameId", ids[i]), ("isCustomized", i == 4),
                    ("playerDamageInput", damage[i]), ("healthPickupQuantity", health[i]), ("allowQuicksave", i < 2), ("saveItemCost", i < 2 ? 0 : 1));
            return Asset<DifficultyScheme>("Difficulty Scheme", ("presets", presets));
        }

        /// <summary>A one-line text asset whose "{0}" is filled with the message's argument (an item's name).</summary>
        private static TextEntryAsset ItemText(string name, string id)
        {
            TextEntryAsset asset = Text(name, id);
            // The "{0}" tag takes the message's first argument (argument index 0).
            asset.GetLine(0).tags = new[] { new TextTag { id = "{0}", tagType = TextTagType.Argument, argumentIndex = 0 } };
            return asset;
        }

        /// <summary>A text asset of lines, each a localized id of the Prompts table.</summary>
        private static TextEntryAsset Text(string name, params string[] ids)
        {
            // Makes one line per id, in argument order; with no ids the asset gets an empty lines
            // array.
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
            // The AudioSource goes on first, and then the SoundSource is added and its widgets
            // filled in through Widgets.
            go.AddComponent<AudioSource>();
            return Widgets(Add<SoundSource>(go));
        }

        /// <summary>A UI element on a RectTransform of its own, its Unity widgets in place.</summary>
        internal static T Widget<T>(Transform parent, string name, params (string field, object value)[] fields) where T : Component
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            // Screen elements and fade images get an Image before their own component is added;
            // other widget types get only the RectTransform.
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
            // Localization on start is turned off, so the text stays as set until something sets
            // it.
            return Add<TextBehaviour>(go, ("textMesh", mesh), ("localizeOnStart", false));
        }

        /// <summary>
        /// A text line parented to the inactive prefab holder, so it stays dormant as a template.
        /// </summary>
        private TextBehaviour TextTemplate(string name) => TextLine(prefabs, name);

        // ------------------------------------------------------------------ console prefab

        private ConsoleController Console()
        {
            // The window is its own canvas child holding the input field, scrollbar and output
            // text, while the controller on the root holds only the window.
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
    }
}
