using UnityEngine;
using Elnevel.Seasonal;

namespace Elnevel.Entity
{
    /// <summary>
    /// ScriptableObject that describes one spawnable entity and builds instances of it, either from
    /// the assigned prefab or, when none is set, from a new GameObject carrying the requested
    /// behaviour type.
    /// </summary>
    [CreateAssetMenu(fileName = "Entity", menuName = "Entity/Entity")]
    public class EntityConfig : ScriptableObject
    {
        [SerializeField]
        protected string entityId;

        [SerializeField]
        protected EntityTypes entityType;

        [SerializeField]
        protected EntityBehaviour prefab;

        [SerializeField]
        private string[] legacyIds;

        [SerializeField]
        private string localizationId;

        [SerializeField]
        private bool isSpoiler;

        [SerializeField]
        private bool allowSaving = true;

        /// <summary>
        /// Cached result of hashing entityId; it is only valid while HasEntityId is true.
        /// </summary>
        private PropertyName entityHashId;

        // Properties
        /// <summary>
        /// Gets the Unity engine name for this entity.
        /// </summary>
        public string EntityName => base.name;

        /// <summary>
        /// Gets the identifier for this entity.
        /// </summary>
        /// <remarks>
        /// This value is not guaranteed to be unique.
        /// </remarks>
        public string EntityId => entityId;

        /// <summary>
        /// Gets the value generated from this <see cref="EntityId"/> value to use in functions that use a <see cref="PropertyName"/>.
        /// </summary>
        public PropertyName EntityIdHash => GetEntityHashId();

        /// <summary>
        /// Gets a list of identifier values that previously used this entity.
        /// </summary>
        public string[] LegacyIds => legacyIds;

        public EntityTypes EntityType {
            get => entityType;
            protected set => entityType = value;
        }

        /// <summary>
        /// Gets the name of the prefab for the entity.
        /// </summary>
        public string PrefabName {
            get {
                // With no prefab assigned the asset name stands in, matching the name
                // GenerateEntity gives the new GameObject.
                if (!prefab)
                    return base.name;

                return prefab.name;
            }
        }

        /// <summary>
        /// Gets the identifier value to use for localization text lookups.
        /// </summary>
        public string LocalizationId {
            get {
                // Only an exact empty string falls back to entityId; a null localizationId is
                // returned as null.
                if (localizationId != string.Empty)
                    return localizationId;

                return entityId;
            }
        }

        /// <summary>
        /// The prefab assigned to the entity.
        /// </summary>
        public EntityBehaviour Prefab => prefab;

        // Private Properties
        private bool HasEntityId { get; set; }

        // Unity Overrides
        protected virtual void OnValidate()
        {
            // Inspector edits may change entityId, so the cached hash is dropped and rebuilt on
            // next access.
            if (HasEntityId) {
                entityHashId = default;
                HasEntityId = false;
            }
        }

        /// <summary>
        /// Builds the PropertyName lazily on first use and reuses it until OnValidate clears it.
        /// </summary>
        private PropertyName GetEntityHashId()
        {
            if (!HasEntityId) {
                entityHashId = new PropertyName(entityId);
                HasEntityId = true;
            }
            return entityHashId;
        }

        // Public Methods

        /// <summary>
        /// Gets an enum containing the main category for the entity type.
        /// </summary>
        public EntityGroupFlags GetGroupTypeFlags()
        {
            EntityGroupFlags flags;

            // Corpse, giblet, pickup and prop entities all map to Physics; projectiles carry both
            // Physics and Other; any unlisted type falls to Other.
            switch (entityType) {
                case EntityTypes.Player:
                    flags = EntityGroupFlags.Players;
                    break;
                case EntityTypes.AI:
                    flags = EntityGroupFlags.AI;
                    break;
                case EntityTypes.Corpse: 
                case EntityTypes.Giblets: 
                case EntityTypes.Pickups: 
                case EntityTypes.Props:
                    flags = EntityGroupFlags.Physics;
                    break;
                case EntityTypes.Projectile:
                    flags = EntityGroupFlags.Physics | EntityGroupFlags.Other;
                    break;

                default:
                    flags = EntityGroupFlags.Other;
                    break;
            }

            return flags;
        }

