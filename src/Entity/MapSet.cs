/*
 * An asset grouping map configs under one entity id, with an array of legacy ids. The getters
 * return the stored list and array themselves, so callers can modify them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = nameof(MapSet), menuName = "Entity/Interaction/MapSet")]
    public class MapSet : ScriptableObject
    {
        [SerializeField] private string entityId;
        [SerializeField] private List<MapConfig> maps;
        [SerializeField] private string[] legacyIds;

        public string EntityId { get { return entityId; } }
        public List<MapConfig> Maps { get { return maps; } }
        public string[] LegacyIds { get { return legacyIds; } }
    }
}
