/*
 * Acts as the hub of a game entity. It ties a config asset, a model, sibling EntityComponent
 * instances, child entities and named properties to one object, and routes stimuli, attacks, input
 * and modifiers to them. Setup runs through base-class hooks: OnPreInitialize adds properties and
 * claims the model, OnInitialize registers with the parent and EntityManager, and CacheComponents
 * registers every EntityComponent on the object before initializing any of them. Components are
 * looked up by component id or by flag, and properties by PropertyName, mostly in collections
 * created lazily behind Has* booleans. Kill and destroy raise events, then remove the entity from
 * EntityManager.
 */
using NewBlood;
using UnityEngine;
using UnityEngine.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using Elnevel.World;

using Elnevel.World.Rooms;
using Elnevel.AI;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Sound;

namespace Elnevel.Entity
{
    /// <summary>
    /// Subclasses customize behaviour through the virtual hooks (OnSpawn, OnEntityEnabled,
    /// AddProperties, GetComponentFlags and others) and by overriding GetEntityTypeId.
    /// </summary>
    public class EntityBehaviour : GameLoopComponent
    {
        /// <summary>
        /// Shared default returned by GetEntityTypeId; because this static is private, a subclass
        /// that needs its own id overrides that method instead.
        /// </summary>
        private static PropertyName entityTypeId = "entity_base";

        [SerializeField]
        [FormerlySerializedAs("og")]
        protected EntityConfig config;
        [SerializeField]
        [FormerlySerializedAs("oh")]
        protected EntityModel model;
        [SerializeField]
        protected EntityBehaviour parentEntity;

        /// <summary>
        /// Bit set of per-object state; only the Spawned bit is read or written here, through
        /// WasSpawned and SetSpawnFlag.
        /// </summary>
        protected EntityObjectFlags entityFlags;

        /// <summary>
        /// Lazily created: these collections stay null until their matching Has* flag is set, so
        /// readers check HasChildEntities, HasComponents or HasProperties before touching them.
        /// </summary>
        private List<EntityBehaviour> childEntityList;
        /// <summary>
        /// Iteration order for OnStimTag; it grows only when RegisterComponent sees a new component
        /// id, in step with ComponentCount.
        /// </summary>
        private List<EntityComponent> componentList;
        /// <summary>
        /// Holds the latest component per component id; a repeated id replaces the entry here
        /// without adding to componentList.
        /// </summary>
        protected Dictionary<PropertyName, EntityComponent> componentDict;
        /// <summary>
        /// Keyed by the exact flag value a component was registered with, so a lookup with combined
        /// flags only hits an entry stored under that same combination.
        /// </summary>
        private Dictionary<EntityComponentFlags, EntityComponent> componentFlagDict;
        private Dictionary<PropertyName, EntityProperty> propertyDict;

        /// <summary>
        /// Union of every flag registered so far; flags are only ORed in and never cleared here,
        /// and HasComponent tests against this value.
        /// </summary>
        protected EntityComponentFlags componentFlags;

        //attack events
        private AttackHitInfo attackEvent;

        //common components
        protected EntityHealth health;
        /// <summary>
        /// Filled by GetComponentFlags through Unity's TryGetComponent on this object; each stays
        /// null when the object has no component of that type.
        /// </summary>
        protected EntityFlammable flammable;
        protected PhysicsBehaviour physicsBehaviour;
        protected EntityStatus effects;
        protected EntitySound sound;


        private static bool HasCachedEntityType { get; set; }

        /// <summary>
        /// NonSerialized on the backing field excludes this guard from serialization, so it starts
        /// false on each instance and the collections are built at runtime.
        /// </summary>
        [field: NonSerialized]
        protected bool HasComponents { get; set; }
        private int ComponentCount { get; set; }
        /// <summary>
        /// Set by the first TryGetAttackEvent call, which creates the shared attackEvent.
        /// </summary>
        private bool HasInitializedAttackEvent { get; set; }
        public bool HasModel { get; private set; }
        [field: NonSerialized]
        public bool HasChildEntities { get; private set; }
        [field: NonSerialized]
        private bool HasProperties { get; set; }

