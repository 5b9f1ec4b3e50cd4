using System;
using UnityEngine;

namespace Elnevel.Entity
{
    /// <summary>
    /// Asset that pairs a target filter with damage modifier rules and caches one runtime property
    /// built from them.
    /// </summary>
    [CreateAssetMenu(fileName = "EntityDamageTarget", menuName = "Entity/Modifiers/Damage Target Modifier")]
    public class EntityDamageTargetConfig : ScriptableObject
    {
        [Header("Target")]
        [SerializeField]
        private EntityTargetFilterProperty targetFilter;

        [Header("Modifiers")]
        [SerializeField]
        private EntityDamageModifierProperty[] modifiers = Array.Empty<EntityDamageModifierProperty>();

        private EntityDamageTargetProperty property;

        // Properties
        public EntityTargetFilterProperty TargetFilter => targetFilter;

        public EntityDamageModifierProperty[] Modifiers => modifiers;

        // Unity Methods
        private void OnValidate()
        {
            // During play, inspector edits are pushed into the live property; in edit mode the
            // cache is cleared so stale data is not kept.
            if (Application.isPlaying)
            {
                if (property != null)
                {
                    property.ApplyConfig(this);
                }
                else {
                    property = CreateProperty();
                }
            }
            else
            {
                property = null;
            }
        }

        // Methods

        /// <summary>
        /// Gets the property used by this config, or creates a new one.
        /// </summary>
        /// <returns>The target damage property.</returns>
        public EntityDamageTargetProperty GetOrCreateProperty()
        {
            // Reuses the cached instance so existing holders of it see the refreshed config
            // values.
            if (property != null)
                property.ApplyConfig(this);
            else
                property = CreateProperty();

            return property;
        }

        /// <summary>
        /// Creates a new instance of the property of this target damage config.
        /// </summary>
        /// <returns>A new target damage property from this config.</returns>
        public EntityDamageTargetProperty CreateProperty()
        {
            // Always a new instance, separate from the cached one returned by GetOrCreateProperty.
            return new EntityDamageTargetProperty(this);
        }
    }
}
