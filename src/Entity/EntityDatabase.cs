/*
 * Builds in-memory lookup tables of entity configs from libraries and packages. Configs are found
 * by id, by legacy id, or listed by entity type. LoadLibrary feeds each package to LoadPackage.
 * That method writes every asset into both tables, so loading more packages adds to, and can
 * overwrite, what is already there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityDatabase
    {

        // Tables

        private Dictionary<string, EntityConfig> entityDict = new Dictionary<string, EntityConfig>();
        /// <summary>
        /// Configs grouped by their EntityType. The HashSet keeps a config from being listed twice
        /// when the same package is loaded again.
        /// </summary>
        private Dictionary<EntityTypes, HashSet<EntityConfig>> entityTypeDict = new Dictionary<EntityTypes, HashSet<EntityConfig>>();

        public void LoadLibrary(EntityLibrary library)
        {

            int packageCount = library.TryGetPackages(out EntityPackage[] packages);
            if (packageCount > 0)
            {
                for (int p = 0; p < packageCount; p++)
                {
                    LoadPackage(packages[p]);
                }
            }

        }

        public void LoadPackage(EntityPackage package)
        {
            // A package with no assets leaves both tables untouched.
            if (package.RetrieveAssets(out EntityConfig[] assets) > 0)
            {
                foreach (EntityConfig entityType in assets)
                {

                    // Add entity permanently

                    entityDict[entityType.EntityId] = entityType;

                    // Collect entity types

                    if (!entityTypeDict.ContainsKey(entityType.EntityType))
                    {
                        entityTypeDict[entityType.EntityType] = new HashSet<EntityConfig>();
                    }

                    // Legacy Ids

                    int legacyIdCount = entityType.LegacyIds.Length;
                    if (legacyIdCount > 0)
                    {
                        for (int l = 0; l < legacyIdCount; l++)
                        {
                            // Legacy ids point at the same config as its main id. They are written
                            // after the main id, so a legacy id equal to an id loaded earlier
                            // takes that slot over.
                            entityDict[entityType.LegacyIds[l]] = entityType;
                        }
                    }

                    entityTypeDict[entityType.EntityType].Add(entityType);
                }
            }
        }

        /// <summary>
        /// Returns a fresh copy of the set, so callers can change the array freely. For an unknown
        /// type it gives null and 0, not an empty array. Order follows HashSet enumeration, not
        /// load order.
        /// </summary>
        public int TryGetAllEntityType(EntityTypes entityType, out EntityConfig[] entityTypes)
        {

            if (entityTypeDict.TryGetValue(entityType, out HashSet<EntityConfig> entitySet))
            {
                entityTypes = new EntityConfig[entitySet.Count];
                entitySet.CopyTo(entityTypes);
                return entitySet.Count;
            }

            entityTypes = null;
            return 0;
        }

        /// <summary>
        /// Looks up by main or legacy id alike, since both live in entityDict.
        /// </summary>
        public bool TryGetEntityType(string entityId, out EntityConfig entityType)
        {
            return entityDict.TryGetValue(entityId, out entityType);
        }

        /// <summary>
        /// A null id is caught here because Dictionary lookups throw on a null key. Instead, a
        /// warning is logged and false is returned.
        /// </summary>
        public bool TryGetEntityType<T>(string entityTypeId, out T entityType) where T : EntityConfig
        {

            // Sanity check

            if (entityTypeId == null)
            {
                Debug.LogWarning("Attempted to get Null entityTypeId");
                entityType = default;
                return false;
            }

            // A config of another subtype under this id counts as not found.
            if (entityDict.TryGetValue(entityTypeId, out EntityConfig entityTypeObj) && entityTypeObj is T typedEntityType)
            {
                entityType = typedEntityType;
                return true;
            }

            entityType = default;
            return false;
        }
    }
}