        /// <summary>
        /// These getters use Unity's object truthiness, so an unassigned or destroyed config falls
        /// back to an empty id, the None type or no group flags.
        /// </summary>
        public string EntityId { get { return config ? config.EntityId : string.Empty; } }
        public EntityTypes EntityType { get { return config ? config.EntityType : EntityTypes.None; } }
        public EntityGroupFlags EntityGroupFlags { get { return config ? config.GetGroupTypeFlags() : EntityGroupFlags.None; } }
        
        /// <summary>
        /// The origin prefab name of this entity.
        /// </summary>
        public string PrefabName { get { return config ? config.PrefabName : this.name; } }

        /// <summary>
        /// True while the Spawned bit of entityFlags is set; SetSpawnFlag is the only writer here.
        /// </summary>
        public bool WasSpawned { get { return (entityFlags & EntityObjectFlags.Spawned) != 0; } }
        public EntityBehaviour ParentEntity { get { return parentEntity; } }
        public EntityHealth Health { get { return health; } private set { health = value; } }
        public EntityFlammable Flammable { get { return flammable; } private set { flammable = value; } }
        public PhysicsBehaviour PhysicsBehaviour { get { return physicsBehaviour; } private set { physicsBehaviour = value; } }
        public EntityStatus Effects { get { return effects; } private set { effects = value; } }
        /// <summary>
        /// Position and Rotation read tr directly, so tr must be assigned before they are used.
        /// </summary>
        public Transform Transform { get { return tr; } private set { tr = value; } }
        public EntityModel Model { get { return model; } }
        public Vector3 Position { get { return tr.position; } }
        public Quaternion Rotation { get { return tr.rotation; } }
        public EntityConfig Config { get { return config; } private set { config = value; } }
        
        /// <summary>
        /// Public delegate fields raised by OnKilled and OnPreDestroy with this entity; either may
        /// be null, which the ?. calls allow.
        /// </summary>
        public Action<EntityBehaviour> OnEntityKilled;
        public Action<EntityBehaviour> OnEntityDestroy;

        #region UnityEvents
        /// <summary>
        /// Runs the base enable logic before the subclass hook, so OnEntityEnabled sees whatever
        /// the base has set up.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            this.OnEntityEnabled();
        }
        /// <summary>
        /// Only forwards to the OnEntityDisabled hook.
        /// </summary>
        private void OnDisable()
        {
            this.OnEntityDisabled();
        }
        #endregion

        #region Localization
        /// <summary>
        /// Both fall back to EntityId, which is empty when there is no config.
        /// </summary>
        public virtual string GetLocalizationId() { return config ? config.GetLocalizationId() : EntityId; }
        public virtual string GetLocalizedName() { return config ? config.GetLocalizedName() : EntityId; }
        #endregion
        /// <summary>
        /// Called when Entity is spawned in.
        /// </summary>
        public virtual void OnSpawn() { }
        /// <summary>
        /// Called when Entity is spawned in with a configuration.
        /// </summary>
        public virtual void OnSpawn(EntityConfig config) { }

        /// <summary>
        /// Empty hooks for subclasses, called from OnEnable after the base call and from OnDisable.
        /// </summary>
        protected virtual void OnEntityEnabled() { }
        protected virtual void OnEntityDisabled() { }

        /// <summary>
        /// Callback to modify properties of a specific property ID.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        public virtual void OnStimProperty(EntityStimProperty property, GameObject source, GameObject instigator)
        {
            // Copies the stim's int, float and string values plus source and instigator into a
            // Default parameter set; a stim naming a property this entity does not have is
            // ignored.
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
            // Forwards to components in registration order; ComponentCount equals
            // componentList.Count because both grow only when RegisterComponent adds a new id, and
            // the guard keeps an unallocated list from being read.
            if (ComponentCount > 0)
            {
                for (int i = 0; i < ComponentCount; i++)
                {
                    componentList[i].OnStimTag(tags, source, instigator);
                }
            }
        }

