/*
 * Serializable pairing of a name id and a component id with property modifiers, plus a runtime
 * component reference that SetComponent stores and GetComponent reads back.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    [Serializable]
    public class EntityComponentModifier {
        [SerializeField] string nameId;
        [SerializeField] string componentId;
        [SerializeField] EntityPropertyModifier[] modifiers = Array.Empty<EntityPropertyModifier>();

        public string NameId => nameId;
        public string ComponentId => componentId;

        public EntityPropertyModifier[] Modifiers => modifiers;
        
        private EntityComponent component;

        /// <summary>
        /// Returns null before SetComponent runs, or when the stored component is not a T.
        /// </summary>
        public T GetComponent<T>() where T : EntityComponent {
            return component as T;
        }

        public void SetComponent(EntityComponent component) {
            this.component = component;
        }
    }
}
