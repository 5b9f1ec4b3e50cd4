/*
 * A readable config that also carries a map sprite, a name within its set and an optional MapSet.
 * Unlike the other members, MapSet has a public setter, so code can change the set link as well as
 * the inspector.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = nameof(MapConfig), menuName = "Entity/Interaction/Map")]
    public class MapConfig : ReadableConfig
    {
        [Header("Map")]
        [SerializeField] private Sprite mapSprite;
        [SerializeField] private string nameInSet = "F1";

        [Tooltip("(Optional) The set this map belongs to.")]
        [SerializeField] private MapSet mapSet;

        public MapSet MapSet { get { return mapSet; } set { mapSet = value; } }
        public Sprite MapSprite { get { return mapSprite; } }
        public string NameInSet { get { return nameInSet; } }
    }
}