        #region Input Events
        /// <summary>
        /// Adds an InputEvent to trigger and Action with.
        /// This is done from when an InputAction is pressed and has the set time parameters.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="minTime"></param>
        /// <param name="maxTime"></param>
        /// <param name="Action"></param>
        /// <param name="inputType"></param>
        protected void AddInputEvent(Input.InputActions action, Input.InputActivateTypes inputType, UnityAction<GameObject> Action)
        {
            // The shorter overloads pass zero for each omitted time and value bound.
            AddInputEvent(action, inputType, 0f, 0f, Action);
        }
        protected void AddInputEvent(Input.InputActions action, Input.InputActivateTypes inputType, float minTime, UnityAction<GameObject> Action)
        {
            AddInputEvent(action, inputType, minTime, 0f, Action);
        }
        protected void AddInputEvent(Input.InputActions action, Input.InputActivateTypes inputType, float minTime, float maxTime, UnityAction<GameObject> Action)
        {
            AddInputEvent(action, inputType, minTime, maxTime, 0f, 0f, Action);
        }
        protected void AddInputEvent(Input.InputActions action, Input.InputActivateTypes inputType, float minTime, float maxTime, float minValue, float maxValue, UnityAction<GameObject> Action)
        {
            // Input events live on the model's Interaction, so without a model or Interaction the
            // call is dropped silently; call this only after the model is assigned.
            if (model == null || model.Interaction == null) return;

            Input.InputParams inputParams = new Input.InputParams() { action = action, inputType=inputType, minTime = minTime, maxTime = maxTime, minValue = minValue, maxValue = maxValue };
            // Each call wraps its single callback in its own new InteractionEvent.
            InteractionEvent inputEvent = new InteractionEvent();
            inputEvent.AddListener(Action);

            model.Interaction.AddInputEvent(inputParams, inputEvent);
        }
        /// <summary>
        /// Checks whether this instigator can select this entity.
        /// </summary>
        /// <param name="instigator"></param>
        /// <returns></returns>
        public virtual bool CanInputSelect(GameObject instigator) { return model && model.Interaction; }
        /// <summary>
        /// Select and deselect toggle the model's highlight for this instigator and do nothing when
        /// the model or its Interaction is absent.
        /// </summary>
        public virtual void OnInputSelect(GameObject instigator)
        {
            if (model && model.Interaction)
                model.Interaction.SetHighlight(instigator, true);
        }
        public virtual void OnInputDeselect(GameObject instigator)
        {
            if (model && model.Interaction)
                model.Interaction.SetHighlight(instigator, false);
        }
        #endregion

        /// <summary>
        /// Passes an attack on to the health of this Entity.
        /// </summary>
        /// <param name="hit"></param>
        /// <returns></returns>
        public virtual bool OnAttacked(AttackHitInfo hit)
        {
            // Returns the health component's verdict, or false when this entity has no health.
            var hasAttacked = false;
            if (health)
            {
                hasAttacked = health.OnAttacked(hit);
                var isDead = health.IsDead;
                return hasAttacked;
            }
            return hasAttacked;
        }

        /// <summary>
        /// Called when the Entity has no health and has therefor no life left.
        /// </summary>
        public virtual void OnKilled()
        {
            // Listeners run before the entity is removed from EntityManager; OnPreDestroy keeps
            // the same order with OnEntityDestroy.
            OnEntityKilled?.Invoke(this);
            EntityManager.RemoveEntity(this);
        }

        protected override void OnPreDestroy()
        {
            OnEntityDestroy?.Invoke(this);
            EntityManager.RemoveEntity(this);
        }

        /// <summary>
        /// Gets the Entity type Id.
        /// </summary>
        /// <returns></returns>
        public virtual PropertyName GetEntityTypeId() { return entityTypeId; }

        /// <summary>
        /// Gets the class type id of this Entity.
        /// </summary>
        /// <returns></returns>
        public virtual string GetEntityClassId() { return GetType().Name; }

        #region Entity Stuff
        /// <summary>
        /// Whether or not this Entity matches this type of Entity config.
        /// </summary>
        /// <param name="entityType"></param>
        /// <returns></returns>
        public bool IsEntityType(EntityConfig entityType)
        {
            // Compares the config asset itself rather than its id, so two different configs with
            // equal EntityId do not match.
            return config == entityType;
        }

