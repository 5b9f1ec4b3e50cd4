using UnityEngine;
using System.Collections.Generic;

namespace Elnevel.Entity
{
    /// <summary>
    /// Base for pluggable entity parts. It binds to its entity once and holds its own property set,
    /// separate from the entity's.
    /// </summary>
    public class EntityComponent : GameLoopComponent
    {
        private static PropertyName componentId = "component_base";

        protected EntityBehaviour entityBehaviour;

        private Dictionary<PropertyName, EntityProperty> propertyDict;

        [field: System.NonSerialized]
        protected bool HasCachedModifiers { get; private set; }
        [field: System.NonSerialized]
        protected bool HasProperties { get; private set; }
        protected bool HasEntityBehaviour { get; set; }
        private bool HasInitializedEntity { get; set; }
        private int ModifierCount { get; set; }

        public EntityBehaviour EntityBehaviour
        {
            get
            {
                // Lazily searches the same GameObject for an entity. It returns null and retries
                // on each access while none is found.
                if (!HasEntityBehaviour)
                    return TryFindEntity();
                else
                    return entityBehaviour;
            }
        }

        /// <summary>
        /// Uses the field directly, so it throws if the component was never bound to an entity.
        /// </summary>
        public string EntityId { get { return entityBehaviour.EntityId; } }

        /// <summary>
        /// Callback to modify properties of a specific property ID.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        public virtual void OnStimProperty(EntityStimProperty property, GameObject source, GameObject instigator)
        {
            if (TryGetProperty(property.PropertyId, out EntityProperty targetProperty))
            {
                EntityPropertyParams parameters = EntityPropertyParams.Default;
                parameters.intValue = property.IntValue;
                parameters.floatValue = property.FloatValue;
                parameters.stringValue = property.StringValue;
                parameters.source = source;
                parameters.instigator = instigator;

                targetProperty.ApplyInputParams(parameters);
            }
        }

        /// <summary>
        /// Callback to evolve the Entity in properties controlled by Tags.
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        public virtual void OnStimTag(EntityStimTag[] tags, GameObject source, GameObject instigator)
        {
         
        }

        #region Entity

        /// <summary>
        /// Initializes this component on an entity.
        /// </summary>
        /// <param name="entityBehaviour"></param>
        public void Initialize(EntityBehaviour entityBehaviour)
        {
            // Guards against double initialization, since the entity may initialize a component
            // both at registration and in CacheComponents.
            if (HasInitializedEntity)
                return;

            SetEntityBehaviour(entityBehaviour);
            HasInitializedEntity = true;

            // Properties are added before TryInitialize so the component's own initialization can
            // read them.
            AddProperties();
            TryInitialize();

            OnEntityInitialize();
        }

        protected virtual void OnEntityInitialize() { }

        /// <summary>
        /// Gets the entity type Id.
        /// </summary>
        /// <returns></returns>
        public virtual PropertyName GetComponentId() { return componentId; }

        /// <summary>
        /// Tries to find an entity connected to this component.
        /// </summary>
        /// <returns></returns>
        protected EntityBehaviour TryFindEntity()
        {
            if (TryGetComponent(out EntityBehaviour entity))
            {
                // Forces the found entity to initialize first, which in turn initializes
                // components. This may bind this component through Initialize before
                // SetEntityBehaviour runs.
                entity.TryInitialize();
                SetEntityBehaviour(entity);
            }
            return entity;
        }

        protected void SetEntityBehaviour(EntityBehaviour entityBehaviour)
        {
            this.entityBehaviour = entityBehaviour;
            HasEntityBehaviour = entityBehaviour != null;
        }

        public virtual void SetConfiguration(EntityComponentConfig config)
        {
            
        }
        #endregion
        public override float GetUpdateIntervalTime()
        {
            // Own priority wins. Otherwise the entity's interval is inherited, and 0 is used when
            // there is neither.
            if (HasUpdatePriority)
                return UpdatePriority.GetIntervalTime(GetUpdatePosition());
            else if (HasEntityBehaviour)
                return entityBehaviour.GetUpdateIntervalTime();

            return 0f;
        }
        public bool TryGetModel(out EntityModel model)
        {
            if (!HasInitializedEntity)
                TryFindEntity();

            if (HasEntityBehaviour)
                return entityBehaviour.TryGetModel(out model);

            model = null;
            return false;
        }

        #region Properties
        protected virtual void AddProperties()
        {

        }

        /// <summary>
        /// Adds a property to this Entity.
        /// </summary>
        /// <param name="property"></param>
        protected void AddProperty(EntityProperty property)
        {
            if (!HasProperties)
            {
                propertyDict = new Dictionary<PropertyName, EntityProperty>();
                HasProperties = true;
            }

            // Indexer assignment, so a later property with the same id replaces the earlier one.
            propertyDict[property.PropertyId] = property;
        }

        /// <summary>
        /// Tries to get the property by ID.
        /// </summary>
        /// <param name="propertyId"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public bool TryGetProperty(PropertyName propertyId, out EntityProperty property)
        {
            if (!HasProperties)
            {
                property = null;
                return false;
            }
            else
                return propertyDict.TryGetValue(propertyId, out property);
        }
        /// <summary>
        /// Tries to get the result of the property by ID.
        /// </summary>
        /// <param name="propertyId"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool TryGetPropertyResult(PropertyName propertyId, out EntityPropertyResult result)
        {
            if (HasProperties && TryGetProperty(propertyId, out var property))
            {
                result = property.GetOutput();
                return true;
            }

            result = EntityPropertyResult.Default;
            return false;
        }

        /// <summary>
        /// Checks whether a value is true from a property.
        /// If the PropertyId doesn't exist as a property matching on the condition type, it will always yield false.
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public bool HasPropertyCondition(EntityPropertyCondition condition)
        {
            return (TryGetProperty(condition.PropertyId, out var property) && property.IsCondition(condition));
        }
        /// <summary>
        /// Applies an array of property modifiers to this Entity.
        /// </summary>
        /// <param name="modifiers"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        public void ApplyPropertyModifiers(EntityPropertyModifier[] modifiers, GameObject source, GameObject instigator)
        {
            ApplyPropertyModifiers(modifiers, source, instigator, false);
        }
        /// <summary>
        /// Applies an array of property modifiers to this Entity.
        /// </summary>
        /// <param name="modifiers"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        /// <param name="invert"></param>
        public void ApplyPropertyModifiers(EntityPropertyModifier[] modifiers, GameObject source, GameObject instigator, bool invert)
        {
            var len = modifiers.Length;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    ApplyPropertyModifier(modifiers[i], source, instigator, invert);
                }
            }
        }
        /// <summary>
        /// Applies a property modifier to this Entity.
        /// </summary>
        /// <param name="modifier"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        /// <param name="invert"></param>
        public void ApplyPropertyModifier(EntityPropertyModifier modifier, GameObject source, GameObject instigator, bool invert)
        {
            if (TryGetProperty(modifier.PropertyId, out EntityProperty property))
            {
                property.ApplyModifier(modifier, source, instigator, invert);
            }
        }
        #endregion
    }
}
