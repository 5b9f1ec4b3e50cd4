/*
 * Trigger volume that tracks entities on the included layers while they are inside it. When one
 * enters, the volume registers itself with the entity's model, and it unregisters when the entity
 * leaves. The tracking collections are created lazily on the first trigger event that passes the
 * layer check. Clear unregisters from every tracked entity and empties both collections.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel
{
    public class VisibilityVolume : MonoBehaviour
    {
        [SerializeField]
        private LayerMask includeLayers = LayerHelper.CreateMask((int)LayerHelper.Player, (int)LayerHelper.AI);

        [SerializeField]
        private VisibilityModifier modifier = new VisibilityModifier(0.0f, 1.0f);

        /// <summary>
        /// The list keeps entities in order so Clear can walk it. The hash set gives a fast
        /// duplicate check, so repeated enter events register an entity only once.
        /// </summary>
        private List<EntityBehaviour> entityList;
        private HashSet<EntityBehaviour> entityHash;

        public VisibilityModifier Modifier => modifier;

        private bool HasInitialized { get; set; }

        private void Initialize()
        {
            entityList = new List<EntityBehaviour>();
            entityHash = new HashSet<EntityBehaviour>();

            HasInitialized = true;
        }

        private void AddEntity(EntityBehaviour entity)
        {
            if (entityHash.Contains(entity))
            {
                return;
            }

            // An entity without a model is still tracked, so a later exit or Clear handles it the
            // same way.
            if (entity.HasModel)
            {
                entity.Model.AddVisibilityVolume(this);
            }

            entityList.Add(entity);
            entityHash.Add(entity);
        }

        private void RemoveEntity(EntityBehaviour entity)
        {
            // The model is told to remove this volume even when the entity was never added.
            // Removing an absent entity from the list or set changes nothing.
            if (entity.HasModel)
            {
                entity.Model.RemoveVisibilityVolume(this);
            }

            entityList.Remove(entity);
            entityHash.Remove(entity);
        }

        public void Clear()
        {
            // Before any trigger event the collections do not exist yet, so there is nothing to
            // clear.
            if (!HasInitialized)
            {
                return;
            }

            // Walks backward so RemoveAt never shifts entries that have not been visited yet.
            for (int i = entityList.Count - 1; i >= 0; i--)
            {
                EntityBehaviour entity = entityList[i];

                if (entity.HasModel)
                {
                    entity.Model.RemoveVisibilityVolume(this);
                }

                entityList.RemoveAt(i);
            }

            entityList.Clear();
            entityHash.Clear();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!LayerHelper.Contains(includeLayers, other.gameObject))
            {
                return;
            }

            // Created lazily here, so an exit that arrives before any enter still has collections
            // to work on.
            if (!HasInitialized)
            {
                Initialize();
            }

            if (other.TryFindEntity(out EntityBehaviour entity))
            {
                AddEntity(entity);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!LayerHelper.Contains(includeLayers, other.gameObject))
            {
                return;
            }

            if (!HasInitialized)
            {
                Initialize();
            }

            if (other.TryFindEntity(out EntityBehaviour entity))
            {
                RemoveEntity(entity);
            }
        }
    }
}