        public bool ShareID(EntityBehaviour otherEntity)
        {
            // Compares EntityId strings, so entities sharing one config, or configs with equal
            // ids, match; a null otherEntity throws.
            return EntityId.Equals(otherEntity.EntityId);
        }

        /// <summary>
        /// Initializes this Entity with a configuration.
        /// </summary>
        /// <param name="config"></param>
        public void Initialize(EntityConfig config)
        {
            // Sets config first so the initialization that follows runs with it.
            this.config = config;
            TryInitialize();
        }

        protected override bool AllowAwakeInitialization()
        {
            // Vetoes the base-class automatic initialization whenever no config is assigned;
            // otherwise the base rule decides.
            if (config == null)
                return false;

            return base.AllowAwakeInitialization();
        }

        protected override void OnPreInitialize()
        {
            //initialize
            AddProperties();

            // Properties are added before the model is claimed; HasModel stays false when no model
            // is assigned.
            if (model)
            {
                model.SetOwner(this);
                HasModel = true;
            }
        }

        protected override void OnInitialize()
        {
            // Registers with the parent first, then with EntityManager, from which OnKilled and
            // OnPreDestroy later remove it.
            if (parentEntity)
                parentEntity.RegisterChildEntity(this);

            EntityManager.AddEntity(this);
        }

        public void RegisterChildEntity(EntityBehaviour childEntity)
        {
            // The list is created on first use, and duplicates are not checked, so registering the
            // same child twice stores it twice.
            if (!HasChildEntities)
            {
                childEntityList = new List<EntityBehaviour>();
                HasChildEntities = true;
            }

            childEntityList.Add(childEntity);
        }
        public void DeregisterChildEntity(EntityBehaviour childEntity)
        {
            // Does nothing before any child has been registered; List.Remove drops only the first
            // matching entry.
            if (HasChildEntities)
                childEntityList.Remove(childEntity);
        }

        private bool TryFindChildEntities()
        {
            var hasChildEntities = false;
            // GetComponentsInChildren also returns this object's own EntityBehaviour, which the
            // loop skips.
            var children = GetComponentsInChildren<EntityBehaviour>();
            if (children != null)
            {
                var len = children.Length;
                for (int i = 0; i < len; i++)
                {
                    var child = children[i];
                    if (child == this)
                        continue;

                    if (!HasChildEntities)
                    {
                        childEntityList = new List<EntityBehaviour>();
                        HasChildEntities = true;
                    }

                    // Appends to any children already registered, without checking for duplicates.
                    childEntityList.Add(child);
                    hasChildEntities = true;
                }
            }
            // True only when at least one other entity was found.
            return hasChildEntities;
        }

        public bool TryGetChildEntity<T>(out T childEntity) where T : EntityBehaviour
        {
            if (HasChildEntities)
            {
                var len = childEntityList.Count;
                for (int i = 0; i < len; i++)
                {
                    var child = childEntityList[i];
                    // Returns the first registered child that is a T, in registration order.
                    if ((child as T) != null)
                    {
                        childEntity = child as T;
                        return true;
                    }
                }
            }

            childEntity = null;
            return false;
        }
        public bool TryGetChildEntityList(out List<EntityBehaviour> childEntityList)
        {
            var hasChildEntities = false;

            if (HasChildEntities)
            {
                // Hands out the internal list itself, so any change the caller makes alters this
                // entity's children.
                childEntityList = this.childEntityList;
                hasChildEntities = true;
            }
            else
                childEntityList = null;
           
            return hasChildEntities;
        }
        #endregion

        #region Components

