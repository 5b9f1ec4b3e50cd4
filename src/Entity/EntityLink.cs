/*
 * Component that holds a reference to one entity and saves and restores it through the save
 * system. The saved data is the target's save id plus the wanted active state. On load the target
 * is found by that id and relinked, and the state is pushed onto it. While linked, the link
 * listens for the entity's destroy event and clears itself when it fires. OnSetEntity and
 * OnClearEntity report changes of the linked entity. SetEntityActive stores the state even with no
 * entity, so whichever entity is linked later takes it.
 */
using System;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityLink : MonoBehaviour, ISaveComponent
    {
        /// <summary>
        /// Raised after a non-null entity is linked and its destroy event is subscribed.
        /// </summary>
        public Action<EntityBehaviour> OnSetEntity;
        /// <summary>
        /// Raised while the old entity is still referenced, just before the reference is dropped.
        /// </summary>
        public Action<EntityBehaviour> OnClearEntity;

        [SerializeField] protected EntityBehaviour entityBehaviour;
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 1);
        private const string loadId = "entity_link";

        /// <summary>
        /// Saved record. When the entity has no save id, a default id is written in its place.
        /// </summary>
        private struct StateData
        {
            public SaveObjectId targetId;
            public bool isEntityActive;
            public bool wasEntitySetActive;
        }
        
        public bool HasEntity { get; private set; }

        /// <summary>
        /// The wanted active state for the linked entity. It only takes effect once
        /// WasEntitySetActive is true.
        /// </summary>
        protected bool IsEntityActive { get; set; }
        /// <summary>
        /// Marks that the active state was set by SetEntityActive or by a load. Until then
        /// SetEntity leaves the entity's own active state alone.
        /// </summary>
        protected bool WasEntitySetActive { get; set; }

        public EntityBehaviour EntityBehaviour => entityBehaviour;
        
        /// ///////////////////
        /// // SAVING
        /// /////////
        
        public bool ShouldSave => HasEntity;
        public string LoadID => loadId;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;       
        
        public object SaveData()
        {
            StateData state = new StateData();
            // The Unity null check also treats a destroyed entity as absent.
            if (entityBehaviour && SaveLoadManager.TryGetGameObjectSaveId(entityBehaviour.gameObject, out SaveObjectId saveId))
            {
                state.targetId = saveId;
            }
            else state.targetId = new SaveObjectId();
            state.isEntityActive = IsEntityActive;
            state.wasEntitySetActive = WasEntitySetActive;
            return state;
        }

        public void LoadData(object dataIn)
        {
            // Data of any other type is ignored, and the link keeps its current state.
            if (dataIn is StateData state)
            {
                // Restored first, so an entity that is not found now but linked later (such as a
                // respawn) still takes the saved state; a state never set keeps its default.
                if (state.wasEntitySetActive)
                {
                    IsEntityActive = state.isEntityActive;
                    WasEntitySetActive = true;
                }
                // If the saved state was never set, IsEntityActive keeps its Awake default. The
                // explicit SetActive below then still applies it, because SetEntity only does so
                // when WasEntitySetActive is true.
                if (SaveLoadManager.TryFindGameObject(state.targetId, out GameObject targetGO) && targetGO.TryGetComponent(out EntityBehaviour entity))
                {
                    SetEntity(entity);
                    // The entity takes the saved active state rather than its scene default.
                    entity.gameObject.SetActive(IsEntityActive);
                    if (!IsEntityActive)
                    {
                        // Hook for subclasses to handle whatever is attached to a hidden entity.
                        // The base version does nothing.
                        DisableEntityAttachments();
                    }
                    // From here on, later SetEntity calls push this state to any newly linked
                    // entity.
                    WasEntitySetActive = true;
                }
                else HasEntity = false;
            }
        }
        
        /// ///////////////////
        /// // EVENTS
        /// /////////
        
        private void Awake()
        {
            // The Unity object-to-bool conversion is true only for a live, inspector-assigned
            // entity.
            HasEntity = entityBehaviour;
            // Keeps a state already set by SetEntityActive or a load. Otherwise the entity
            // defaults to active.
            if (!WasEntitySetActive)
            {
                IsEntityActive = true;
            }
            // Registers as logic save data on this game object. OnDestroy removes the
            // registration.
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }
        
        /// ///////////////////
        /// // ACCESSORS
        /// /////////
        
        public bool TryGetEntity(out EntityBehaviour entity)
        {
            // Relies on the cached HasEntity flag rather than a fresh null check on the reference.
            bool result = false;
            if (HasEntity)
            {
                entity = entityBehaviour;
                result = true;
            }
            else entity = null;
            return result;
        }        
        
        /// ///////////////////
        /// // METHODS
        /// /////////
        
        public void SetEntity(EntityBehaviour entity)
        {
            // Switching to a different entity first unsubscribes from the old one and raises
            // OnClearEntity for it.
            if (HasEntity && entityBehaviour != entity)
            {
                ClearEntity();
            }
            entityBehaviour = entity;
            // HasEntity follows the Unity null check. Passing null or a destroyed object therefore
            // leaves the link empty and raises no OnSetEntity.
            HasEntity = entity;
            if (HasEntity)
            {
                entity.OnEntityDestroy += OnEntityDestroyedEvent;
                OnSetEntity?.Invoke(entity);
                
                // Only a state set explicitly or by a load is pushed to the new entity.
                if (WasEntitySetActive)
                {
                    entity.gameObject.SetActive(IsEntityActive);
                }
            }
        }

        /// <summary>
        /// Records the state even when nothing is linked, so the next linked entity takes it.
        /// </summary>
        public void SetEntityActive(bool active)
        {
            IsEntityActive = active;
            WasEntitySetActive = true;
            if (HasEntity)
            {
                entityBehaviour.gameObject.SetActive(active);
            }
        }
        
        public virtual void WakeEntity() { }
        
        protected virtual void DisableEntityAttachments() { }

        /// <summary>
        /// With a health component, the kill goes through that component. Otherwise the entity
        /// object is only deactivated. Does nothing when no entity is linked.
        /// </summary>
        public virtual void KillEntity()
        {
            if (!HasEntity) return;
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
            {
                health.Kill();
            }
            else entityBehaviour.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Uses the same routing as KillEntity. Without health, the entity is deactivated when dead
        /// is true and activated when it is false.
        /// </summary>
        public virtual void SetDead(bool value)
        {
            if (!HasEntity) return;
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
            {
                health.SetDead(value, true, true, true);
            }
            else entityBehaviour.gameObject.SetActive(!value);
        }

        /// <summary>
        /// Unsubscribing and the event happen only while linked. The reference and the flag are
        /// reset in every case.
        /// </summary>
        public void ClearEntity()
        {
            if (HasEntity)
            {
                entityBehaviour.OnEntityDestroy -= OnEntityDestroyedEvent;
                OnClearEntity?.Invoke(entityBehaviour);
            }
            entityBehaviour = null;
            HasEntity = false;
        }

        private void OnDestroy()
        {
            // Clears first so the entity stops calling back into this link, then unregisters from
            // saving.
            ClearEntity();
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
        
        /// ///////////////////
        /// // EVENTS
        /// /////////

        private void OnEntityDestroyedEvent(EntityBehaviour entityBehaviour)
        {
            // The parameter shadows the field but is not used. The link simply drops whatever it
            // holds.
            ClearEntity();
        }
    }
}
