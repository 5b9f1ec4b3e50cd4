using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "CorpseTable", menuName = "Entity/Corpse/Corpse Table")]
    public class EntityCorpseTable : ScriptableObject
    {
        [SerializeField] EntityCorpseConfig defaultCorpse;

        [Header("Damage Types")]
        [SerializeField] TableEntry[] corpseSubTypes;

        /// <summary>
        /// Returns false only when no default corpse is assigned.
        /// </summary>
        public bool TryGetCorpseType(out EntityCorpseConfig corpseConfig)
        {
            // Not using null-coalescing here, because we want to do a null-check.
            if (defaultCorpse != null)
            {
                // Use the default corpse if we didn't find any specifics
                corpseConfig = defaultCorpse;
                return true;
            }

            corpseConfig = null;
            return false;
        }

        /// <summary>
        /// Matching needs exact equality of the whole flag value, not an overlap, so an entry for
        /// one type misses a hit carrying two types. The first matching entry wins, even if its
        /// config is null, because it returns true without a null check.
        /// </summary>
        public bool TryGetCorpseType(DamageTypeFlags damageType, out EntityCorpseConfig corpseConfig)
        {
            // Use the default corpse if we didn't find any specifics
            corpseConfig = defaultCorpse;

            // A null array throws here; Unity serializes an unassigned array as empty, so in
            // practice an empty table falls through to the default.
            if (corpseSubTypes.Length > 0)
            {
                for (int i = 0; i < corpseSubTypes.Length; i++)
                {
                    if (corpseSubTypes[i].damageType == damageType)
                    {
                        // Replace default corpse type with subtype
                        corpseConfig = corpseSubTypes[i].config;
                        return true;
                    }
                }
            }

            // Not using null-coalescing here, because we want to do a null-check.
            if (corpseConfig != null)
            {
                return true;
            }

            return false;
        }

        [System.Serializable]
        public struct EntityEntry
        {
            public EntityConfig entity;
            public VFXSystem fxSystem;
        }

        [System.Serializable]
        public struct TableEntry
        {
            public DamageTypeFlags damageType;
            public EntityCorpseConfig config;
        }
    }
}