        private void InitializeComponentData()
        {
            // Allocates all three component collections together and raises HasComponents, so
            // later readers can rely on all three being non-null.
            componentList = new List<EntityComponent>();
            componentDict = new Dictionary<PropertyName, EntityComponent>();
            componentFlagDict = new Dictionary<EntityComponentFlags, EntityComponent>();
            HasComponents = true;
        }
        protected override void CacheComponents()
        {
            base.CacheComponents();
            // GetComponents also returns subclasses of EntityComponent attached to this object.
            var entityComponents = GetComponents<EntityComponent>();
            var len = entityComponents.Length;
            if (entityComponents != null && len > 0)
            {
                if (!HasComponents)
                    InitializeComponentData();

                // The first pass registers every component, so the lookups are complete before any
                // component initializes.
                for (int i = 0; i < len; i++)
                {
                    RegisterComponent(entityComponents[i]);
                }

                //initialize componenets
                componentFlags = GetComponentFlags();
                
                for (int i = 0; i < len; i++)
                {
                    entityComponents[i].Initialize(this);
                }
            }
        }

        protected virtual EntityComponentFlags GetComponentFlags()
        {
            // Each TryGetComponent here is Unity's generic lookup by type on this object; it fills
            // the common field and tags the component with its flag.
            if (TryGetComponent(out health))
                RegisterComponentFlag(health, EntityComponentFlags.Health);

            if (TryGetComponent(out physicsBehaviour))
            {
                RegisterComponentFlag(physicsBehaviour, EntityComponentFlags.Physics);
            }

            if (TryGetComponent(out flammable))
                RegisterComponentFlag(flammable, EntityComponentFlags.Flammable);

            if (TryGetComponent(out effects))
                RegisterComponentFlag(effects, EntityComponentFlags.Status);

            if (TryGetComponent(out sound))
                RegisterComponentFlag(sound, EntityComponentFlags.Sound);

            if (TryGetComponent(out EntityStimActor stimActor))
                RegisterComponentFlag(stimActor, EntityComponentFlags.StimActor);

            if (TryGetComponent(out EntityStimReceiver stimReceiver))
                RegisterComponentFlag(stimReceiver, EntityComponentFlags.StimReceiver);

            // RegisterComponentFlag has already ORed each found flag into componentFlags, so this
            // returns the accumulated field, which CacheComponents then assigns back to itself.
            return componentFlags;
        }

        public void RegisterComponent(EntityComponent component)
        {
            RegisterComponent(component, EntityComponentFlags.None, false);
        }
        public void RegisterComponent(EntityComponent component, EntityComponentFlags componentFlags, bool initialize)
        {
            // Components are keyed by GetComponentId, so two components reporting the same id
            // compete for one entry.
            var typeName = component.GetComponentId();
            if (HasComponents && componentDict.TryGetValue(typeName, out EntityComponent foundComponent))
            {
                // A repeated id replaces the dictionary entries but not componentList or
                // ComponentCount: OnStimTag keeps reaching the first component, while id and flag
                // lookups return the newest.
                componentDict[typeName] = component;
                if (componentFlags != EntityComponentFlags.None)
                    componentFlagDict[componentFlags] = component;
            }
            else
            {
                if (!HasComponents)
                    InitializeComponentData();

                componentList.Add(component);
                // Dictionary.Add throws on a duplicate flag key, so passing flags already held by
                // another component fails here.
                componentDict.Add(typeName, component);
                if (componentFlags != EntityComponentFlags.None)
                    componentFlagDict.Add(componentFlags, component);

                ComponentCount += 1;
            }

            // Flags are only ORed in; None leaves them unchanged.
            this.componentFlags |= componentFlags;

            // CacheComponents passes false because it initializes all components in its own second
            // pass.
            if (initialize)
                component.Initialize(this);
        }
        /// <summary>
        /// Maps both the component id and the flag to this component, overwriting existing entries;
        /// it never touches componentList or ComponentCount.
        /// </summary>
        public void RegisterComponentFlag(EntityComponent component, EntityComponentFlags componentFlags)
        {
            var typeName = component.GetComponentId();
            if (HasComponents)
            {
                componentDict[typeName] = component;
                componentFlagDict[componentFlags] = component;
            }
            else
            {
                // On this path only the flag entry is added, not the id entry.
                InitializeComponentData();
                componentFlagDict.Add(componentFlags, component);
            }
            this.componentFlags |= componentFlags;
        }

