/*
 * Keeps save games on disk and the shared in-memory record of saveable game objects. Awake scans
 * the save root for folders whose SaveInfo.txt deserializes, and files them either as numbered
 * slots or as the single quicksave, autosave, temporary or persistent entry. Saving builds player,
 * research, world and level data from the static PersistentState. A coroutine serializes each
 * piece to JSON with FullSerializer and writes it, plus a screenshot, into the target folder.
 * Loading first reads and checks every file, then wipes and refills the PersistentData working
 * folder and PersistentState before starting the level load. The static AddSaveComponent overloads
 * register objects in that same PersistentState, counting spawned objects per entity ID, and
 * legacy type names in JSON are rewritten before deserialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Elnevel.Entity;
using Elnevel.Entity.Weapons;
using Elnevel.Input;
using Elnevel.Levels;
using Elnevel.Logic;
using Elnevel.Players;
using Elnevel.Research;
using Elnevel.UI;
using Elnevel.World;
using IniParser.Model;
using UnityEngine;

namespace Elnevel.Saving
{
    using FullSerializer;

    /// <summary>
    /// Most tracking state here is static. It is reachable from the static registration helpers
    /// without an instance, and it persists across scene loads. Instance fields hold manager
    /// references that Awake fetches from GameManager.
    /// </summary>
    public class SaveLoadManager : GameBaseManager
    {
        #region Constants

        /// <summary>
        /// FindSaveFiles ignores slot numbers at or above this value. TryGetFirstValidSaveInfo and
        /// TryGetMostRecentValidSaveInfo scan slots 0 up to this value minus one.
        /// </summary>
        public const int MaxSaveSlotCount = 10;

        /// <summary>
        /// Used only when MyGameSavePath from settings is empty or names a missing folder. It is
        /// appended to the parent folder of Application.dataPath, and the leading slash makes plain
        /// string concatenation produce a child path.
        /// </summary>
        private const string rootSaveFolder                 = "/Saves";
        private const string rootScreenshotFolder           = "/Screenshots";

        private const string saveSlotPrefix                 = "Slot_";
        /// <summary>
        /// Slot folders get names like Slot_3. TryGetSaveSlot recovers the number by skipping
        /// saveSlotPrefix.Length characters, so this format and the prefix must stay in step.
        /// </summary>
        private const string saveSlotFolderName             = saveSlotPrefix + "{0}";
        private const string autoSaveFolderName             = "AutoSave";
        private const string autoSaveFilename               = "MyAutoSave";
        private const string quickSaveFolderName            = "QuickSave";
        private const string quickSaveFilename              = "MyQuickSave";
        private const string tempSaveFolderName             = "TempSave";
        private const string tempSaveFilename               = "MyTempSave";
        private const string saveNameFilename               = "MySave";
        /// <summary>
        /// PersistentData is the working copy of the game in progress. Each save copies the other
        /// levels' files out of it, and ReadSaveData refills it from the loaded save.
        /// </summary>
        private const string persistSaveFolderName          = "PersistentData";
        private const string persistSaveFilename            = "PersistentData";
        /// <summary>
        /// A folder counts as a save in FindSaveFiles only when this file exists and deserializes
        /// to a SaveInfo.
        /// </summary>
        private const string saveInfoFilename               = "SaveInfo.txt";
        /// <summary>
        /// Holds the serialized SaveData: the difficulty as an int, the current level name and the
        /// list of level IDs seen.
        /// </summary>
        private const string saveDataFilename               = "SaveData.sav";

        private const string difficultyDataFilename         = "DifficultyData";
        private const string playerDataFilename             = "PlayerData";
        private const string worldDataFilename              = "WorldData";
        private const string researchDataFilename           = "ResearchData";
        /// <summary>
        /// GetLevelFileName appends the extension before formatting, so a level named Forest maps
        /// to LevelData_Forest.sav.
        /// </summary>
        private const string levelDataFilename              = "LevelData_{0}";

        private const string screenshotFilename             = "Screenshot.jpg";
        private const string saveFileType                   = ".sav";

        /// <summary>
        /// QuickSave sets quickSaveTimer to this value. OnUpdate ignores both quick keys until the
        /// timer has counted down to zero.
        /// </summary>
        private const float quickSaveDelay                  = 0.5f;
        private const float screenshotSize                  = 0.25f;

        /// <summary>
        /// Serialize uses this to choose between indented and compressed JSON. Deserialize reads
        /// both forms.
        /// </summary>
        public bool showPrettyJson                          = true;

        /// <summary>
        /// One serializer shared by every Serialize and Deserialize call.
        /// </summary>
        private static readonly fsSerializer serializer      = new fsSerializer();
        private static bool encryptSaves                     = false;

        /// <summary>
        /// Default spawned value for the AddSaveComponent overloads that take no explicit flag.
        /// SetGlobalSpawnFlag and SetGlobalSpawnId set it, and ClearGlobalSpawnId resets it.
        /// </summary>
        private static bool hasSpawnFlag                     = false;

        #endregion
        #region Members

        /// <summary>
        /// ReadSaveData sets this once it commits to a load, and LoadPersistentState clears it
        /// after restoring.
        /// </summary>
        private bool restoringPersistentState               = false;
        /// <summary>
        /// CaptureScreenshot sets this and ClearScreenshot clears it. WriteSaveData captures a new
        /// image only while it is false, so an image taken earlier through PrepareScreenshot is
        /// used instead.
        /// </summary>
        private bool hasScreenshot                          = false;
        /// <summary>
        /// Counts down in OnUpdate and may go below zero; only the test for zero or less matters.
        /// </summary>
        private float quickSaveTimer                        = 0f;

        /// <summary>
        /// SaveGame() with no argument saves to this slot. It is also copied into the quicksave and
        /// persistent SaveInfo so QuickLoad can restore it.
        /// </summary>
        private int currentSaveSlot                         = 0;
        private static int spawnIndexer                     = 0;

        private GameStateManager gameStateManager;
        private LevelManager levelManager;
        private DifficultySettings difficultySettings;
        private SettingsManager settingsManager;
        /// <summary>
        /// TryGetSaveFolderPath writes this field as a side effect of its lookup.
        /// </summary>
        private string gameSavePath;
        private string screenshotPath;
        private LegacySaveHandler legacySaveHandler;

        [SerializeField] private TextEntryAsset saveMessage = default;

        private static byte[] screenshotBytes                = null;
        /// <summary>
        /// Stored together with HasNextSaveId by SetGlobalSpawnId and reset by ClearGlobalSpawnId.
        /// </summary>
        private static SaveObjectId nextSaveId               = default;
        private static Texture2D screenshot                  = null;
        /// <summary>
        /// Version of the last save loaded by ReadSaveData. IsCurrentSaveCompatible compares it
        /// against the running version.
        /// </summary>
        private static SaveVersion currentSaveVersion        = default;
        /// <summary>
        /// The single store of SaveObjects and of the player, world, research and level data built
        /// for saving or set during loading. It is static so the static registration helpers can
        /// reach it.
        /// </summary>
        private static PersistentState persistentState       = new PersistentState();
        /// <summary>
        /// Number of spawned objects registered per entity ID. AddSaveComponent increments it;
        /// OnSceneClear and DeletePersistentData empty it.
        /// </summary>
        private static Dictionary<string, int> spawnEntityCountDict = new Dictionary<string, int>();
        private static DateTimeStyles dateStyle              = DateTimeStyles.None;
        /// <summary>
        /// Created in Awake. The date parsing methods and GetOrCreateSaveInfo dereference it, so
        /// they need Awake to have run.
        /// </summary>
        private static SaveInfoDateTimeFormat dateTimeFormat = null;
        /// <summary>
        /// These four caches each hold one save folder's SaveInfo. FindSaveFiles fills them from
        /// disk, and the matching save method replaces them when it writes.
        /// </summary>
        private static SaveInfo autoSaveInfo                 = null;
        private static SaveInfo quickSaveInfo                = null;
        private static SaveInfo tempSaveInfo                 = null;
        private static SaveInfo persistentInfo               = null;
        /// <summary>
        /// Keyed by the full folder path. It holds every recognized save folder, including the
        /// non-slot ones.
        /// </summary>
        private static Dictionary<string, SaveInfo> saveFolders = null;
        /// <summary>
        /// Keyed by slot number; only Standard saves appear here.
        /// </summary>
        private static Dictionary<int, SaveInfo> saveSlots   = null;
        /// <summary>
        /// One instance reused by GetScreenshotAtEndOfFrame on every call.
        /// </summary>
        private static WaitForEndOfFrame frameEnd            = new WaitForEndOfFrame();

        /// <summary>
        /// Set true by SetGlobalSpawnId and false by ClearGlobalSpawnId, alongside nextSaveId.
        /// </summary>
        private static bool HasNextSaveId { get; set; }

        #endregion
        #region Properties

        public bool RestoringPersistentState => restoringPersistentState;
        /// <summary>
        /// Counts every recognized folder, not only slots. A lone quicksave therefore makes the
        /// slot searches below run their scan rather than take their empty-folder shortcut.
        /// </summary>
        public int SaveFolderCount => saveFolders.Count;
        public int CurrentSaveSlot => currentSaveSlot;
        /// <summary>
        /// True when the persistent store holds data for the level the level manager currently has
        /// loaded.
        /// </summary>
        public bool HasPersistentState => persistentState.HasLevelState(levelManager.CurrentLevelName);
        public PersistentState PersistentState => persistentState;
        private DifficultySettings DifficultySettings => difficultySettings;
        private Players.PlayerEntity player => GameManager.Player;
        public SaveInfo QuickSaveInfo => quickSaveInfo;
        public TextEntryAsset SaveMessage => saveMessage;
        public LegacySaveHandler LegacySaveHandler => legacySaveHandler;
        
        private UIManager UIManager => GameManager.UIManager;

        #endregion

        #region Save Handling

        /// <summary>
        /// FindSaveFiles must run here because saveFolders and saveSlots stay null until it does,
        /// and most members below index them.
        /// </summary>
        private void Awake()
        {
            gameStateManager = GameManager.StateManager;
            levelManager = GameManager.LevelManager;
            difficultySettings = GameManager.DifficultySettings;
            settingsManager = GameManager.SettingsManager;
            dateStyle = DateTimeStyles.None;
            dateTimeFormat = new SaveInfoDateTimeFormat();

            this.FindSaveFiles();
            this.screenshotPath = this.FindScreenshotPath();

            // AddLegacyRemap uses Dictionary.Add on the static typeRemappings table, which throws
            // on a name already present. The table can therefore be filled only once per run.
            AddLegacyRemaps();
        }

        /// <summary>
        /// Quick keys are read only while the game state is Playing and the cooldown has run out.
        /// The quicksave key is checked before the quickload key in the same frame.
        /// </summary>
        public override void OnUpdate(float deltaTime)
        {
            if (quickSaveTimer > 0f) quickSaveTimer -= deltaTime;

            if (quickSaveTimer <= 0f && GameStateManager.CurrentState == GameStates.Playing)
            {
                if (InputManager.WasPressed(InputActions.Quicksave))
                {                    
                    if (this.AllowQuicksave())
                    {
                        // An open luggage case is closed first. LuggageSave then saves after a
                        // delay, and the early return skips the quickload check for this frame.
                        if (player && player.Equipment.IsLuggageOpen)
                        {
                            // Wait until the luggage case is closed before saving.

                            player.Equipment.CloseInventory();
                            this.StartCoroutine(this.LuggageSave());
                            return;
                        }
                        else
                        {
                            this.QuickSave();
                        }
                    }
                    else
                    {
                        // A refused quicksave opens the action log with the saveMessage entry. The
                        // call passes 1 here, where QuickSave passes 0 and AutoSave passes 2.
                        ActionLogWindow window = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
                        window.OpenWindow();
                        window.AddMessage(saveMessage, Languages.LanguageDataTypes.Menus, 1, 1.5f);
                    }
                }

                if (InputManager.WasPressed(InputActions.Quickload))
                {
                    if (this.AllowQuickload())
                    {
                         this.QuickLoad();
                    }
                }
            }
        }

        /// <summary>
        /// Refuses while the start transition is loading, while the mirror effect is
        /// mid-transition, while the luggage case animates, or while pickups are listed. Otherwise
        /// the result of the final check decides.
        /// </summary>
        private bool AllowQuicksave()
        {
            // Wait for the level start transition to complete.

            GameStartBehaviour startBehaviour = GameManager.StartBehaviour;
            if (startBehaviour.IsLoadingState) return false;

            UIManager uiManager = GameManager.UIManager;
            if (uiManager && uiManager.MirrorFX)
            {
                if (UIManager.MirrorFX.IsInTransition) return false;
            }

            if (player)
            {
                // Do not allow the player to quicksave while the luggage case is animating.

                if (player.Equipment.HasLuggageCase)
                {
                    if (player.Equipment.LuggageCase.InAnimation) return false;
                }

                // Do not allow the player to quicksave while pickups are being displayed.

                if (player.Inventory.PickupListCount > 0) return false;
            }
            
            // Any one of the three sources is enough: the difficulty, the player's setting, or a
            // development build.
            return this.difficultySettings.AllowQuicksaving || this.settingsManager.AllowQuicksave || GameManager.GameSetup.IsDevelopmentBuild;
        }

        /// <summary>
        /// Quickload only waits for the start transition. Difficulty and settings do not restrict
        /// it.
        /// </summary>
        private bool AllowQuickload()
        {
            // Wait for the level start transition to complete.

            GameStartBehaviour startBehaviour = GameManager.StartBehaviour;
            if (startBehaviour.IsLoadingState) return false;

            return true;
        }

        /// <summary>
        /// Waits one second of scaled game time for the case to close. QuickSave then runs without
        /// AllowQuicksave being checked again.
        /// </summary>
        private IEnumerator LuggageSave()
        {
            yield return new WaitForSeconds(1f);
            this.QuickSave();
        }

        /// <summary>
        /// This version is stamped into every SaveInfo that is created or written and is the
        /// reference for the compatibility checks.
        /// </summary>
        public static SaveVersion GetSaveVersion()
        {
            return GameManager.GameSetup.SaveVersion;
        }

        /// <summary>
        /// No range check. The value is used as-is by SaveGame() and copied into the quicksave and
        /// persistent SaveInfo.
        /// </summary>
        public void SetCurrentSaveSlot(int targetSlot)
        {
            currentSaveSlot = targetSlot;
        }

        /// <summary>
        /// Uses the configured path when that folder exists. Otherwise it uses the fallback next to
        /// the data folder, creating it if needed; for example, /Game/Game_Data gives /Game/Saves.
        /// </summary>
        private string GetOrCreateSavePath()
        {
            string path = settingsManager.MyGameSavePath;

            if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path))
            {
                // GetParent returns a DirectoryInfo whose string form is the path. GetFullPath
                // then normalizes the joined result.
                path = System.IO.Directory.GetParent(Application.dataPath) + rootSaveFolder;
                path = System.IO.Path.GetFullPath(path);

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }

            if (!System.IO.Directory.Exists(path))
            {
                // Reached only if the fallback folder still does not exist after the create call.
                throw new Exception("Could not locate valid path for save files. Check 'MyGameSavePath' in settings.ini.");
            }

            return path;
        }

        /// <summary>
        /// Same lookup as GetOrCreateSavePath, but it never creates a folder. When neither folder
        /// exists it returns false with an empty path, which is what the read paths rely on.
        /// </summary>
        private bool TryGetSavePath(out string savePath)
        {
            string path = settingsManager.MyGameSavePath;

            if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
            {
                savePath = path;
                return true;
            }
            else
            {
                // Use default path.

                path = System.IO.Directory.GetParent(Application.dataPath) + rootSaveFolder;
                path = System.IO.Path.GetFullPath(path);

                if (System.IO.Directory.Exists(path))
                {
                    savePath = path;
                    return true;
                }
            }            

            savePath = string.Empty;
            return false;
        }

        /// <summary>
        /// Rebuilds both dictionaries from scratch on every call. The return value counts every
        /// folder with a readable SaveInfo, including the autosave, quicksave, temporary and
        /// persistent ones.
        /// </summary>
        public int FindSaveFiles()
        {
            saveFolders = new Dictionary<string, SaveInfo>();
            saveSlots = new Dictionary<int, SaveInfo>();

            int validSaveCount = 0;

            // Going through GetOrCreateSavePath means the fallback Saves folder is created on
            // first start if absent.
            string[] guids = System.IO.Directory.GetDirectories(GetOrCreateSavePath());
            int length = guids.Length;

            if (length > 0)
            {
                SaveInfo saveInfo;
                string path, folderName;
                int saveSlot = 0;

                for (int i = 0; i < length; i++)
                {
                    path = guids[i];

                    // Folders without SaveInfo.txt, or whose file fails to deserialize, are
                    // skipped entirely and are not counted.
                    if (TryGetSaveInfo(path, out saveInfo))
                    {
                        switch (saveInfo.saveType)
                        {
                            case SaveInfoType.Standard:
                                folderName = System.IO.Path.GetFileName(path);

                                // Only Standard saves are placed into slots, and only when their
                                // folder name parses to a number below MaxSaveSlotCount. Any other
                                // such folder stays in saveFolders alone.
                                if (this.TryGetSaveSlot(folderName, out saveSlot))
                                {
                                    if (saveSlot < MaxSaveSlotCount)
                                    {
                                        saveInfo.SaveSlot = saveSlot;
                                        saveSlots[saveSlot] = saveInfo;
                                    }
                                }

                                break;

                            case SaveInfoType.Quicksave:
                                // These types have one cached entry each. If two folders carry the
                                // same type, the one enumerated last is kept.
                                quickSaveInfo = saveInfo;
                                break;

                            case SaveInfoType.Autosave:
                                autoSaveInfo = saveInfo;
                                break;

                            case SaveInfoType.Temporary:
                                tempSaveInfo = saveInfo;
                                break;

                            case SaveInfoType.Persistent:
                                persistentInfo = saveInfo;
                                break;

                        }

                        saveFolders[path] = saveInfo;
                        validSaveCount++;
                    }
                }
            }

            return validSaveCount;
        }

        /// <summary>
        /// Drops the first saveSlotPrefix.Length characters without comparing them and parses the
        /// rest. Slot_7 gives 7; the other fixed folder names such as AutoSave or QuickSave leave
        /// text that fails to parse.
        /// </summary>
        private bool TryGetSaveSlot(string folderName, out int slot)
        {
            return int.TryParse(folderName.AsSpan(saveSlotPrefix.Length), out slot);
        }

        public bool HasSaveSlotData(int saveSlot)
        {
            return saveSlots.ContainsKey(saveSlot);
        }

        /// <summary>
        /// Uses SaveVersion's comparison operator. The result is true when the last loaded save is
        /// the running version or newer.
        /// </summary>
        public bool IsCurrentSaveCompatible()
        {
            return currentSaveVersion >= GetSaveVersion();
        }

        /// <summary>
        /// Reads SaveInfo.txt from disk for that type's folder, using slot 0 for Standard, rather
        /// than using the caches.
        /// </summary>
        public bool IsSaveInfoVersionCompatible(SaveInfoType saveType)
        {
            if (TryGetSaveInfo(saveType, out SaveInfo saveInfo))
            {
                return this.IsSaveInfoVersionCompatible(saveInfo);
            }

            return false;
        }

        public bool IsSaveInfoVersionCompatible(SaveInfo saveInfo)
        {
            SaveVersion version = GetSaveVersion();
            return saveInfo.IsVersionCompatible(version);
        }

        /// <summary>
        /// Returns the lowest slot that has an entry in saveSlots. With no recognized folders at
        /// all it returns false without scanning.
        /// </summary>
        public bool TryGetFirstValidSaveInfo(out SaveInfo saveInfo)
        {
            if (this.SaveFolderCount > 0)
            {
                int saveSlot = 0;
                bool found = false;

                while (!found && saveSlot < MaxSaveSlotCount)
                {
                    if (this.TryGetSaveInfo(saveSlot, out saveInfo))
                    {
                        return true;
                    }

                    saveSlot++;
                }
            }

            saveInfo = null;
            return false;
        }

        /// <summary>
        /// Parses with the invariant culture and the same SaveInfoDateTimeFormat that WriteSaveData
        /// uses to format dates, so written and parsed text agree.
        /// </summary>
        public bool TryParseDateTime(SaveInfo saveInfo, out DateTime dateTime)
        {
            return saveInfo.TryParseDateTime(dateTimeFormat.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, dateStyle, out dateTime);
        }

        /// <summary>
        /// Slots with a date that parses are compared by date, and the
        /// newest wins. A slot with no valid date only sets validSaveSlot, while validSaveFound
        /// stays false; if no slot has a date, the method returns false.
        /// </summary>
        public bool TryGetMostRecentValidSaveInfo(out SaveInfo saveInfo)
        {
            int validSaveSlot = 0;
            bool validSaveFound = false;

            if (this.SaveFolderCount > 0)
            {
                int saveSlot = 0;
                DateTime dateTime = default, confirmedDateTime = default;

                while (saveSlot < MaxSaveSlotCount)
                {
                    if (this.TryGetSaveInfo(saveSlot, out saveInfo))
                    {
                        if (saveInfo.TryParseDateTime(dateTimeFormat.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, dateStyle, out dateTime))
                        {
                            // Save found.

                            if (validSaveFound)
                            {
                                // Only a strictly newer date replaces the current pick. On equal
                                // dates the lower slot, seen first, is kept. For example, slot 0
                                // at 10:00, slot 2 undated and slot 3 at 11:00 yields slot 3.
                                if (dateTime > confirmedDateTime)
                                {
                                    confirmedDateTime = dateTime;
                                    validSaveSlot = saveSlot;
                                    validSaveFound = true;
                                }
                            }
                            else
                            {
                                confirmedDateTime = dateTime;
                                validSaveSlot = saveSlot;
                                validSaveFound = true;
                            }
                        }
                        else
                        {
                            // No date set, set to this one.
                            if (!validSaveFound)
                            {
                                validSaveSlot = saveSlot;
                            }
                        }
                    }

                    saveSlot++;
                }
            }

            if (validSaveFound)
            {
                // The result is looked up from saveSlots by the chosen slot, because the loop's
                // out variable holds whatever slot was checked last.
                saveInfo = saveSlots[validSaveSlot];
            }
            else saveInfo = null;

            return validSaveFound;
        }

        /// <summary>
        /// Starting from -1 makes slot 0 the first one tested.
        /// </summary>
        public bool TryGetFirstEmptySaveSlot(out int saveSlot)
        {
            return this.TryGetNextEmptySaveSlot(-1, out saveSlot);
        }

        /// <summary>
        /// Tests the slots after index up to slot 9. With slots 3 and 4 used and index 2, it
        /// returns 5. When no save folders exist at all, it returns true with slot 0 without
        /// checking anything.
        /// </summary>
        public bool TryGetNextEmptySaveSlot(int index, out int saveSlot)
        {
            if (this.SaveFolderCount > 0)
            {
                while (index < 9)
                {
                    index++;

                    if (!this.HasSaveSlotData(index))
                    {
                        saveSlot = index;
                        return true;
                    }
                }

                saveSlot = 0;
                return false;
            }

            saveSlot = 0;
            return true;
        }

        /// <summary>
        /// Returns the existing SaveInfo if the Slot_N path is already known; otherwise it creates
        /// the folder. Either way the result is registered in saveSlots, replacing any entry for
        /// that slot.
        /// </summary>
        public SaveInfo CreateSaveFolder(int saveSlot)
        {
            string folderName = GetSaveSlotFolderName(saveSlot);
            SaveInfo saveInfo = GetOrCreateSaveFolder(folderName, SaveInfoType.Standard);
            saveSlots[saveSlot] = saveInfo;
            return saveInfo;
        }

        private SaveInfo GetOrCreateSaveFolder(string folderName)
        {
            return GetOrCreateSaveFolder(folderName, SaveInfoType.Standard);
        }

        /// <summary>
        /// Keyed by full path, so a folder seen by FindSaveFiles returns its cached SaveInfo
        /// untouched. No file is written here; SaveInfo.txt is written later by WriteSaveData or
        /// SavePersistentState.
        /// </summary>
        private SaveInfo GetOrCreateSaveFolder(string folderName, SaveInfoType saveType)
        {
            SaveInfo saveInfo;
            string path = System.IO.Path.Combine(GetOrCreateSavePath(), folderName);

            if (saveFolders.TryGetValue(path, out saveInfo))
            {
                return saveInfo;
            }

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            saveInfo = GetOrCreateSaveInfo(path, saveType);
            saveFolders[path] = saveInfo;
            return saveInfo;
        }

        #region File & Folder Path Functions

        /// <summary>
        /// Each fixed save type has its own subfolder directly under the save root.
        /// </summary>
        private string GetAutoSaveFolderPath(string path)
        {
            return System.IO.Path.Combine(path, autoSaveFolderName);
        }

        private string GetQuicksaveFolderPath(string path)
        {
            return System.IO.Path.Combine(path, quickSaveFolderName);
        }

        private string GetTempSaveFolderPath(string path)
        {
            return System.IO.Path.Combine(path, tempSaveFolderName);
        }

        private string GetSaveSlotFolderName(int slot)
        {
            return string.Format(saveSlotFolderName, slot);
        }

        /// <summary>
        /// Gives the name stored in a new SaveInfo for each type. Types without a case fall back to
        /// the standard name.
        /// </summary>
        private string GetSaveFileName(SaveInfoType saveType)
        {
            string filename;

            switch (saveType)
            {
                case SaveInfoType.Standard:
                    filename = saveNameFilename;
                    break;

                case SaveInfoType.Autosave:
                    filename = autoSaveFilename;
                    break;

                case SaveInfoType.Quicksave:
                    filename = quickSaveFilename;
                    break;

                case SaveInfoType.Temporary:
                    filename = tempSaveFilename;
                    break;

                case SaveInfoType.Persistent:
                    filename = persistSaveFilename;
                    break;

                default:
                    filename = saveNameFilename;
                    break;
            }

            return filename;
        }

        /// <summary>
        /// The data file names are fixed, so every save folder has the same layout and files can be
        /// copied or deleted by name alone.
        /// </summary>
        private string GetDifficultyFileName()
        {
            return difficultyDataFilename + saveFileType;
        }

        private string GetPlayerFileName()
        {
            return playerDataFilename + saveFileType;
        }

        private string GetResearchFileName()
        {
            return researchDataFilename + saveFileType;
        }

        private string GetWorldFileName()
        {
            return worldDataFilename + saveFileType;
        }

        private string GetLevelFileName(string levelName)
        {
            return string.Format(levelDataFilename + saveFileType, levelName);
        }

        #endregion
        #region Folder Management

        /// <summary>
        /// Copies SaveData plus the player, difficulty and world files, overwriting existing ones.
        /// Nothing happens when source and target are the same folder or the source folder is gone.
        /// </summary>
        private void CopySaveFiles(SaveInfo sourceSaveInfo, SaveInfo targetSaveInfo)
        {
            string sourcePath = sourceSaveInfo.DirectoryPath;
            string targetPath = targetSaveInfo.DirectoryPath;

            if (sourcePath != targetPath)
            {
                if (System.IO.Directory.Exists(sourcePath))
                {
                    this.CopySaveFile(saveDataFilename, sourcePath, targetPath);
                    this.CopySaveFile(this.GetPlayerFileName(), sourcePath, targetPath);
                    this.CopySaveFile(this.GetDifficultyFileName(), sourcePath, targetPath);
                    this.CopySaveFile(this.GetWorldFileName(), sourcePath, targetPath);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, and also copies one level file per listed ID. ReadSaveData
        /// uses it to fill PersistentData from the loaded save.
        /// </summary>
        private void CopySaveFiles(SaveInfo sourceSaveInfo, SaveInfo targetSaveInfo, string[] levelIds)
        {
            string sourcePath = sourceSaveInfo.DirectoryPath;
            string targetPath = targetSaveInfo.DirectoryPath;

            if (sourcePath != targetPath)
            {
                if (System.IO.Directory.Exists(sourcePath))
                {
                    this.CopySaveFile(saveDataFilename, sourcePath, targetPath);
                    this.CopySaveFile(this.GetPlayerFileName(), sourcePath, targetPath);
                    this.CopySaveFile(this.GetDifficultyFileName(), sourcePath, targetPath);
                    this.CopySaveFile(this.GetWorldFileName(), sourcePath, targetPath);
                    this.CopyLevelFiles(sourcePath, targetPath, levelIds);
                }
            }
        }

        /// <summary>
        /// A listed level whose file is missing is skipped by CopySaveFile without an error.
        /// </summary>
        private void CopyLevelFiles(string sourcePath, string targetPath, string[] levelIds)
        {
            if (levelIds.Length != 0)
            {
                for (int i = 0; i < levelIds.Length; i++)
                {
                    this.CopySaveFile(this.GetLevelFileName(levelIds[i]), sourcePath, targetPath);
                }
            }
        }

        /// <summary>
        /// Skips ignoreId. WriteSaveData passes the current level, whose file it has just written
        /// from memory, so the older persistent copy does not overwrite it.
        /// </summary>
        private void CopyLevelFiles(string sourcePath, string targetPath, string ignoreId, string[] levelIds)
        {
            if (levelIds.Length != 0)
            {
                for (int i = 0; i < levelIds.Length; i++)
                {
                    if (levelIds[i] != ignoreId)
                    {
                        this.CopySaveFile(this.GetLevelFileName(levelIds[i]), sourcePath, targetPath);
                    }
                }
            }
        }

        /// <summary>
        /// A missing source file does nothing. Copy errors are logged rather than thrown, so one
        /// failed file does not stop the files after it.
        /// </summary>
        private void CopySaveFile(string fileName, string sourcePath, string targetPath)
        {
            string path = System.IO.Path.Combine(sourcePath, fileName);

            if (System.IO.File.Exists(path))
            {
                string target = System.IO.Path.Combine(targetPath, fileName);

                try
                {
                    System.IO.File.Copy(path, target, true);
                }
                catch (Exception e)
                {
                    Console.Log(string.Format("Could not copy save file '{0}'. Exception message: {1}", path, e.Message));
                }
            }
        }

        /// <summary>
        /// Clears the known files of a recognized folder and drops it from saveFolders, then
        /// removes the whole tree. Deletion errors are logged, not thrown.
        /// </summary>
        private void DeleteSaveFolder(string path)
        {
            if (System.IO.Directory.Exists(path))
            {
                if (saveFolders.TryGetValue(path, out SaveInfo saveInfo))
                {
                    // ClearSaveFolder is called here without deleteFolder, so it does not loop
                    // back into this method.
                    this.ClearSaveFolder(saveInfo);
                    saveFolders.Remove(path);
                }

                try
                {
                    SaveLoadManager.ForceDeleteDirectory(path);
                }
                catch (Exception e)
                {
                    Console.Log(string.Format("Could not delete save folder '{0}'. Exception message: {1}", path, e.Message));
                }
            }
        }

        /// <summary>
        /// Depth first: files, then subfolders recursively, then the now-empty folder itself. The
        /// non-recursive Directory.Delete requires the folder to be empty.
        /// </summary>
        private static void ForceDeleteDirectory(string path)
        {
            string[] files = System.IO.Directory.GetFiles(path);
            foreach (var file in files)
            {
                System.IO.File.Delete(file);
            }

            string[] dirs = System.IO.Directory.GetDirectories(path);
            foreach (var dir in dirs)
            {
                ForceDeleteDirectory(dir);
            }

            System.IO.Directory.Delete(path);
        }

        public void ClearSaveFolder(SaveInfoType saveType)
        {
            this.ClearSaveFolder(saveType, 0, false);
        }

        public void ClearSaveFolder(SaveInfoType saveType, bool deleteFolder)
        {
            this.ClearSaveFolder(saveType, 0, deleteFolder);
        }

        /// <summary>
        /// Looks up SaveInfo.txt on disk by type and slot. Nothing happens when the folder or its
        /// SaveInfo file is missing.
        /// </summary>
        public void ClearSaveFolder(SaveInfoType saveType, int saveSlot, bool deleteFolder)
        {
            if (this.TryGetSaveInfo(saveType, saveSlot, out SaveInfo saveInfo))
            {
                this.ClearSaveFolder(saveInfo, deleteFolder);
            }
        }

        /// <summary>
        /// Uses the cached slot entry and deletes files only; the folder and the saveSlots entry
        /// remain.
        /// </summary>
        public void ClearSaveFolder(int saveSlot)
        {
            if (saveSlots.TryGetValue(saveSlot, out SaveInfo saveInfo))
            {
                this.ClearSaveFolder(saveInfo);
            }
        }

        public void ClearSaveFolder(SaveInfo saveInfo)
        {
            this.ClearSaveFolder(saveInfo, false);
        }

        /// <summary>
        /// Deletes only the file names listed below. Any other file in the folder, including the
        /// research file, stays unless deleteFolder removes the whole folder.
        /// </summary>
        public void ClearSaveFolder(SaveInfo saveInfo, bool deleteFolder)
        {
            if (saveInfo == null) return;

            string savePath = saveInfo.DirectoryPath;

            if (System.IO.Directory.Exists(savePath))
            {
                string path;

                // Clear save info.

                path = System.IO.Path.Combine(savePath, saveInfoFilename);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear save data.

                path = System.IO.Path.Combine(savePath, saveDataFilename);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear screenshot.

                path = System.IO.Path.Combine(savePath, screenshotFilename);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear difficulty data.

                path = System.IO.Path.Combine(savePath, this.GetDifficultyFileName());
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear player data.

                path = System.IO.Path.Combine(savePath, this.GetPlayerFileName());
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear world data.

                path = System.IO.Path.Combine(savePath, this.GetWorldFileName());
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // Clear level data.

                string[] levelIds = levelManager.GetLevelNames();
                if (levelIds.Length > 0)
                {
                    for (int i = 0; i < levelIds.Length; i++)
                    {
                        path = System.IO.Path.Combine(savePath, this.GetLevelFileName(levelIds[i]));
                        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    }
                }

                if (deleteFolder)
                {
                    // DeleteSaveFolder runs the clear again when the path is in saveFolders. That
                    // second pass finds nothing left and then removes the tree.
                    this.DeleteSaveFolder(savePath);
                }
            }
        }

        /// <summary>
        /// Afterwards QuickLoad finds the quicksave by reading its folder from disk.
        /// </summary>
        public void ClearQuickSaveInfo()
        {
            quickSaveInfo = null;
        }
        #endregion

        private SaveInfo GetOrCreateSaveInfo(string folderPath)
        {
            return GetOrCreateSaveInfo(folderPath, SaveInfoType.Standard);
        }

        /// <summary>
        /// Returns the deserialized SaveInfo.txt if one exists and parses. Otherwise it builds a
        /// fresh entry stamped with the running version, the difficulty name and the current time.
        /// DirectoryPath is set from the folder passed in on both paths.
        /// </summary>
        private SaveInfo GetOrCreateSaveInfo(string folderPath, SaveInfoType saveType)
        {
            SaveInfo saveInfo;
            string path = System.IO.Path.Combine(folderPath, saveInfoFilename);

            if (System.IO.File.Exists(path))
            {
                string serializedInfo = System.IO.File.ReadAllText(path);
                saveInfo = Deserialize(typeof(SaveInfo), serializedInfo) as SaveInfo;

                if (saveInfo != null)
                {
                    saveInfo.DirectoryPath = folderPath;
                    return saveInfo;
                }
            }

            string filename = this.GetSaveFileName(saveType);
            SaveVersion saveVersion = GetSaveVersion();
            saveInfo = new SaveInfo(filename, saveVersion, saveType);
            saveInfo.difficulty = this.DifficultySettings.GetDifficultyName();
            saveInfo.dateTime = dateTimeFormat.Format(DateTime.Now);
            saveInfo.DirectoryPath = folderPath;

            // Only slot folders parse here, for example Slot_4 gives 4. The other fixed folder
            // names fail, so their SaveSlot keeps its default until a caller sets it.
            if (this.TryGetSaveSlot(System.IO.Path.GetFileName(folderPath), out int saveSlot))
            {
                saveInfo.SaveSlot = saveSlot;
            }

            return saveInfo;
        }

        private bool TryGetSaveFolderPath(SaveInfoType saveType, out string path)
        {
            return this.TryGetSaveFolderPath(saveType, 0, out path);
        }

        /// <summary>
        /// Maps a save type to its folder under the root; Standard uses Slot_N for the given slot.
        /// It returns true only when that folder already exists.
        /// </summary>
        private bool TryGetSaveFolderPath(SaveInfoType saveType, int saveSlot, out string path)
        {
            if (this.TryGetSavePath(out gameSavePath))
            {
                string target;

                switch (saveType)
                {
                    case SaveInfoType.Standard:
                        target = System.IO.Path.Combine(gameSavePath, this.GetSaveSlotFolderName(saveSlot));
                        break;

                    case SaveInfoType.Autosave:
                        target = this.GetAutoSaveFolderPath(gameSavePath);
                        break;

                    case SaveInfoType.Quicksave:
                        target = this.GetQuicksaveFolderPath(gameSavePath);
                        break;

                    case SaveInfoType.Temporary:
                        target = this.GetTempSaveFolderPath(gameSavePath);
                        break;

                    case SaveInfoType.Persistent:
                        target = this.GetPersistentFolderPath(gameSavePath);
                        break;

                    default:
                        target = gameSavePath;
                        break;
                }

                path = target;
                return System.IO.Directory.Exists(path);
            }

            path = string.Empty;
            return false;
        }

        private bool TryGetSaveInfo(SaveInfoType saveType, out SaveInfo saveInfo)
        {
            return this.TryGetSaveInfo(saveType, 0, out saveInfo);
        }

        private bool TryGetSaveInfo(SaveInfoType saveType, int saveSlot, out SaveInfo saveInfo)
        {
            if (this.TryGetSaveFolderPath(saveType, saveSlot, out string path))
            {
                return this.TryGetSaveInfo(path, out saveInfo);
            }

            saveInfo = null;
            return false;
        }

        /// <summary>
        /// Reads and deserializes the file on every call. A corrupt file gives false, because
        /// Deserialize returns null on any error.
        /// </summary>
        private bool TryGetSaveInfo(string folderPath, out SaveInfo saveInfo)
        {
            string path = System.IO.Path.Combine(folderPath, saveInfoFilename);

            if (System.IO.File.Exists(path))
            {
                string serializedInfo = System.IO.File.ReadAllText(path);
                saveInfo = Deserialize(typeof(SaveInfo), serializedInfo) as SaveInfo;

                if (saveInfo == null)
                {
                    return false;
                }

                saveInfo.DirectoryPath = folderPath;
                return true;
            }

            saveInfo = null;
            return false;
        }

        /// <summary>
        /// Reads from the cached slot table only and never touches disk.
        /// </summary>
        public bool TryGetSaveInfo(int saveSlot, out SaveInfo saveInfo)
        {
            if (saveSlots.TryGetValue(saveSlot, out saveInfo))
            {
                return true;
            }

            saveInfo = null;
            return false;
        }

        #endregion

        #region Thumbnails 

        public bool TryGetSaveThumbnail(SaveInfo saveInfo, out Texture2D thumbnail)
        {
            return this.TryGetSaveThumbnail(saveInfo.DirectoryPath, out thumbnail);
        }

        /// <summary>
        /// LoadImage resizes the 0-by-0 texture to the JPG's own size. Each call returns a new
        /// texture that this class does not keep track of.
        /// </summary>
        private bool TryGetSaveThumbnail(string path, out Texture2D thumbnail)
        {
            string fullPath = System.IO.Path.Combine(path, screenshotFilename);

            if (System.IO.File.Exists(fullPath))
            {
                thumbnail = new Texture2D(0, 0);
                byte[] data = System.IO.File.ReadAllBytes(fullPath);

                thumbnail.LoadImage(data);
                return true;
            }

            thumbnail = null;
            return false;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// FullSerializer's AssertSuccess throws on a failed result, and nothing here catches it. A
        /// serialization failure therefore reaches the caller as an exception.
        /// </summary>
        private string Serialize(Type type, object value)
        {
            fsData s;
            serializer.TrySerialize(type, value, out s);
            fsResult r = serializer.TrySerialize(type, value, out s).AssertSuccess();

            if (r.Succeeded)
            {
                // Which form is written has no effect on loading, since the parser reads both.
                string serializedState                      = showPrettyJson
                                                              ? fsJsonPrinter.PrettyJson(s)
                                                              : fsJsonPrinter.CompressedJson(s);

                return serializedState;
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the JSON, rewrites legacy type names, then deserializes into the requested type.
        /// Any exception on the way is logged and turned into a null result, so every caller must
        /// test for null.
        /// </summary>
        public object Deserialize(Type type, string serializedState)
        {
            try
            {
                fsData data;
                fsJsonParser.Parse(serializedState, out data).AssertSuccess();

                // Renaming has to happen between parsing and deserializing, because TryDeserialize
                // resolves the $type strings to types.
                RemapLegacyTypes(data);

                object result                               = null;

                serializer.TryDeserialize(data, type, ref result).AssertSuccess();

                return result;
            }
            catch (Exception e)
            {
                Debug.LogError($"Deserialization error for type {type.Name}: {e.Message}");
                return null;
            }
        }

        #endregion
        #region Legacy

        /// <summary>
        /// Maps a type name as written in older JSON, where '+' separates a nested type from its
        /// outer type, to the type that replaces it.
        /// </summary>
        private static readonly Dictionary<string, Type> typeRemappings = new Dictionary<string, Type>();

        public static void AddLegacyRemaps()
        {
            AddLegacyRemap("Elnevel.Entity.Weapons.Weapon+WeaponData",      typeof(WeaponEntity.WeaponData));
            AddLegacyRemap("Elnevel.Entity.Weapons.Trap+StateData",         typeof(TrapEntity.StateData));
            AddLegacyRemap("Elnevel.World.AreaEffectController+StateData",  typeof(AreaEffectController.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicBranch",              typeof(LogicBranch.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicChoreographer",       typeof(LogicChoreographer.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicCompare",             typeof(LogicCompare.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicCounter",             typeof(LogicCounter.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicRelay",               typeof(LogicRelay.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicStart",               typeof(LogicStart.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicTimer",               typeof(LogicTimer.StateData));
            AddLegacyRemap("Elnevel.Levels.Logic+LogicTrigger",             typeof(LogicTrigger.StateData));
        }

        public static void AddLegacyRemap(string name, Type type)
        {
            typeRemappings.Add(name, type);
        }

        /// <summary>
        /// Walks the whole JSON tree. Lists recurse into their elements, and other values such as
        /// strings and numbers are left unchanged.
        /// </summary>
        private static void RemapLegacyTypes(fsData data)
        {
            if (data.IsDictionary)
            {
                var dict = data.AsDictionary;
                if (dict.TryGetValue("$type", out fsData typeData) && 
                    typeRemappings.TryGetValue(typeData.AsString, out Type newType))
                {
                    // For example, an object whose $type is the old LogicTimer name gets
                    // LogicTimer.StateData's FullName instead. Names not in the table are left as
                    // they are.
                    data.AsDictionary["$type"] = new fsData(newType.FullName);
                }

                // Recursion continues into every value, so objects nested at any depth inside
                // lists or fields are also rewritten.
                foreach (var item in dict.Values)
                {
                    RemapLegacyTypes(item);
                }
            }
            else if (data.IsList)
            {
                foreach (var item in data.AsList)
                {
                    RemapLegacyTypes(item);
                }
            }
        }

        #endregion

        #region Save Objects

        /// <summary>
        /// Entities with a parent go through the parent overload, so a child of a spawned parent is
        /// tied to the spawner's save ID. Entities without a parent use the global spawn flag.
        /// </summary>
        public static void AddSaveComponent(EntityBehaviour entityBehaviour, ISaveComponent component)
        {
            // Get the parent spawner so the spawn ID is preserved between save/load, if found.

            if (entityBehaviour.ParentEntity)
            {
                AddSaveComponent(entityBehaviour.gameObject, entityBehaviour.ParentEntity, component);
            }
            else
            {
                AddSaveComponent(entityBehaviour, SaveLoadManager.hasSpawnFlag, component);
            }
        }

        /// <summary>
        /// Spawned entities are named by prefab alone, others by prefab and position; the save type
        /// comes from the entity type.
        /// </summary>
        public static void AddSaveComponent(EntityBehaviour entityBehaviour, bool spawned, ISaveComponent component)
        {
            AddSaveComponent(entityBehaviour.gameObject, CreateSaveObjectName(entityBehaviour, spawned), GetSaveType(entityBehaviour), spawned, entityBehaviour.EntityId, component);
        }

        public static void AddSaveComponent(EntityBehaviour entityBehaviour, SaveObjectId saveId, SaveObjectFlags saveFlags, ISaveComponent component)
        {
            AddSaveComponent(entityBehaviour.gameObject, GetSaveType(entityBehaviour), saveId, saveFlags, entityBehaviour.EntityId, component);
        }

        /// <summary>
        /// The entity is initialized before the overloads read its EntityId, Config and parent.
        /// Objects with no entity are registered as plain Objects named by name and position.
        /// </summary>
        public static void AddSaveComponent(GameObject gameObject, ISaveComponent component)
        {
            if (gameObject.TryFindEntity(out EntityBehaviour e))
            {
                e.TryInitialize();
                AddSaveComponent(e, component);
            }
            else
            {
                AddSaveComponent(gameObject, SaveObjectType.Object, component);
            }
        }

        public static void AddSaveComponent(GameObject gameObject, SaveObjectType saveType, ISaveComponent component)
        {
            AddSaveComponent(gameObject, CreateSaveObjectName(gameObject), saveType, SaveLoadManager.hasSpawnFlag, string.Empty, component);
        }

        public static void AddSaveComponent(GameObject gameObject, EntityBehaviour parentBehaviour, ISaveComponent component)
        {
            string saveName;

            if (parentBehaviour)
            {
                // TryGetSaveObject returns true even for an untracked parent, so WasSpawned
                // decides the branch. For a spawned parent, the name joins the parent's save id
                // and the component's LoadID with an underscore.
                if (TryGetSaveObject(parentBehaviour.gameObject, out SaveObject saveObject) && saveObject.WasSpawned)
                {
                    // Set object reference to parent.

                    gameObject = parentBehaviour.gameObject;

                    // Use the spawner ID for object persistence.

                    saveName = string.Format("{0}_{1}", saveObject.id, component.LoadID);
                }
                else
                {
                    // The child keeps its own GameObject and a name built from its name and
                    // position.
                    saveName = CreateSaveObjectName(gameObject);
                }
            }
            else
            {
                saveName = CreateSaveObjectName(gameObject);
            }

            // Children are registered as not spawned and with no entity ID, so no spawn count is
            // added. Redirecting gameObject above makes this call look up the parent's SaveObject
            // instead of the child's.
            AddSaveComponent(gameObject, saveName, SaveObjectType.Object, false, string.Empty, component);
        }

        /// <summary>
        /// Only the first call for a GameObject creates, stores and counts its SaveObject. Later
        /// calls just add the component, and their name, type and spawn arguments are ignored.
        /// </summary>
        public static void AddSaveComponent(GameObject gameObject, string saveName, SaveObjectType saveType, bool spawned, string entityId, ISaveComponent component)
        {
            if (!persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject = CreateSaveObject(gameObject, saveName, saveType, spawned, entityId);
                persistentState.SetSaveObject(gameObject, saveObject);

                // A spawn with an empty entity ID is not counted, because AddEntitySpawnCount
                // returns early on it.
                if (spawned) SaveLoadManager.AddEntitySpawnCount(entityId, 1);
            }

            saveObject.AddComponent(component);
        }

        /// <summary>
        /// Same as the overload above, with the spawn test read from the Spawned bit of saveFlags.
        /// </summary>
        public static void AddSaveComponent(GameObject gameObject, SaveObjectType saveType, SaveObjectId saveId, SaveObjectFlags saveFlags, string entityId, ISaveComponent component)
        {
            if (!persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject = CreateSaveObject(gameObject, saveType, saveId, saveFlags, entityId);
                persistentState.SetSaveObject(gameObject, saveObject);

                if ((saveFlags & SaveObjectFlags.Spawned) != 0) SaveLoadManager.AddEntitySpawnCount(entityId, 1);
            }

            saveObject.AddComponent(component);
        }

        /// <summary>
        /// An entity with no Config counts as a plain Object whatever its EntityType, and unlisted
        /// entity types also map to Object.
        /// </summary>
        private static SaveObjectType GetSaveType(EntityBehaviour entityBehaviour)
        {
            if (entityBehaviour.Config == null) return SaveObjectType.Object;

            SaveObjectType type;
            switch (entityBehaviour.EntityType)
            { 
                case EntityTypes.Player:
                    type = SaveObjectType.Player;
                    break;

                case EntityTypes.AI:
                    type = SaveObjectType.AI;
                    break;

                case EntityTypes.Corpse:
                    type = SaveObjectType.Corpse;
                    break;

                case EntityTypes.Pickups:
                    type = SaveObjectType.Pickup;
                    break;

                default:
                    type = SaveObjectType.Object;
                    break;
            }
            return type;
        }

        private static string CreateSaveObjectName(GameObject gameObject, EntityBehaviour parentBehaviour)
        {
            return $"{parentBehaviour.name}_{GetEntitySpawnCount(parentBehaviour.EntityId)}_{gameObject.name}";
        }

        /// <summary>
        /// The name includes Vector3's printed position. It changes if the object is placed
        /// elsewhere, and two objects of one prefab at the same printed position get the same name.
        /// </summary>
        private static string CreateSaveObjectName(EntityBehaviour entityBehaviour)
        {
            return $"{entityBehaviour.PrefabName}_{entityBehaviour.Position}";
        }

        /// <summary>
        /// Spawned entities need no position in the name, because CreateSaveObject gives them a
        /// fresh GUID save id.
        /// </summary>
        private static string CreateSaveObjectName(EntityBehaviour entityBehaviour, bool spawned)
        {
            if (spawned) return entityBehaviour.PrefabName;
            return CreateSaveObjectName(entityBehaviour);
        }

        private static string CreateSaveObjectName(GameObject gameObject)
        {
            return $"{gameObject.name}_{gameObject.transform.position}";
        }

        private static string CreateSaveObjectName(GameObject gameObject, Vector3 position)
        {
            return $"{gameObject.name}_{position}";
        }

        /// <summary>
        /// Builds a plain, unspawned object named after the GameObject and does not store it. The
        /// flag helpers and TryGetSaveObject use it as the fallback.
        /// </summary>
        private static SaveObject CreateSaveObject(GameObject gameObject)
        {
            return CreateSaveObject(gameObject, gameObject.name, SaveObjectType.Object, false, string.Empty);
        }

        /// <summary>
        /// Only spawned objects get a random GUID id; others get an empty one. Position and
        /// rotation, as Euler angles, are captured at this moment.
        /// </summary>
        private static SaveObject CreateSaveObject(GameObject gameObject, string saveName, SaveObjectType saveType, bool spawned, string entityId)
        {
            Transform transform = gameObject.transform;
            string saveId = spawned ? CreateSpawnGUID() : string.Empty;
            SaveObject saveObject = new SaveObject(gameObject, saveName, saveType, spawned, saveId, entityId, transform.position, transform.rotation.eulerAngles);

            if (spawned) saveObject.AddSaveFlags(SaveObjectFlags.Spawned);

            return saveObject;
        }

        /// <summary>
        /// Does not store the result; the caller must pass it to SetSaveObject to track it.
        /// </summary>
        public static SaveObject CreateSaveObject(GameObject gameObject, SaveObjectType saveType, SaveObjectId saveId, SaveObjectFlags saveFlags, string entityId)
        {
            Transform transform = gameObject.transform;
            SaveObject saveObject = new SaveObject(gameObject, saveType, saveId, saveFlags, entityId, transform.position, transform.rotation.eulerAngles);

            return saveObject;
        }

        public static bool HasSaveObjectData(GameObject gameObject)
        {
            return persistentState.HasSaveObjectData(gameObject);
        }

        /// <summary>
        /// The result is true even when nothing is stored. The object handed back in that case is
        /// new and untracked, so changes to it are lost unless it is passed to SetSaveObject.
        /// </summary>
        public static bool TryGetSaveObject(GameObject gameObject, out SaveObject saveObject)
        {
            // Create if not found.

            if (!persistentState.TryGetSaveObject(gameObject, out saveObject))
            {
                saveObject = CreateSaveObject(gameObject);
            }

            return true;
        }

        public static bool HasSaveObjectFlags(GameObject gameObject, SaveObjectFlags saveFlags)
        {
            return persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject) && saveObject.SaveFlags.HasFlag(saveFlags);
        }

        /// <summary>
        /// Each flag helper stores its result, so even removing flags from an untracked object
        /// starts tracking it.
        /// </summary>
        public static void SetSaveObjectFlags(GameObject gameObject, SaveObjectFlags saveFlags)
        {
            // Create if not found.

            if (!persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject = CreateSaveObject(gameObject);
            }

            // Add / Overwrite.

            saveObject.SetSaveFlags(saveFlags);
            persistentState.SetSaveObject(gameObject, saveObject);
        }

        public static void AddSaveObjectFlags(GameObject gameObject, SaveObjectFlags saveFlags)
        {
            // Create if not found.

            if (!persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject = CreateSaveObject(gameObject);
            }

            // Add / Overwrite.

            saveObject.AddSaveFlags(saveFlags);
            persistentState.SetSaveObject(gameObject, saveObject);
        }

        public static void RemoveSaveObjectFlags(GameObject gameObject, SaveObjectFlags saveFlags)
        {
            // Create if not found.

            if (!persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject = CreateSaveObject(gameObject);
            }

            // Add / Overwrite.

            saveObject.RemoveSaveFlags(saveFlags);
            persistentState.SetSaveObject(gameObject, saveObject);
        }

        public static void SetSaveObject(GameObject gameObject, SaveObject saveObject)
        {
            persistentState.SetSaveObject(gameObject, saveObject);
        }

        /// <summary>
        /// An object already tracked gains the Spawned flag and the entity ID in place. An
        /// untracked one is created as spawned, which gives it a GUID id, and is then stored.
        /// </summary>
        public static void SetSaveObjectSpawnFlag(GameObject gameObject, string entityId)
        {
            // Create if not found.

            if (persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveObject.AddSaveFlags(SaveObjectFlags.Spawned);
                saveObject.SetEntityId(entityId);
            }
            else
            {
                saveObject = CreateSaveObject(gameObject, gameObject.name, SaveObjectType.Object, true, entityId);
                saveObject.AddSaveFlags(SaveObjectFlags.Spawned);
                persistentState.SetSaveObject(gameObject, saveObject);
            }
        }

        /// <summary>
        /// The 16 GUID bytes become a 24-character Base64 string, which may contain '+' and '/'.
        /// </summary>
        private static string CreateSpawnGUID()
        {
            return Convert.ToBase64String(System.Guid.NewGuid().ToByteArray());
        }

        /// <summary>
        /// Returns -1 for an empty ID, so "no entity" is distinct from "none spawned yet", which
        /// returns 0.
        /// </summary>
        public static int GetEntitySpawnCount(string entityId)
        {
            if (entityId == string.Empty) return -1;

            if (spawnEntityCountDict.TryGetValue(entityId, out int count))
            {
                return count;
            }

            return 0;
        }

        /// <summary>
        /// Adds to an existing count or starts a new one. Two calls of ("Bat", 1) leave 2; an empty
        /// ID is ignored.
        /// </summary>
        public static void AddEntitySpawnCount(string entityId, int count)
        {
            if (entityId == string.Empty) return;

            if (spawnEntityCountDict.TryGetValue(entityId, out int entityCount))
            {
                spawnEntityCountDict[entityId] = entityCount + count;
            }
            else
            {
                spawnEntityCountDict.Add(entityId, count);
            }
        }

        public static void ClearEntitySpawnCount()
        {
            spawnEntityCountDict.Clear();
        }

        /// <summary>
        /// Sets the spawn default that the AddSaveComponent overloads without an explicit flag
        /// read. It stays in force until it is changed or ClearGlobalSpawnId runs.
        /// </summary>
        public static void SetGlobalSpawnFlag(bool isActive)
        {
            SaveLoadManager.hasSpawnFlag = isActive;
        }

        /// <summary>
        /// Sets a spawn context that stays in force until ClearGlobalSpawnId resets all three
        /// values together.
        /// </summary>
        public static void SetGlobalSpawnId(SaveObjectId saveId, bool spawned)
        {
            SaveLoadManager.nextSaveId = saveId;
            SaveLoadManager.hasSpawnFlag = spawned;
            SaveLoadManager.HasNextSaveId = true;
        }

        public static void ClearGlobalSpawnId()
        {
            SaveLoadManager.nextSaveId = default;
            SaveLoadManager.hasSpawnFlag = false;
            SaveLoadManager.HasNextSaveId = false;
        }

        public static void RemoveSaveObject(GameObject gameObject)
        {
            persistentState.RemoveSaveObject(gameObject);
        }

        /// <summary>
        /// Reports only objects already stored in PersistentState; nothing is created here.
        /// </summary>
        public static bool TryGetGameObjectSaveId(GameObject gameObject, out SaveObjectId saveId)
        {
            if (persistentState.TryGetSaveObject(gameObject, out SaveObject saveObject))
            {
                saveId = saveObject.SaveId;
                return true;
            }

            saveId = default;
            return false;
        }

        public static bool TryFindGameObject(SaveObjectId id, out GameObject gameObject)
        {
            if (persistentState.TryGetSaveObject(id, out SaveObject saveObject))
            {
                gameObject = saveObject.GameObject;
                return true;
            }

            gameObject = null;
            return false;
        }

        /// <summary>
        /// A null entity gives false with a default id and no lookup.
        /// </summary>
        public static bool TryFindEntitySaveId(EntityBehaviour entityBehaviour, out SaveObjectId saveId)
        {
            if (entityBehaviour == null)
            {
                saveId = default;
                return false;
            }

            if (persistentState.TryGetSaveObject(entityBehaviour.gameObject, out SaveObject saveObject))
            {
                saveId = saveObject.SaveId;
                return true;
            }

            saveId = default;
            return false;
        }

        public static bool TryFindEntity(SaveObjectId id, out EntityBehaviour entityBehaviour)
        {
            // Needs a valid id, a stored SaveObject, a GameObject that still exists under Unity's
            // destroyed-object check, and an entity on that object.
            if (id.IsValid && 
                persistentState.TryGetSaveObject(id, out SaveObject saveObject) && 
                saveObject.GameObject && 
                saveObject.GameObject.TryFindEntity(out entityBehaviour))
            {
                return true;
            }

            entityBehaviour = null;
            return false;
        }
        #endregion
        #region Persistent State - Stateful Objects

        private string GetPersistentFolderPath(string path)
        {
            return System.IO.Path.Combine(path, persistSaveFolderName);
        }

        /// <summary>
        /// Writes the current session into PersistentData synchronously, and only when a level is
        /// loaded and a player exists. Unlike WriteSaveData, it writes no difficulty file and no
        /// screenshot.
        /// </summary>
        public void SavePersistentState()
        {
            if (levelManager.IsLevelLoaded)
            {
                if (player)
                {
                    // The folder and its SaveInfo are created on first use. They are stamped with
                    // the current slot and version before SaveInfo is serialized further down.
                    persistentInfo = this.GetOrCreateSaveFolder(persistSaveFolderName, SaveInfoType.Persistent);
                    persistentInfo.SaveSlot = currentSaveSlot;
                    persistentInfo.version = GetSaveVersion();

                    string path = persistentInfo.DirectoryPath;

                    // Save player.

                    if (player)
                    {
                        PlayerStateData state = persistentState.BuildPlayerData();
                        string serializedState = Serialize(typeof(PlayerStateData), state);
                        this.CreateSaveFile(path, this.GetPlayerFileName(), serializedState);
                    }

                    // Save research data.

                    ResearchStateData researchState = persistentState.BuildResearchData();

                    string serializedResearchState = Serialize(typeof(ResearchStateData), researchState);
                    this.CreateSaveFile(path, this.GetResearchFileName(), serializedResearchState);

                    // Save levels.

                    string levelName = levelManager.CurrentLevelName;
                    // Only the level currently loaded is written. Other levels' files already in
                    // the folder are left untouched.
                    LevelStateData levelState = persistentState.BuildLevelData(levelName);

                    string serializedLevelState = Serialize(typeof(LevelStateData), levelState);
                    this.CreateSaveFile(path, this.GetLevelFileName(levelState.levelID), serializedLevelState);

                    // Save world.

                    WorldStateData worldState = persistentState.BuildWorldData();

                    string serializedWorldState = Serialize(typeof(WorldStateData), worldState);
                    this.CreateSaveFile(path, this.GetWorldFileName(), serializedWorldState);

                    // Save game state.

                    SaveData saveData = this.BuildSaveData();

                    string serializedInfo = Serialize(typeof(SaveInfo), persistentInfo);
                    string serializedData = Serialize(typeof(SaveData), saveData);

                    // These two writes are not wrapped in CreateSaveFile's error handling, so an
                    // IO exception leaves this method.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(path, saveInfoFilename), serializedInfo);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(path, saveDataFilename), serializedData);
                }
            }
        }

        public void PreloadLevelPersistentState(string levelName)
        {
            // The out argument replaces persistentInfo, setting it to null when the PersistentData
            // folder or its SaveInfo is missing.
            if (this.TryGetSaveInfo(SaveInfoType.Persistent, out persistentInfo))
            {
                string path = persistentInfo.DirectoryPath;

                // Clear current data.

                persistentState.ClearLinkedSaveObjects();

                // Load requested data.

                if (this.TryGetLevelData(path, levelName, out LevelStateData levelData))
                {
                    // Only one level's state is loaded from disk into memory here.
                    // LoadPersistentState later applies it to the scene.
                    persistentState.SetLevelState(levelData);
                }
            }
        }

        public void LoadPersistentState()
        {
            // Applies stored level, player and research data to the live objects when saved data
            // and a player exist. The restore flag is cleared in every case.
            if (persistentState.HasSavedData && player)
            {
                // Load level data.

                string levelName = levelManager.CurrentLevelName;
                if (persistentState.HasLevelState(levelName))
                {
                    persistentState.RestoreLevelData();
                }

                // Load player.

                if (player)
                {
                    persistentState.RestorePlayerData();
                }

                // Load research data.

                if (GameManager.ResearchManager)
                {
                    persistentState.RestoreResearchData();
                }
            }

            this.restoringPersistentState = false;
        }

        public void DeletePersistentData()
        {
            // Empties the in-memory store and deletes the PersistentData folder and the spawn
            // counts. ReadSaveData runs this before every load, and it also runs on quit.
            if (persistentState.HasSavedData)
            {
                persistentState.ClearState();
            }

            // Clear current data.

            persistentState.ClearData();

            // Delete save folder.

            string folderPath = System.IO.Path.Combine(this.GetOrCreateSavePath(), persistSaveFolderName);

            // Nothing is thrown when the folder is absent; DeleteSaveFolder checks first.
            this.DeleteSaveFolder(folderPath);
            SaveLoadManager.ClearEntitySpawnCount();
        }

        #endregion

        #region General Save Functions

        /// <summary>
        /// Persistent and any other unlisted type do nothing here.
        /// </summary>
        public void Save(SaveInfoType saveType)
        {
            switch (saveType)
            {
                case SaveInfoType.Standard:
                    this.SaveGame();
                    break;

                case SaveInfoType.Autosave:
                    this.AutoSave();
                    break;

                case SaveInfoType.Quicksave:
                    this.QuickSave();
                    break;

                case SaveInfoType.Temporary:
                    this.CreateTemporySave();
                    break;
            }
        }

        /// <summary>
        /// The message is shown right after the write coroutine starts, before its files are
        /// written.
        /// </summary>
        public void AutoSave()
        {
            autoSaveInfo = this.GetOrCreateSaveFolder(autoSaveFolderName, SaveInfoType.Autosave);
            this.SaveGame(autoSaveInfo);

            ActionLogWindow window = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
            window.OpenWindow();
            window.AddMessage(saveMessage, Languages.LanguageDataTypes.Menus, 2, 1.5f);
        }

        /// <summary>
        /// Records the current slot so QuickLoad can return to it, and starts the input cooldown.
        /// </summary>
        public void QuickSave()
        {
            quickSaveInfo = this.GetOrCreateSaveFolder(quickSaveFolderName, SaveInfoType.Quicksave);
            quickSaveInfo.SaveSlot = currentSaveSlot;
            quickSaveTimer = quickSaveDelay;
            this.SaveGame(quickSaveInfo);

            ActionLogWindow window = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
            window.OpenWindow();
            window.AddMessage(saveMessage, Languages.LanguageDataTypes.Menus, 0, 1.5f);
        }

        /// <summary>
        /// Writes to the TempSave folder without showing any message.
        /// </summary>
        public void CreateTemporySave()
        {
            tempSaveInfo = this.GetOrCreateSaveFolder(tempSaveFolderName, SaveInfoType.Temporary);
            this.SaveGame(tempSaveInfo);
        }

        public void SaveGame()
        {
            this.SaveGame(currentSaveSlot);
        }

        /// <summary>
        /// Creates the Slot_N folder if the slot has no entry. The current slot becomes this one
        /// before writing starts.
        /// </summary>
        public void SaveGame(int saveSlot)
        {
            if (!this.TryGetSaveInfo(saveSlot, out SaveInfo saveInfo))
            {
                saveInfo = this.CreateSaveFolder(saveSlot);
            }

            currentSaveSlot = saveSlot;
            SaveGame(saveInfo);
        }

        public void SaveGame(SaveInfo saveInfo)
        {
            this.StartCoroutine(this.WriteSaveData(saveInfo));
        }

        /// <summary>
        /// Records the difficulty level as an int, the current level and every level ID the
        /// persistent store has seen.
        /// </summary>
        private SaveData BuildSaveData()
        {
            SaveData data = new SaveData();
            data.difficulty = (int)difficultySettings.DifficultyLevel;
            data.level = this.levelManager.CurrentLevelName;
            data.levels = persistentState.GetLevelIDs();
            return data;
        }

        /// <summary>
        /// Fills the SaveInfo fields, writes each data file, copies other levels from
        /// PersistentData, then waits for the end of the frame. Only after that wait are
        /// SaveInfo.txt, SaveData and the screenshot written. SaveInfo.txt therefore appears only
        /// after the data files, and a folder counts as a save only once that file exists.
        /// </summary>
        private IEnumerator WriteSaveData(SaveInfo saveInfo)
        {
            // Creates PersistentData if absent, so the level copy below has a source folder.
            persistentInfo = this.GetOrCreateSaveFolder(persistSaveFolderName, SaveInfoType.Persistent);

            string persistPath = persistentInfo.DirectoryPath;
            string name = saveInfo.name;
            string levelName = levelManager.CurrentLevelName;
            string path = saveInfo.DirectoryPath;

            // Save SaveInfo

            saveInfo.description = levelName;
            saveInfo.difficulty = this.DifficultySettings.GetDifficultyName();
            saveInfo.version = GetSaveVersion();
            saveInfo.dateTime = dateTimeFormat.Format(DateTime.Now);
            saveInfo.gameTime = gameStateManager.GameTime;

            // Save Difficulty

            if (difficultySettings.DifficultyLevel == DifficultyLevels.Custom)
            {
                // The difficulty file is written only for the Custom level. ReadSaveData reads it
                // only for Custom too, so other difficulties come back from SaveData alone.
                DifficultyStateData difficultyState = difficultySettings.GetSaveData();

                string serializedDifficultyState = Serialize(typeof(DifficultyStateData), difficultyState);
                this.CreateSaveFile(path, this.GetDifficultyFileName(), serializedDifficultyState);
            }

            // Save player.

            if (persistentState.HasPlayer)
            {
                PlayerStateData playerState = persistentState.BuildPlayerData();
                string serializedPlayerState = Serialize(typeof(PlayerStateData), playerState);
                this.CreateSaveFile(path, this.GetPlayerFileName(), serializedPlayerState);
            }

            // Save research data.

            ResearchStateData researchState = persistentState.BuildResearchData();

            string serializedResearchState = Serialize(typeof(ResearchStateData), researchState);
            this.CreateSaveFile(path, this.GetResearchFileName(), serializedResearchState);

            // Save world stateful objects.

            WorldStateData worldState = persistentState.BuildWorldData();

            string serializedWorldState = Serialize(typeof(WorldStateData), worldState);
            this.CreateSaveFile(path, this.GetWorldFileName(), serializedWorldState);

            // Save current level data.

            LevelStateData levelState = persistentState.BuildLevelData(levelName);

            string serializedLevelState = Serialize(typeof(LevelStateData), levelState);
            // After this file is written, every other level listed in SaveData is copied in from
            // PersistentData, skipping this level so its new file is kept.
            this.CreateSaveFile(path, this.GetLevelFileName(levelName), serializedLevelState);

            // Save game state data.

            SaveData saveData = this.BuildSaveData();

            // Copy other level data between saves.

            this.CopyLevelFiles(persistPath, path, levelManager.CurrentLevelName, saveData.levels);

            // Serialize.

            string saveInfoJSON = Serialize(typeof(SaveInfo), saveInfo);
            string saveDataJSON = Serialize(typeof(SaveData), saveData);

            // ReadPixels in CaptureScreenshot has to run after rendering finishes. The wait makes
            // a capture in this coroutine read a completed frame.
            yield return new WaitForEndOfFrame();

            // Write to files.

            System.IO.File.WriteAllText(System.IO.Path.Combine(path, saveInfoFilename), saveInfoJSON);
            System.IO.File.WriteAllText(System.IO.Path.Combine(path, saveDataFilename), saveDataJSON);

            // An image captured earlier by PrepareScreenshot is reused; otherwise the frame just
            // rendered is captured now.
            if (!hasScreenshot) this.CaptureScreenshot();

            byte[] imageBytes = screenshot.EncodeToJPG();
            string imagePath = System.IO.Path.Combine(path, screenshotFilename);

            try
            {
                System.IO.File.WriteAllBytes(imagePath, imageBytes);
            }
            catch (Exception e)
            {
                Console.Log($"Could not write screenshot file '{screenshotFilename}' at path '{path}'. Exception message: {e.Message}");
            }

            // Destroying the image afterwards means the next save captures a fresh one.
            this.ClearScreenshot();
        }

        /// <summary>
        /// Overwrites any existing file. Errors are logged rather than thrown, so the save goes on
        /// with that file missing.
        /// </summary>
        private void CreateSaveFile(string path, string name, string contents)
        {
            string dataPath = System.IO.Path.Combine(path, name);

            try
            {
                System.IO.File.WriteAllText(dataPath, contents);
            }
            catch (Exception e)
            {
                Console.Log($"Could not write file '{name}' at '{path}'. Exception message: {e.Message}");
            }
        }

        private DifficultyStateData BuildDifficultyData(string path)
        {
            DifficultyStateData state = difficultySettings.GetSaveData();
            string serializedState = Serialize(typeof(DifficultyStateData), state);
            this.CreateSaveFile(path, this.GetDifficultyFileName(), serializedState);
            return state;
        }

        /// <summary>
        /// Prefers the cached quicksave and restores its slot. Otherwise it reads the QuickSave
        /// folder from disk. Nothing happens when neither source yields a SaveInfo.
        /// </summary>
        public void QuickLoad()
        {
            bool found = false;
            SaveInfo saveInfo;

            if (quickSaveInfo != null)
            {
                // Restore current slot.

                saveInfo = quickSaveInfo;
                currentSaveSlot = quickSaveInfo.SaveSlot;
                found = true;
            }
            else
            {
                // Find quicksave.

                if (this.TryGetSavePath(out string path))
                {
                    string folder = this.GetQuicksaveFolderPath(path);
                    if (this.TryGetSaveInfo(folder, out saveInfo))
                    {
                        found = true;
                    }
                }
                else saveInfo = null;
            }

            if (found)
            {
                this.LoadGame(saveInfo);
            }
        }

        /// <summary>
        /// A slot with no entry does nothing.
        /// </summary>
        public void LoadGame(int saveSlot)
        {
            if (saveSlots.TryGetValue(saveSlot, out SaveInfo saveInfo))
            {
                currentSaveSlot = saveSlot;
                LoadGame(saveInfo);
            }
        }

        public void LoadGame(SaveInfo saveInfo)
        {
            this.StartCoroutine(this.ReadSaveData(saveInfo));
        }

        private IEnumerator ReadSaveData(SaveInfo saveInfo)
        {
            string path = saveInfo.DirectoryPath;

            // Load game data.

            string serializedData = System.IO.File.ReadAllText(System.IO.Path.Combine(path, saveDataFilename));
            // Deserialize returns null on any parse or type error; the load stops here in that
            // case, before any state or data is changed.
            SaveData saveData = this.Deserialize(typeof(SaveData), serializedData) as SaveData;

            if (saveData == null) yield break;

            // The other data files are read here as well, so a corrupt one also stops the load
            // before any state or data is changed.
            var difficulty = (DifficultyLevels)saveData.difficulty;
            DifficultyStateData difficultyData = null;
            // The && skips reading the difficulty file unless the saved difficulty is Custom.
            bool hasDifficultyData = difficulty == DifficultyLevels.Custom && this.TryGetDifficultyData(path, out difficultyData);
            bool hasPlayerData = this.TryGetPlayerData(path, out PlayerStateData playerData);
            bool hasWorldData = this.TryGetWorldData(path, out WorldStateData worldData);
            bool hasResearchData = this.TryGetResearchData(path, out ResearchStateData researchData);
            bool hasLevelData = this.TryGetLevelData(path, saveData.level, out LevelStateData levelData);

            // A file that exists but fails to parse returns true with null, which cancels the
            // load. A missing file just means that part is skipped. For example, a corrupt player
            // file stops the load before anything is changed.
            if ((hasDifficultyData && difficultyData == null) || (hasPlayerData && playerData == null) || (hasWorldData && worldData == null)
                || (hasResearchData && researchData == null) || (hasLevelData && levelData == null)) yield break;

            // For a quicksave read from disk, this restores the slot that QuickSave recorded into
            // its SaveInfo.
            currentSaveSlot = saveInfo.SaveSlot;

            currentSaveVersion = saveInfo.version;

            // From here on the load is committed: the game enters Loading and the restore flag is
            // set. Existing data is wiped only after the end of the frame.
            gameStateManager.SetState(GameStates.Loading);
            restoringPersistentState = true;
            levelManager.SetLoadingScreen();

            // Delete any existing data.

            yield return new WaitForEndOfFrame();

            // Clears the previous game from memory and from disk. The next line recreates an empty
            // PersistentData folder for the copy.
            this.DeletePersistentData();
            persistentInfo = this.GetOrCreateSaveFolder(persistSaveFolderName, SaveInfoType.Persistent);

            string persistPath = persistentInfo.DirectoryPath;

            // Set difficulty level.

            difficultySettings.SetDifficulty(difficulty);

            // Load difficulty data.

            if (hasDifficultyData)
            {
                difficultySettings.LoadSaveData(difficultyData);
            }

            // Load player data.

            if (hasPlayerData)
            {
                persistentState.SetPlayerData(playerData);
            }

            // Load world data.

            if (hasWorldData)
            {
                persistentState.SetWorldData(worldData);
            }

            // Load research data.

            if (hasResearchData)
            {
                persistentState.SetResearchData(researchData);
            }

            // Load seen levels.

            string[] levelIDs = saveData.levels;
            // Saves written without a levels list fall back to a list holding only the saved
            // level.
            if (levelIDs == null)
            {
                levelIDs = new string[] { saveData.level };
            }

            // These IDs also decide which level files CopySaveFiles moves from the save into
            // PersistentData, where later level changes read them.
            persistentState.SetLevelIDs(levelIDs);

            // Load level data.

            if (hasLevelData)
            {
                persistentState.SetLevelState(levelData);
            }

            // Copy all level files.

            this.CopySaveFiles(saveInfo, persistentInfo, levelIDs);

            // Load game.

            persistentInfo = saveInfo;
            // By this point persistentInfo refers to the loaded save's SaveInfo rather than
            // PersistentData's. LoadLevel runs with activation off, and the start method and
            // transition are set before activation is turned back on.
            levelManager.AllowLevelActivation = false;
            levelManager.LoadLevel(saveData.level);
            GameStartBehaviour.NextStartMethod = GameStartupMethods.LoadSave;
            GameStartBehaviour.NextTransition = LevelTransitionType.Fade;
            levelManager.AllowLevelActivation = true;
        }

        /// <summary>
        /// True means the file exists, not that it parsed. The out value is null for a corrupt
        /// file, which ReadSaveData tests. The player, world, research and level readers below
        /// follow the same rule.
        /// </summary>
        private bool TryGetDifficultyData(string path, out DifficultyStateData difficultyData)
        {
            string dataPath = System.IO.Path.Combine(path, this.GetDifficultyFileName());
            if (System.IO.File.Exists(dataPath))
            {
                string serializedState = System.IO.File.ReadAllText(dataPath);
                difficultyData = this.Deserialize(typeof(DifficultyStateData), serializedState) as DifficultyStateData;
                return true;
            }

            difficultyData = null;
            return false;
        }

        private bool TryGetPlayerData(string path, out PlayerStateData playerData)
        {
            string dataPath = System.IO.Path.Combine(path, this.GetPlayerFileName());
            if (System.IO.File.Exists(dataPath))
            {
                string serializedState = System.IO.File.ReadAllText(dataPath);
                playerData = this.Deserialize(typeof(PlayerStateData), serializedState) as PlayerStateData;
                return true;
            }

            playerData = null;
            return false;
        }

        private bool TryGetWorldData(string path, out WorldStateData worldData)
        {
            string dataPath = System.IO.Path.Combine(path, this.GetWorldFileName());
            if (System.IO.File.Exists(dataPath))
            {
                string serializedState = System.IO.File.ReadAllText(dataPath);
                worldData = this.Deserialize(typeof(WorldStateData), serializedState) as WorldStateData;
                return true;
            }

            worldData = null;
            return false;
        }

        private bool TryGetResearchData(string path, out ResearchStateData researchData)
        {
            string dataPath = System.IO.Path.Combine(path, this.GetResearchFileName());
            if (System.IO.File.Exists(dataPath))
            {                
                string serializedState = System.IO.File.ReadAllText(dataPath);
                researchData = this.Deserialize(typeof(ResearchStateData), serializedState) as ResearchStateData;
                return true;
            }

            researchData = null;
            return false;
        }

        /// <summary>
        /// Reads from the current slot's folder on disk. The result is false when the current slot
        /// has no entry in saveSlots.
        /// </summary>
        public bool TryGetLevelData(string levelName, out LevelStateData levelData)
        {
            if (saveSlots.TryGetValue(currentSaveSlot, out SaveInfo saveInfo))
            {
                return this.TryGetLevelData(saveInfo.DirectoryPath, levelName, out levelData);
            }

            levelData = null;
            return false;
        }

        private bool TryGetLevelData(string path, string levelName, out LevelStateData levelData)
        {
            string dataPath = System.IO.Path.Combine(path, this.GetLevelFileName(levelName));
            if (System.IO.File.Exists(dataPath))
            {
                string serializedState = System.IO.File.ReadAllText(dataPath);
                levelData = this.Deserialize(typeof(LevelStateData), serializedState) as LevelStateData;
                return true;
            }

            levelData = null;
            return false;
        }

        public bool HasPersistentLevelData(string levelName)
        {
            return persistentState.HasLevelState(levelName);
        }

        #endregion
        #region Screenshot

        /// <summary>
        /// Returns the cached path if one is set. Otherwise it uses the configured folder, or
        /// creates a Screenshots folder beside the data folder, the same way as for saves.
        /// </summary>
        private string FindScreenshotPath()
        {
            if (!string.IsNullOrEmpty(screenshotPath)) return screenshotPath;

            string path = settingsManager.MyGameScreenshotPath;

            if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path))
            {
                path = System.IO.Directory.GetParent(Application.dataPath) + rootScreenshotFolder;
                path = System.IO.Path.GetFullPath(path);

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }

            if (!System.IO.Directory.Exists(path))
            {
                throw new Exception("Could not locate valid path for save files. Check 'MyGameScreenshotPath' in settings.ini.");
            }

            return path;
        }

        /// <summary>
        /// Captures at the end of this frame and sets hasScreenshot, so the next WriteSaveData uses
        /// this image.
        /// </summary>
        public void PrepareScreenshot()
        {
            this.StartCoroutine(this.GetScreenshotAtEndOfFrame());
        }

        public void ClearScreenshot()
        {
            Destroy(screenshot);
            screenshot = null;
            hasScreenshot = false;
        }

        /// <summary>
        /// Taking screenshot prior to EndOfFrame causes MSAA & HDR issues.
        /// </summary>

        private IEnumerator GetScreenshotAtEndOfFrame()
        {
            yield return frameEnd;
            this.CaptureScreenshot();
        }

        /// <summary>
        /// Destroys the previous texture before making a new one the size of the screen. ReadPixels
        /// reads from the active render target into that texture, and both callers run this at the
        /// end of a frame.
        /// </summary>
        private void CaptureScreenshot()
        {
            if (screenshot != null)
            {
                Destroy(screenshot);
            }

            screenshot = new Texture2D(Screen.width, Screen.height);
            screenshot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            screenshot.Apply();

            hasScreenshot = true;
        }

        /// <summary>
        /// Writes a PNG into the screenshot folder. The parameter hides the static screenshot
        /// field, so the texture written is the one passed in.
        /// </summary>
        public void SaveScreenshot(string filename, Texture2D screenshot)
        {
            string path = System.IO.Path.Combine(screenshotPath, filename);

            var bytes = screenshot.EncodeToPNG();
            System.IO.File.WriteAllBytes(path, bytes);
        }

        #endregion

        #region Cleanup

        public void OnSceneSetup()
        {
            // Looked up again for each scene; FindObjectOfType gives null when no such object
            // exists.
            legacySaveHandler = FindObjectOfType<LegacySaveHandler>();
        }

        public void OnSceneClear()
        {
            // Spawn counts start over with each scene.
            ClearEntitySpawnCount();
        }

        private void OnApplicationQuit()
        {
            // The PersistentData working copy is deleted on quit, so it does not carry over to the
            // next launch.
            this.DeletePersistentData();
        }

        #endregion
    }
}
