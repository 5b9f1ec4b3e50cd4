/*
 * Serializable pairing of a string id with a World.DamageTrigger, both set in the inspector and
 * exposed through read-only properties.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    namespace Entity
    {
        [Serializable]
        public class EntityModelDamageLink
        {
            [SerializeField]
            private string id;
            [SerializeField]
            private World.DamageTrigger damageTrigger;

            public string Id => id;

            public World.DamageTrigger DamageTrigger => damageTrigger;
        }
    }
}