        protected void RefreshComponents()
        {

        }


        /// <summary>
        /// Only replaces the config; unlike Initialize it does not start initialization.
        /// </summary>
        public void SetConfiguration(EntityConfig config)
        {
            this.config = config;
        }
        #endregion

        public EntityBehaviour GetRootEntity()
        {
            // Looks one level up only: for an entity whose parent also has a parent, this returns
            // the parent, not the top ancestor.
            return parentEntity ? parentEntity : this;
        }

        public bool TryGetModel(out EntityModel model)
        {
            // Triggers initialization on demand, so a caller that reaches the model early still
            // gets a model that has been claimed.
            if (!HasInitialized)
                TryInitialize();
                
            if (Model)
            {
                model = Model;
                return true;
            }

            model = null;
            return false;
        }

        /// <summary>
        /// Sets the entity model from this entity.
        /// </summary>
        /// <param name="model"></param>
        public virtual void SetModel(EntityModel model)
        {
            // Claims the new model for this entity; passing null stores null without calling
            // SetOwner.
            this.model = model;
            if (model)
            {
                model.SetOwner(this);
                HasModel = true;
            }
        }

        /// <summary>
        /// Checks whether this Entity has components with specific flags.
        /// </summary>
        /// <param name="componentFlags"></param>
        /// <returns></returns>
        public bool HasComponent(EntityComponentFlags componentFlags)
        {
            // True when any requested bit is present: with Health|Physics registered, asking for
            // Health|Sound gives true.
            return (this.componentFlags & componentFlags) != EntityComponentFlags.None;
        }

        /// <summary>
        /// Try to get an existing component for this entity.
        /// </summary>
        /// <param name="componentFlags"></param>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponent(EntityComponentFlags componentFlags, out EntityComponent component)
        {
            if (HasComponents)
            {
                // Exact-key lookup: Health|Physics finds nothing unless a component was registered
                // under that combined value.
                return componentFlagDict.TryGetValue(componentFlags, out component);
            }

            component = null;
            return false;
        }
        public bool TryGetComponent(PropertyName componentId, out EntityComponent component)
        {
            if (HasComponents)
            {
                return componentDict.TryGetValue(componentId, out component);
            }

            component = null;
            return false;
        }

        public bool TryGetComponent<T>(EntityComponentFlags componentFlags, out T component) where T : EntityComponent
        {
            if (HasComponents && componentFlagDict.TryGetValue(componentFlags, out var foundComponent))
            {
                // A component found under this key but of another type yields false with a null
                // result.
                component = foundComponent as T;
                return component != null;
            }

            component = default(T);
            return false;
        }

        public bool TryGetComponent<T>(PropertyName componentId, out T component) where T : EntityComponent
        {
            if (HasComponents && componentDict.TryGetValue(componentId, out var foundComponent))
            {
                component = foundComponent as T;
                return component != null;
            }

            component = default(T);
            return false;
        }
       
        #region Flags
        public void SetSpawnFlag(bool spawned)
        {
            if (spawned)
            {
                // Sets or clears only the Spawned bit, leaving the other entity flags untouched.
                entityFlags |= EntityObjectFlags.Spawned;
            }
            else
                entityFlags &= ~EntityObjectFlags.Spawned;
        }