        /// <summary>
        /// Checks if the <paramref name="id"/> matches the value in this entity or any of its <see cref="LegacyIds"/>.
        /// </summary>
        /// <param name="id">The name to test.</param>
        /// <returns><c>true</c> if <paramref name="id"/> matches this entity object; otherwise <c>false</c>.</returns>
        public bool MatchesId(string id)
        {
            // Comparison ignores case, so "Lantern" and "lantern" match. The id must not be null,
            // since Equals is called on it.
            if (id.Equals(entityId, System.StringComparison.InvariantCultureIgnoreCase))
                return true;

            // legacyIds must be non-null here; an empty array simply means only the current id can
            // match.
            for (int i = 0; i < legacyIds.Length; i++)
            {
                if (id.Equals(legacyIds[i], System.StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if this entity is allowed to be spawned based on the season.
        /// </summary>
        /// <returns><c>true</c> if the entity can be spawned based on the season.</returns>
        public bool IsEntityAllowed()
        {
            SeasonalObject seasonalObject;

            // Entities with no prefab, or a prefab without a SeasonalObject, are always allowed;
            // only a SeasonalObject can block spawning.
            return (!prefab || !prefab.TryGetComponent(out seasonalObject) || seasonalObject.IsAllowed());
        }

        /// <summary>
        /// Checks if this entity is allowed to be viewed in menus based on the season and development flags.
        /// </summary>
        /// <returns><c>true</c> if the entity can be viewed in menus based on season and development flags.</returns>
        public bool IsEntityASpoiler()
        {
            // A spoiler entity returns false outside development builds; otherwise the same
            // seasonal rule as IsEntityAllowed decides.
            if (isSpoiler && !GameManager.GameSetup.IsDevelopmentBuild)
                return false;

            SeasonalObject seasonalObject;

            return (!prefab || !prefab.TryGetComponent(out seasonalObject) || seasonalObject.IsAllowed());
        }

        /// <summary>
        /// Gets the identifier to use to find the text associated to this config.
        /// </summary>
        /// <returns>The text identifier for localization lookups.</returns>
        public virtual string GetLocalizationId()
        {
            // Same fallback rule as the LocalizationId property: only an exact empty string falls
            // back to entityId.
            if (localizationId != string.Empty)
                return localizationId;

            return entityId;
        }

        /// <summary>
        /// Gets the localized text associated to this config.
        /// </summary>
        /// <returns>The localized string to represent the object or ability in the user interface.</returns>
        public virtual string GetLocalizedName()
        {
            // Returns the lookup id itself; subclasses override this to supply translated text.
            return GetLocalizationId();
        }

        /// <summary>
        /// Creates a new <see cref="EntityBehaviour"/> object from the source prefab.
		/// <para>By default, the <see cref="EntityBehaviour"/> object will be at a zero coordinate point with no rotation.</para>
        /// </summary>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public EntityBehaviour CreateEntity()
        {
            return CreateEntity<EntityBehaviour>();
        }

        /// <summary>
        /// Creates a new <see cref="EntityBehaviour"/> object at a <paramref name="position"/> with <paramref name="rotation"/>.
        /// </summary>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public EntityBehaviour CreateEntity(Vector3 position, Quaternion rotation)
        {
            return CreateEntity<EntityBehaviour>(position, rotation);
        }

        /// <summary>
        /// Creates a new <see cref="EntityBehaviour"/> object at a <paramref name="position"/> with <paramref name="rotation"/> using the <paramref name="parent"/> for spatial coordinates.
        /// </summary>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public EntityBehaviour CreateEntity(Vector3 position, Quaternion rotation, Transform parent)
        {
            return CreateEntity<EntityBehaviour>(position, rotation, parent);
        }

        /// <summary>
        /// Creates a new <see cref="EntityBehaviour"/> object from the source prefab at the parent object's coordinates.
        /// </summary>
        /// <param name="name">The <see cref="Object"/> name value to set in Unity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public EntityBehaviour CreateEntity(string name, Vector3 position, Quaternion rotation, Transform parent)
        {
            return CreateEntity<EntityBehaviour>(name, position, rotation, parent);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a zero coordinate point and no rotation.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public T CreateEntity<T>() where T : EntityBehaviour
        {
            return CreateEntity<T>(Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public T CreateEntity<T>(Vector3 position, Quaternion rotation) where T : EntityBehaviour
        {
            // Pooling is off by default for the position and rotation overloads.
            return CreateEntity<T>(position, rotation, false);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation using the parent's spatial coordinate values.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public T CreateEntity<T>(Vector3 position, Quaternion rotation, Transform parent) where T : EntityBehaviour
        {
            return CreateEntity<T>(position, rotation, parent, false);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation using an optional object pool.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="pooling"><c>true</c> to allow the use of an object pool if it exists for the prefab.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public T CreateEntity<T>(Vector3 position, Quaternion rotation, bool pooling) where T : EntityBehaviour
        {
            return CreateEntity<T>(position, rotation, null, pooling);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation using the parent's spatial coordinates and an optional object pool.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <param name="pooling"><c>true</c> to allow the use of an object pool if it exists for the prefab.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public virtual T CreateEntity<T>(Vector3 position, Quaternion rotation, Transform parent, bool pooling) where T : EntityBehaviour
        {
            T entityBehaviour;

            if (prefab)
            {
                // The generator returns the pooled or new object as EntityBehaviour; GetComponent
                // then fetches the requested subtype, which is null if the prefab does not carry
                // T.
                var objectIndex = GameObjectGenerator.Create<EntityBehaviour>(prefab, position, rotation, parent, pooling);
                entityBehaviour = objectIndex.GetComponent<T>();
            }
            else {
                // GenerateEntity already calls Initialize and SetSpawnFlag, so they are only
                // called below for prefab instances.
                entityBehaviour = GenerateEntity<T>(position, rotation, parent);
            }

            if (prefab) {
                // Configure Entity
                entityBehaviour.Initialize(this);

                // Initialize runs before the spawn flag is set here, whereas GenerateEntity sets the
                // flag first.
                entityBehaviour.SetSpawnFlag(true);
            }

            return entityBehaviour;
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation using the parent's spatial coordinates.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="name">The <see cref="Object"/> name value to set in Unity.</param>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public virtual T CreateEntity<T>(string name, Vector3 position, Quaternion rotation, Transform parent) where T : EntityBehaviour
        {
            T entityObject;

            if (prefab) {
                // Unlike the unnamed overload, this path does not call Initialize or SetSpawnFlag
                // on prefab instances, and the cast yields null when the instance is not a T.
                entityObject = GameObjectGenerator.Create<EntityBehaviour>(prefab, name, position, rotation, parent, false) as T;
            }
            else {
                // The name parameter is ignored here; the GameObject takes the asset name instead.
                entityObject = GenerateEntity<T>(position, rotation, parent);
            }

            return entityObject;
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from the source prefab at a position and rotation using the parent's spatial coordinates and an optional object pool.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="name">The <see cref="Object"/> name value to set in Unity.</param>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <param name="pooling"><c>true</c> to allow the use of an object pool if it exists for the prefab.</param>
        /// <returns>A new entity object instantiated from the source prefab.</returns>
        public virtual T CreateEntity<T>(string name, Vector3 position, Quaternion rotation, Transform parent, bool pooling) where T : EntityBehaviour
        {
            T entityObject;

            if (prefab)
            {
                // Same as the overload above but with pooling; Initialize and SetSpawnFlag are not
                // called on prefab instances.
                entityObject = (GameObjectGenerator.Create<EntityBehaviour>(prefab, name, position, rotation, parent, pooling) as T);
            }
            else {
                entityObject = GenerateEntity<T>(position, rotation, parent);
            }

            return entityObject;
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityBehaviour"/> from this config object.
        /// </summary>
        /// <typeparam name="T">The <see cref="EntityBehaviour"/> type to create.</typeparam>
        /// <param name="position">The local position coordinates of the entity.</param>
        /// <param name="rotation">The local rotation values of the entity.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the entity.</param>
        /// <returns>A new entity object created from this config.</returns>
        protected virtual T GenerateEntity<T>(Vector3 position, Quaternion rotation, Transform parent) where T : EntityBehaviour
        {
            // Adding T as a component at construction lets GetComponent below find it; the object
            // is named after the asset.
            GameObject newObject = new GameObject(base.name, typeof(T));

            T entityObject = newObject.GetComponent<T>();
            Transform objectTransform = newObject.GetComponent<Transform>();

            objectTransform.SetPositionAndRotation(position, rotation);
            // SetParent keeps world position by default, so the position and rotation given are
            // applied in world space, not relative to the parent.
            objectTransform.SetParent(parent);

            entityObject.SetSpawnFlag(true);
            entityObject.Initialize(this);

            return entityObject;
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityModel"/> from the source model object.
        /// </summary>
        /// <param name="model">The Unity object to use as a prefab.</param>
        /// <param name="position">The local position coordinates of the model.</param>
        /// <param name="rotation">The local rotation values of the model.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the model.</param>
        /// <returns>A new entity object instantiated from the source model.</returns>
        public EntityModel CreateModel(EntityModel model, Vector3 position, Quaternion rotation, Transform parent)
        {
            // A missing model yields null instead of an exception, so callers must check the
            // result.
            if (!model)
                return null;

            return Object.Instantiate(model, position, rotation, parent);
        }

        /// <summary>
        /// Creates a new entity object <see cref="EntityModel"/> from the source model object.
        /// </summary>
        /// <param name="model">The Unity object to use as a prefab.</param>
        /// <param name="position">The local position coordinates of the model.</param>
        /// <param name="rotation">The local rotation values of the model.</param>
        /// <param name="scale">The local scale value of the model.</param>
        /// <param name="parent">The Unity object to use for spatial coordinates of the model.</param>
        /// <returns>A new entity object instantiated from the source model with a specific scale.</returns>
        public EntityModel CreateModel(EntityModel model, Vector3 position, Quaternion rotation, float scale, Transform parent)
        {
            if (!model)
                return null;

            // Instantiated without a parent so that the scale set below is local to the parent
            // after attaching.
            EntityModel modelPrefab = Object.Instantiate(model, position, rotation);
            Transform modelTransform = modelPrefab.GetComponent<Transform>();

            modelTransform.SetParent(parent);
            // A uniform scale; for example, a scale of 2 gives localScale (2, 2, 2).
            modelTransform.localScale = Vector3.one * scale;

            return modelPrefab;
        }
    }
}
