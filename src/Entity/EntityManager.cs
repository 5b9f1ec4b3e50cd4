/*
 * Scene-level registry for entities. It loads the entity database from the game setup and maps
 * type names to EntityTypes. It creates entities from a config id and keeps static lookups of live
 * entities per config and of named markers. The static dictionaries are built in Awake, so the
 * add, remove, clear and marker calls need Awake to have run. Database-backed calls need
 * LoadDatabase first. Effect and stim tag lookups go to optional inspector libraries.
 */
using System;
using System.Collections.Generic;
using Elnevel.Entity.Effects;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityManager : MonoBehaviour
    {
        /// <summary>
        /// Name matching ignores case under the current culture.
        /// </summary>
        private static StringComparison comparer = StringComparison.CurrentCultureIgnoreCase;
        /// <summary>
        /// Index i of both arrays names the same type: a plural name's index picks its type in
        /// entityTypes.
        /// </summary>
        private static string[] entityTypeNamesPlural = new string[]{string.Empty, "ai", "corpse", "item", "weapon", "pickup", "prop", "readable"};
        private static EntityTypes[] entityTypes = new EntityTypes[]{EntityTypes.None, EntityTypes.AI, EntityTypes.Corpse, EntityTypes.Items, EntityTypes.Weapons, EntityTypes.Pickups, EntityTypes.Props, EntityTypes.Readables};
        
        /// <summary>
        /// Each prefix is the same string as the matching table entry above.
        /// </summary>
        private const string aiPrefix = "ai";
        private const string corpsePrefix = "corpse";
        private const string weaponPrefix = "weapon";
        private const string pickupPrefix = "pickup";
        private const string itemPrefix = "item";
        private const string propPrefix = "prop";
        private const string readablePrefix = "readable";

        /// <summary>
        /// These are static, so every manager instance shares them. Whichever instance wakes last
        /// replaces both dictionaries.
        /// </summary>
        private static EntityDatabase database;
        private static Dictionary<string, EntityMarker> markerDict;
        /// <summary>
        /// Live entities grouped by config. Entities without a config are never tracked.
        /// </summary>
        private static Dictionary<EntityConfig, List<EntityBehaviour>> entityDict;
        
        [SerializeField] private EntityStimLibrary stimLibrary;
        [SerializeField] private EntityEffectLibrary effectLibrary;

        private void Awake()
        {
            markerDict = new Dictionary<string, EntityMarker>();
            entityDict = new Dictionary<EntityConfig, List<EntityBehaviour>>();
        }

        public void LoadDatabase(GameSetup gameSetup)
        {
            database = new EntityDatabase();
            database.LoadLibrary(gameSetup.EntityLibrary);
        }

        /// <summary>
        /// Compares whole names against the table. An empty name matches slot 0 and returns true
        /// with None. For example, "Weapon" gives Weapons, while "weapons" matches no entry and
        /// gives false.
        /// </summary>
        public static bool IsEntityTypePlural(string entityTypeName, out EntityTypes entityType)
        {
            for (int i = 0; i < entityTypeNamesPlural.Length; i++)
            {
                if (entityTypeName.Equals(entityTypeNamesPlural[i], comparer))
                {
                    entityType = entityTypes[i];
                    return true;
                }
            }
            entityType = EntityTypes.None;
            return false;
        }
        
        public EntityTypes FindEntityTypeByPrefix(string entityName)
        {
            for (int i = 0; i < entityTypes.Length; i++)
            {
                // Slot 0 needs an exact match because every string contains the empty string.
                if (i == 0)
                {
                    if (entityName.Equals(entityTypeNamesPlural[i], comparer))
                    {
                        return entityTypes[i];
                    }
                }
                else if (entityName.Contains(entityTypeNamesPlural[i], comparer))
                {
                    return entityTypes[i];
                }
            }
            return EntityTypes.None;
        }

        /// <summary>
        /// Collects the ids of configs of that type that IsEntityAllowed accepts. Returns true
        /// whenever the database has any config of that type, even if all are filtered out and
        /// names ends up empty.
        /// </summary>
        public bool GetEntityNames(EntityTypes entityType, out string[] names)
        {
            int count = database.TryGetAllEntityType(entityType, out EntityConfig[] entityTypes);
            if (count > 0)
            {
                List<string> entityList = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    if (entityTypes[i].IsEntityAllowed()) entityList.Add(entityTypes[i].EntityId);
                }
                names = entityList.ToArray();
                return true;
            }
            names = new string[0];
            return false;
        }
        
        /// <summary>
        /// These static wrappers go straight to the shared database.
        /// </summary>
        public static bool TryFindEntityType(string entityTypeId, out EntityConfig entityType) => database.TryGetEntityType(entityTypeId, out entityType);
        
        public static bool TryFindEntityType<T>(string entityTypeId, out T entityType) where T : EntityConfig => database.TryGetEntityType(entityTypeId, out entityType);

        public static int TryGetAllEntityType(EntityTypes entityType, out EntityConfig[] entityTypes) => database.TryGetAllEntityType(entityType, out entityTypes);

        /// <summary>
        /// Returns null when no config has that id. Otherwise the config builds the entity.
        /// </summary>
        public static EntityBehaviour CreateEntityType(string entityTypeName, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (TryFindEntityType(entityTypeName, out EntityConfig entityConfig))
            {
                return entityConfig.CreateEntity(position, rotation, parent);
            }
            return null;
        }

        /// <summary>
        /// Maps a type to its prefix. None, or any value not listed below, gives an empty string.
        /// </summary>
        public string GetPrefix(EntityTypes entityType)
        {
            string prefix;
            switch (entityType)
            {
                case EntityTypes.AI:
                    prefix = aiPrefix;
                    break;
                
                case EntityTypes.Corpse:
                    prefix = corpsePrefix;
                    break;

                case EntityTypes.Weapons:
                    prefix = weaponPrefix;
                    break;
                
                case EntityTypes.Items:
                    prefix = itemPrefix;
                    break;
                
                case EntityTypes.Pickups:
                    prefix = pickupPrefix;
                    break;
                
                case EntityTypes.Props:
                    prefix = propPrefix;
                    break;
                
                case EntityTypes.Readables:
                    prefix = readablePrefix;
                    break;

                default:
                    prefix = string.Empty;
                    break;
            }
            return prefix;
        }
        
        /// <summary>
        /// Entities without a config are skipped. Adding the same entity twice lists it twice.
        /// </summary>
        public static void AddEntity(EntityBehaviour entity)
        {
            if (!entity.Config) return;
            
            if (entityDict.ContainsKey(entity.Config))
            {
                entityDict[entity.Config].Add(entity);
            }
            else
            {
                List<EntityBehaviour> entityList = new List<EntityBehaviour>();
                entityList.Add(entity);
                entityDict.Add(entity.Config, entityList);
            }
        }
        
        /// <summary>
        /// Removes one occurrence. A list emptied this way stays in the dictionary under its
        /// config.
        /// </summary>
        public static void RemoveEntity(EntityBehaviour entity)
        {
            if (!entity.Config) return;
            
            if (entityDict.ContainsKey(entity.Config))
            {
                entityDict[entity.Config].Remove(entity);
            }
        }
        
        public static void ClearEntities()
        {
            // Drops every config list. Registered markers are kept.
            entityDict.Clear();
        }
        
        public bool TryGetEffect(string effectName, out EntityEffect effect)
        {
            // With no library assigned, the lookup returns false with null output. TryGetStimTag
            // below does the same.
            if (effectLibrary)
            {
                return effectLibrary.TryGetEffect(effectName, out effect);
            }
            effect = null;
            return false;
        }
        
        public bool TryGetStimTag(PropertyName tagName, out EntityStimTag tag)
        {
            if (stimLibrary)
            {
                return stimLibrary.TryGetStimTag(tagName, out tag);
            }
            tag = null;
            return false;
        }

        public void RegisterMarker(string id, EntityMarker marker)
        {
            // Uses indexer assignment, so a repeated id replaces the earlier marker instead of
            // throwing.
            markerDict[id] = marker;
        }
        
        public bool TryGetMarker(string id, out EntityMarker marker)
        {
            return markerDict.TryGetValue(id, out marker);
        }
    }
}