        public bool TryGetActiveRoom(out Room room)
        {
            if (model)
            {
                // The room lookup is delegated to the model; without a model the result is null
                // and false.
                return model.TryGetActiveRoom(out room);
            }
            else
            {
                room = null;
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Attempt to initialize the attack params.
        /// </summary>
        /// <param name="attackEvent"></param>
        /// <returns></returns>
        public bool TryGetAttackEvent(out AttackHitInfo attackEvent)
        {
            return TryGetAttackEvent(true, out attackEvent);
        }
        /// <summary>
        /// Attempt to initialize the attack params and optionally clear the data.
        /// </summary>
        /// <param name="clearData">Clears the data from initialized params.</param>
        /// <param name="attackEvent"></param>
        /// <returns></returns>
        public bool TryGetAttackEvent(bool clearData, out AttackHitInfo attackEvent)
        {
            // Callers share one AttackHitInfo per entity: later calls reuse it and clear it first
            // when clearData is set, while the first call returns a newly created one.
            if (HasInitializedAttackEvent)
            {
                attackEvent = this.attackEvent;
                if (clearData)
                    attackEvent.Clear();
            }
            else
            {
                attackEvent = new AttackHitInfo();
                this.attackEvent = attackEvent;

                HasInitializedAttackEvent = true;
            }

            // Always true at this point, since the else branch sets the flag.
            return HasInitializedAttackEvent;
        }
        public void ClearAttackEvent()
        {
            if (HasInitializedAttackEvent)
                attackEvent.Clear();
        }

        public virtual EntityTargetFlags GetTargetFlags(EntityBehaviour target)
        {
            // Self is returned before any relationship check.
            if (target == this)
                return EntityTargetFlags.Self;

            if (target)
            {
                // Only AIEntity targets are asked, and the relationship is the target's view of
                // this entity; any relation other than Allied or Enemy yields None.
                if (target is AIEntity entity)
                {
                    // Determine NPC's disposition
                    switch (entity.GetRelationship(this))
                    {
                        case AIRelationType.Allied:
                            return EntityTargetFlags.Allied;
                        case AIRelationType.Enemy:
                            return EntityTargetFlags.Hostile;
                    }
                }
            }

            return EntityTargetFlags.None;
        }

        #region Properties

        /// <summary>
        /// Empty hook, called from OnPreInitialize, where subclasses call AddProperty.
        /// </summary>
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

            // Dictionary.Add throws when the same property id is added twice.
            propertyDict.Add(property.PropertyId, property);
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
                // A property that is not found yields EntityPropertyResult.Default and false.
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
            // Short-circuits, so IsCondition runs only when the property exists.
            return (TryGetProperty(condition.PropertyId, out var property) && property.IsCondition(condition));
        }

        /// <summary>
        /// Applies an array of component modifiers to this Entity.
        /// If the Component ID is null or empty, then the modifier is applied to this Entity.
        /// </summary>
        /// <param name="modifiers"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        public void ApplyComponentModifiers(EntityComponentModifier[] modifiers, GameObject source, GameObject instigator)
        {
            ApplyComponentModifiers(modifiers, source, instigator, false);
        }
        /// <summary>
        /// Applies an array of component modifiers to this Entity.
        /// If the Component ID is null or empty, then the modifier is applied to this Entity.
        /// </summary>
        /// <param name="modifiers"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        /// <param name="invert"></param>
        public void ApplyComponentModifiers(EntityComponentModifier[] modifiers, GameObject source, GameObject instigator, bool invert)
        {
            // A null array throws at Length, and an empty one does nothing; ApplyPropertyModifiers
            // behaves the same way.
            var len = modifiers.Length;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    ApplyComponentModifier(modifiers[i], source, instigator, invert);
                }
            }
        }

        /// <summary>
        /// Applies a component modifier to this Entity.
        /// If the Component ID is null or empty, then the modifier is applied to this Entity.
        /// </summary>
        /// <param name="modifier"></param>
        /// <param name="source"></param>
        /// <param name="instigator"></param>
        /// <param name="invert"></param>
        public void ApplyComponentModifier(EntityComponentModifier modifier, GameObject source, GameObject instigator, bool invert)
        {
            // An empty id, or an id under which no component is registered, sends the modifiers to
            // this entity's own properties.
            if (!string.IsNullOrEmpty(modifier.ComponentId) && TryGetComponent(modifier.ComponentId, out EntityComponent component))
            {
                component.ApplyPropertyModifiers(modifier.Modifiers, source, instigator, invert);
            }
            else
                ApplyPropertyModifiers(modifier.Modifiers, source, instigator, invert);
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
            // Modifiers naming a property this entity lacks are skipped silently.
            if (TryGetProperty(modifier.PropertyId, out EntityProperty property))
            {
                property.ApplyModifier(modifier, source, instigator, invert);
            }
        }

        #endregion
    }
}
