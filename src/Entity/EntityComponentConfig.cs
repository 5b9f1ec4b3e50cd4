/*
 * ScriptableObject asset that stores only a serialized component id, exposed read-only.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityComponentConfig : ScriptableObject
    {
        [SerializeField]
        private string componentId;

        public string ComponentId { get { return componentId; } }
    }
}
