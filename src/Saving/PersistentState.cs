/*
 * Keeps an in-memory registry of SaveObjects, looked up by GameObject, by SaveObjectId, or by a
 * link string, alongside stored player, world, research and level data. Build methods read the
 * live game into data objects, Set methods store loaded data, and Restore methods push stored data
 * back into the scene. A level is restored by calling SetLevelState and then RestoreLevelData,
 * which first respawns saved spawned entities so that their SaveObjects register through
 * SetSaveObject, and then loads data into every object it finds by id. Global key/value pairs and
 * per-level encounter values are kept here too and travel with the world data.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elnevel.World;
using Elnevel.Research;
using Elnevel.Players;
using Elnevel.Levels;
using Elnevel.AI;
using Elnevel.Entity;

namespace Elnevel.Saving
{
    /// <summary>
    /// Hold any data for persistent states.
    /// </summary>
    public class PersistentState
    {
        // --- CONSTANTS ------------------------------------------------------------------------

        private const string saveVersion = "0.0.1";
        /// <summary>
        /// ShouldSpawn rejects any saved position whose y is below this value; for example, an
        /// entity saved at y = -10001 is not respawned.
        /// </summary>
        private const float spawnHeightMin = -10000f;

        // --- MEMBER VARIABLES -----------------------------------------------------------------

        private bool hasSavedData;
        /// <summary>
        /// A reusable id for the string overload of TryGetSaveObject. Each call overwrites it, so
        /// its contents are only valid during that call.
        /// </summary>
        private SaveObjectId searchId;
        /// <summary>
        /// Set by SetSaveObject the first time a Player-type SaveObject is registered for a
        /// GameObject; RemoveSaveObject does not reset it.
        /// </summary>
        private SaveObject player;
        private PlayerStateData playerData;
        private LevelStateData levelData;
        private WorldStateData worldData;
        private ResearchStateData researchData;
        /// <summary>
        /// Every registered SaveObject; BuildLevelData sorts this set by type.
        /// </summary>
        private HashSet<SaveObject> saveObjects;
        /// <summary>
        /// Scratch set for BuildSaveData; it is emptied at the end of every call.
        /// </summary>
        private HashSet<SaveObject> validSaveObjects;
        /// <summary>
        /// Per-type buckets that BuildLevelData clears and refills on each call; they hold nothing
        /// between builds that matters.
        /// </summary>
        private HashSet<SaveObject> ai;
        private HashSet<SaveObject> corpses;
        private HashSet<SaveObject> pickups;
        private HashSet<SaveObject> objects;
        private HashSet<SaveObject> logic;
        /// <summary>
        /// Names of levels that have stored state. BuildLevelData and SetLevelState add to it, and
        /// SetLevelIDs and ClearData replace or empty it.
        /// </summary>
        private HashSet<string> levelStateIds;
        private Dictionary<SaveObjectId, SaveObject> idLookup;
        /// <summary>
        /// Maps a string id to a SaveObject. It is filled from each object's LinkId and from
        /// respawned entities whose new id differs from their saved id. Entries whose object or
        /// GameObject is gone are dropped lazily in TryGetLinkedSaveObject.
        /// </summary>
        private Dictionary<string, SaveObject> linkIdLookup;
        private Dictionary<GameObject, SaveObject> objectLookup;
        private EncounterDict globalEncounterValues;
        private SerializableKeyValueDict globalValues;
        private LegacySaveHandler legacySaveHandler;

        // --- PROPERTIES -----------------------------------------------------------------------

        public bool HasSavedData => hasSavedData;
        public bool HasPlayer => player != null;
        /// <summary>
        /// These managers are fetched from GameManager on every access rather than cached.
        /// </summary>
        private AIManager AIManager => GameManager.AIManager;
        private ResearchManager ResearchManager => GameManager.ResearchManager;
        private SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;

        // --- CONSTRUCTORS ---------------------------------------------------------------------

        public PersistentState()
        {
            // Every container is created here so no field starts null; levelData has an empty id
            // until a level is built or set.
            playerData = new PlayerStateData();
            levelData = new LevelStateData(string.Empty);
            worldData = new WorldStateData();
            researchData = new ResearchStateData();
            objectLookup = new Dictionary<GameObject, SaveObject>();
            saveObjects = new HashSet<SaveObject>();
            validSaveObjects = new HashSet<SaveObject>();
            idLookup = new Dictionary<SaveObjectId, SaveObject>();
            linkIdLookup = new Dictionary<string, SaveObject>();
            ai = new HashSet<SaveObject>();
            corpses = new HashSet<SaveObject>();
            pickups = new HashSet<SaveObject>();
            objects = new HashSet<SaveObject>();
            logic = new HashSet<SaveObject>();
            levelStateIds = new HashSet<string>();
            searchId = new SaveObjectId(string.Empty, 0);
            globalValues = new SerializableKeyValueDict();
            globalEncounterValues = new EncounterDict();
        }

        // --- MEMBER METHODS -------------------------------------------------------------------

        public PlayerStateData BuildPlayerData()
        {
            // When there is no player, or it declines to save, the previous playerData is returned
            // unchanged and hasSavedData is left as it was.
            if (player != null && player.ShouldSave())
            {
                playerData.playerId = 0; // There is always only 1 player.
                playerData.objectData = player.SaveData();
                hasSavedData = true;
            }
            return playerData;
        }

        public PlayerStateData GetPlayerData()
        {
            return playerData;
        }

        public void SetPlayerData(PlayerStateData dataIn)
        {
            playerData = dataIn;
            hasSavedData = true;
        }

        /// <summary>
        /// Applies whatever objectData the last BuildPlayerData or SetPlayerData stored; nothing
        /// happens if no player is registered.
        /// </summary>
        public void RestorePlayerData()
        {
            if(player != null)
            {
                player.LoadData(playerData.objectData);
            }
        }

        public WorldStateData BuildWorldData()
        {
            // The alert level enum is stored as an int, and SetWorldData casts it back.
            worldData.globalAlertLevel = (int)AIManager.GlobalAlertLevel;
            worldData.globalLostContactTime = AIManager.GlobalLostContactTime;
            worldData.globalValues = globalValues.SaveData();
            worldData.globaEncounterValues = globalEncounterValues.SaveData();
            return worldData;
        }

        /// <summary>
        /// worldData is never null after construction, so the result depends on hasSavedData. After
        /// ClearState this returns false even though the old data is still held.
        /// </summary>
        public bool TryGetWorldData(out WorldStateData worldData)
        {
            if(hasSavedData && this.worldData != null)
            {
                worldData = this.worldData;
                return true;
            }
            worldData = null;
            return false;
        }

        /// <summary>
        /// Unlike player and research data, world data is applied at once: the AI manager, global
        /// values and encounter values are all overwritten here.
        /// </summary>
        public void SetWorldData(WorldStateData dataIn)
        {
            worldData = dataIn;
            AIManager.SetGlobalAlertLevel((AIAlertLevel)dataIn.globalAlertLevel);
            AIManager.SetGlobalLostContactTime(dataIn.globalLostContactTime);
            globalValues.LoadData(worldData.globalValues);
            globalEncounterValues.LoadData(worldData.globaEncounterValues);
            hasSavedData = true;
        }

        public ResearchStateData BuildResearchData()
        {
            // Replaces the stored snapshot with whatever the ResearchManager reports now;
            // hasSavedData is not changed.
            researchData = ResearchManager.GetResearchData();
            return researchData;
        }

        public void SetResearchData(ResearchStateData dataIn)
        {
            researchData = dataIn;
            hasSavedData = true;
        }

        public void RestoreResearchData()
        {
            // Uses the manager type's bool conversion to skip restoring when no manager is
            // available.
            if (ResearchManager)
            {
                ResearchManager.LoadResearchData(researchData);
            }
        }

        /// <summary>
        /// Only resets the flag; all stored data objects and registrations stay, and any later Set
        /// or Build call can raise the flag again.
        /// </summary>
        public void ClearState()
        {
            hasSavedData = false;
        }

        /// <summary>
        /// Drops level ids, link mappings, global values and encounter values. Registered save
        /// objects and the player, world and research data are kept.
        /// </summary>
        public void ClearData()
        {
            levelStateIds.Clear();
            linkIdLookup.Clear();
            globalValues.Clear();
            globalEncounterValues.Clear();
        }

        /// <summary>
        /// Register a new save object.
        /// </summary>
        public void SetSaveObject(GameObject gameObject, SaveObject saveObject)
        {
            // A GameObject that is already registered skips this block, so the saveObjects set and
            // the player reference are only touched on first registration.
            if (!objectLookup.ContainsKey(gameObject))
            {
                saveObjects.Add(saveObject);
                if(saveObject.SaveType == SaveObjectType.Player)
                {
                    player = saveObject;
                }
            }
            // Both lookups are overwritten on every call, so the latest SaveObject and its current
            // SaveId win.
            objectLookup[gameObject] = saveObject;
            idLookup[saveObject.SaveId] = saveObject;

            // Objects with an empty link id are not added to the link map.
            if(saveObject.linkId != string.Empty)
            {
                linkIdLookup[saveObject.LinkId] = saveObject;
            }
        }

        public bool HasSaveObjectData(GameObject gameObject)
        {
            return objectLookup.ContainsKey(gameObject);
        }

        /// <summary>
        /// Adds an extra id that resolves to the object; earlier ids for the same object stay in
        /// the map until RemoveSaveId is called.
        /// </summary>
        public void AssignSaveId(SaveObject saveObject, SaveObjectId saveId)
        {
            idLookup[saveId] = saveObject;
        }

        public void RemoveSaveId(SaveObjectId saveId)
        {
            idLookup.Remove(saveId);
        }

        /// <summary>
        /// Resets the shared searchId so that only the id string differs from a cleared id, then
        /// uses the SaveObjectId overload.
        /// </summary>
        public bool TryGetSaveObject(string id, out SaveObject saveObject)
        {
            searchId.Clear();
            searchId.id = id;
            return TryGetSaveObject(searchId, out saveObject);
        }

        /// <summary>
        /// Lookup order: an invalid id fails at once, then the direct id map is tried, then the
        /// link map keyed by id.ToString(), which is the key form GenerateSpawnObjects stores for
        /// respawned entities.
        /// </summary>
        public bool TryGetSaveObject(SaveObjectId id, out SaveObject saveObject)
        {
            if (!id.IsValid)
            {
                saveObject = null;
                return false;
            }

            if (idLookup.TryGetValue(id, out saveObject))
            {
                return true;
            }

            if (TryGetLinkedSaveObject(id.ToString(), out saveObject))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A hit counts only if the SaveObject and its GameObject still exist; otherwise the stale
        /// entry is removed and false is returned.
        /// </summary>
        public bool TryGetLinkedSaveObject(string linkId, out SaveObject saveObject)
        {
            if (linkIdLookup.TryGetValue(linkId, out saveObject))
            {
                if (saveObject != null && saveObject.GameObject != null)
                {
                    return true;
                }
                linkIdLookup.Remove(linkId);
            }
            return false;
        }

        public void ClearLinkedSaveObjects()
        {
            linkIdLookup.Clear();
        }

        public bool TryGetSaveObject(GameObject gameObject, out SaveObject saveObject)
        {
            return objectLookup.TryGetValue(gameObject, out saveObject);
        }

        /// <summary>
        /// Remove a save object.
        /// </summary>
        public void RemoveSaveObject(GameObject gameObject)
        {
            // Removes the object from the set, the GameObject map and the id map under its current
            // SaveId; any link entry for it is left until a lookup finds it stale.
            SaveObject saveObject;
            if (objectLookup.TryGetValue(gameObject, out saveObject))
            {
                saveObjects.Remove(saveObject);
                objectLookup.Remove(gameObject);
                idLookup.Remove(saveObject.SaveId);
            }
        }

        /// <summary>
        /// Check if level state exists.
        /// </summary>
        public bool HasLevelState(string levelName)
        {
            return levelStateIds.Contains(levelName);
        }

        public string[] GetLevelIDs()
        {
            return levelStateIds.ToArray();
        }

        /// <summary>
        /// Replaces the whole set; an empty array leaves no level marked as having state.
        /// </summary>
        public void SetLevelIDs(string[] levelIds)
        {
            levelStateIds.Clear();
            if(levelIds.Length > 0)
            {
                for (int i = 0; i < levelIds.Length; i++)
                {
                    levelStateIds.Add(levelIds[i]);
                }
            }
        }

        /// <summary>
        /// Builds the static level state based on the current save objects.
        /// </summary>
        public LevelStateData BuildLevelData(string levelId)
        {
            // Clear all current lists
            ai.Clear();
            corpses.Clear();
            pickups.Clear();
            objects.Clear();
            logic.Clear();

            // Populate the current lists using current objects stored in dictionaries.
            foreach(SaveObject saveObject in saveObjects)
            {
                // Player objects are skipped here because they are saved through BuildPlayerData,
                // and any type without its own case goes into objects. For example, a Corpse goes
                // to corpses and an unlisted type goes to objs.
                switch(saveObject.SaveType)
                {
                    case SaveObjectType.AI:
                        ai.Add(saveObject);
                        break;
                    case SaveObjectType.Corpse:
                        corpses.Add(saveObject);
                        break;
                    case SaveObjectType.Pickup:
                        pickups.Add(saveObject);
                        break;
                    case SaveObjectType.Object:
                        objects.Add(saveObject);
                        break;
                    case SaveObjectType.Logic:
                        logic.Add(saveObject);
                        break;

                    case SaveObjectType.Player:
                        continue;

                    default:
                        objects.Add(saveObject);
                        break;
                }
            }

            // The same levelData instance is reused and overwritten; each array holds SaveData
            // results only for objects whose ShouldSave is true.
            levelData.levelID = levelId;
            levelData.ai = BuildSaveData(ai);
            levelData.corpses = BuildSaveData(corpses);
            levelData.pickups = BuildSaveData(pickups);
            levelData.objs = BuildSaveData(objects);
            levelData.logic = BuildSaveData(logic);

            // Marks the level as having saved state, so HasLevelState(levelId) returns true
            // afterwards.
            levelStateIds.Add(levelId);
            hasSavedData = true;
            return levelData;
        }

        /// <summary>
        /// Works in two passes: first it collects the objects that should save, then it copies
        /// their SaveData into an array sized to that count. For example, three objects with one
        /// declining give an array of two, and an empty set gives a zero-length array.
        /// </summary>
        private object[] BuildSaveData(HashSet<SaveObject> saveObjects)
        {
            object[] objectDataList;
            if(saveObjects.Count > 0)
            {
                foreach (SaveObject saveObject in saveObjects)
                {
                    if (!saveObject.ShouldSave())
                        continue;

                    validSaveObjects.Add(saveObject);
                }
                
                // Store all flags in an array. After filtering the ai, objects and corpse lists will not be in the
                // same order as they were previously. Using index lookup to get data will cause the wrong
                // type to be cast.
                objectDataList = new object[validSaveObjects.Count];
                int index = 0;
                foreach (SaveObject saveObject in validSaveObjects)
                {
                    objectDataList[index] = saveObject.SaveData();
                    ++index;
                }
            }
            else
            {
                objectDataList = new object[0];
            }
            // Emptied on both branches so the next call starts with no leftover objects.
            validSaveObjects.Clear();
            return objectDataList;
        }

        public void RestoreLevelData()
        {
            legacySaveHandler = SaveLoadManager.LegacySaveHandler;

            // Reads every stored data array from the current levelData; if there are none, nothing
            // is spawned or loaded.
            object[][] dataArrays = levelData.DataArrays;
            if (dataArrays.Length == 0)
                return;

            // Lets generate the spawned entities first because we need their save objects in place before
            // restoring their data.
            for (int i = 0; i < dataArrays.Length; i++)
            {
                GenerateSpawnObjects(dataArrays[i]);
            }

            // Data is loaded only after all spawning has finished, so every respawned entity
            // already has its SaveObject and link entry in place.
            for (int i = 0; i < dataArrays.Length; i++)
            {
                RestoreObjectData(dataArrays[i]);
            }
        }

        /// <summary>
        /// Only stores the state; RestoreLevelData must be called afterwards to apply it to the
        /// scene.
        /// </summary>
        public void SetLevelState(LevelStateData levelState)
        {
            levelStateIds.Add(levelState.levelID);
            levelData = levelState;
            hasSavedData = true;
        }

        private void GenerateSpawnObjects(object[] saveObjectData)
        {
            // Check for length
            if (saveObjectData.Length == 0)
                return;

            for (int i = 0; i < saveObjectData.Length; i++)
            {
                // Saved entries that are inactive or were not spawned are skipped here; objects
                // already in the scene get their data in RestoreObjectData instead.
                SaveObjectData data = (SaveObjectData)saveObjectData[i];

                // Skip non spawned objects
                if (!data.active || data.WasSpawned == false)
                    continue;

                try
                {
                    // Saved entity types that are not found are skipped without logging.
                    if (EntityManager.TryFindEntityType(data.entityId, out EntityConfig entityConfig))
                    {
                        // Don't even spawn it if it is out of bounds.
                        if (ShouldSpawn(entityConfig, data.position) == false)
                            continue;

                        // The global spawn id is set just before CreateEntity and cleared right
                        // after, so it applies only to this one creation.
                        SaveLoadManager.SetGlobalSpawnId(data.id, true);
                        EntityBehaviour entity = entityConfig.CreateEntity(data.name, data.position, Quaternion.Euler(data.rotation), GameObjectGenerator.DynamicTransform);
                        SaveLoadManager.ClearGlobalSpawnId();

                        // A hit here means SetSaveObject ran during creation. The object is marked
                        // Spawned and given its entity id so that later saves treat it as a
                        // spawned entity again.
                        if (TryGetSaveObject(entity.gameObject, out SaveObject spawnedSaveObject))
                        {
                            spawnedSaveObject.AddSaveFlags(SaveObjectFlags.Spawned);
                            spawnedSaveObject.SetEntityId(data.entityId);

                            // If the new object's id differs from the saved one, the saved id's
                            // string is mapped to it, so RestoreObjectData's lookup by data.id
                            // resolves through the link fallback. An existing link for that id is
                            // kept.
                            if (spawnedSaveObject.id != data.id)
                            {
                                string soid = data.id.ToString();
                                if (!linkIdLookup.ContainsKey(soid))
                                {
                                    linkIdLookup.Add(soid, spawnedSaveObject);
                                }
                            }
                        }
                    }
                }
                catch(System.Exception e)
                {
                    // Failures are handled per entity: the loop continues with the next entry, and
                    // the message is only logged in developer mode.
                    if(GameManager.StateManager.DeveloperMode)
                    {
                        Console.Log(string.Format("Could not spawn entity '{0}'. Exception message: '{1}'.", data.name, e.Message));
                    }
                }
            }
        }

        private void RestoreObjectData(object[] saveObjectData)
        {
            if (saveObjectData.Length == 0)
                return;

            for(int i = 0; i < saveObjectData.Length; i++)
            {
                SaveObjectData data = (SaveObjectData)saveObjectData[i];
                // Entries whose object cannot be found, for example because it was never respawned
                // or its type is unknown, are skipped.
                if (TryGetSaveObject(data.id, out SaveObject soTemp))
                {
                    soTemp.LoadData(data);
                }
            }
        }

        /// <summary>
        /// The height check runs first, then the entity config's own IsEntityAllowed rule; both
        /// must pass.
        /// </summary>
        private bool ShouldSpawn(EntityConfig entityConfig, Vector3 position)
        {
            if (position.y < spawnHeightMin)
                return false;

            if(!entityConfig.IsEntityAllowed())
            {
                return false;
            }

            return true;
        }

        // --- GLOBAL VALUES --------------------------------------------------------------------

        /// <summary>
        /// Check if a key is set and greater that 0.
        /// Specifically useful for flags and bools.
        /// </summary>
        public bool IsGlobalValueSet(string keyName)
        {
            // True only for a stored string that parses as an int greater than 0. For example, "3"
            // gives true, while "0", "-1" or "yes" give false, and so does a missing key.
            return globalValues.TryGetValue(keyName, out string data) && int.TryParse(data, out int intValue) && intValue > 0;
        }

        /// <summary>
        /// The typed getters and setters delegate to SerializableKeyValueDict, which handles
        /// converting each type to and from storage.
        /// </summary>
        public bool TryGetGlobalValue(string keyName, out bool value)
        {
            return globalValues.TryGetValue(keyName, out value);
        }

        public bool TryGetGlobalValue(string keyName, out int value)
        {
            return globalValues.TryGetValue(keyName, out value);
        }

        public bool TryGetGlobalValue(string keyName, out float value)
        {
            return globalValues.TryGetValue(keyName, out value);
        }

        public bool TryGetGlobalValue(string keyName, out Vector3 value)
        {
            return globalValues.TryGetValue(keyName, out value);
        }

        public bool TryGetGlobalValue(string keyName, out string value)
        {
            return globalValues.TryGetValue(keyName, out value);
        }

        public void SetGlobalValue(string keyName, bool value)
        {
            globalValues.SetValue(keyName, value);
        }

        public void SetGlobalValue(string keyName, int value)
        {
            globalValues.SetValue(keyName, value);
        }

        public void SetGlobalValue(string keyName, float value)
        {
            globalValues.SetValue(keyName, value);
        }

        public void SetGlobalValue(string keyName, Vector3 value)
        {
            globalValues.SetValue(keyName, value);
        }

        public void SetGlobalValue(string keyName, string value)
        {
            globalValues.SetValue(keyName, value);
        }

        /// <summary>
        /// A missing key is treated as 0: adding 3 to a missing key stores 3, and adding 3 to 5
        /// stores 8. The sum uses C#'s default unchecked int arithmetic.
        /// </summary>
        public void AddGlobalValue(string keyName, int value)
        {
            if (globalValues.TryGetValue(keyName, out int temp))
            {
                temp += value;
                globalValues.SetValue(keyName, temp);
            }
            else
            {
                globalValues.SetValue(keyName, value);
            }
        }

        /// <summary>
        /// Same rule as the int version; a missing key simply takes the given value.
        /// </summary>
        public void AddGlobalValue(string keyName, float value)
        {
            if (globalValues.TryGetValue(keyName, out float temp))
            {
                temp += value;
                globalValues.SetValue(keyName, temp);
            }
            else
            {
                globalValues.SetValue(keyName, value);
            }
        }

        /// <summary>
        /// Unlike AddGlobalValue, a missing key stays unset rather than being treated as 0.
        /// </summary>
        public void MultiplyGlobalValue(string keyName, int value)
        {
            if (globalValues.TryGetValue(keyName, out int temp))
            {
                temp *= value;
                globalValues.SetValue(keyName, temp);
            }
        }

        public void MultiplyGlobalValue(string keyName, float value)
        {
            if (globalValues.TryGetValue(keyName, out float temp))
            {
                temp *= value;
                globalValues.SetValue(keyName, temp);
            }
        }

        /// <summary>
        /// A stored value of 0 is left as it is. Otherwise integer division truncates toward zero,
        /// so 7 divided by 2 stores 3.
        /// </summary>
        public void DivideGlobalValue(string keyName, int value)
        {
            if (globalValues.TryGetValue(keyName, out int temp) && temp != 0)
            {
                temp /= value;
                globalValues.SetValue(keyName, temp);
            }
        }

        /// <summary>
        /// Stored values approximately equal to 0 are left unchanged; a missing key stays unset.
        /// </summary>
        public void DivideGlobalValue(string keyName, float value)
        {
            if (globalValues.TryGetValue(keyName, out float temp) && !Mathf.Approximately(temp, 0f))
            {
                temp /= value;
                globalValues.SetValue(keyName, temp);
            }
        }

        /// <summary>
        /// Encounter values are kept per level id and encounter id, and they are saved with the
        /// world data.
        /// </summary>
        public void SetLevelEncounterValue(string levelId, string encounterId, int encounterValue)
        {
            globalEncounterValues.SetLevelEncounter(levelId, encounterId, encounterValue);
        }

        /// <summary>
        /// Uses the current level name; nothing is stored when no LevelManager exists.
        /// </summary>
        public void SetLevelEncounterValue(string encounterId, int encounterValue)
        {
            if (GameManager.LevelManager != null)
            {
                SetLevelEncounterValue(GameManager.LevelManager.CurrentLevelName, encounterId, encounterValue);
            }
        }

        public bool TryGetLevelEncounterValue(string levelId, string encounterId, out int encounterValue)
        {
            return globalEncounterValues.TryGetLevelEncounter(levelId, encounterId, out encounterValue);
        }

        /// <summary>
        /// Outputs 0 and returns false when there is no LevelManager.
        /// </summary>
        public bool TryGetLevelEncounterValue(string encounterId, out int encounterValue)
        {
            encounterValue = 0;
            if (GameManager.LevelManager != null)
            {
                return TryGetLevelEncounterValue(GameManager.LevelManager.CurrentLevelName, encounterId, out encounterValue);
            }
            return false;
        }
    }
}
