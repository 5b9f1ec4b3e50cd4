/*
 * Gathers the AI entities reported by its entity links into one faction-tagged group and relays
 * their health events. Each link's OnSetEntity feeds AddEntity, which subscribes to the entity's
 * EntityHealth and raises OnEntityAdded, then OnGroupModified. A kill event comes back through
 * RemoveEntity, which raises OnEntityRemoved, then OnGroupModified. Damage to any member is raised
 * again as OnEntityTakeDamage.
 */
using System;
using System.Collections.Generic;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public class AICritterGroup : GameLoopComponent
    {
        [SerializeField] private AIEntityLink[] entityLinks;
        [SerializeField] private AIFaction groupFaction;
        
        private List<AIEntity> aiEntities;

        [HideInInspector] public Action<DamageEventInfo> OnEntityTakeDamage;
        
        [HideInInspector] public Action<AIEntity> OnEntityAdded;
        [HideInInspector] public Action<AIEntity> OnEntityRemoved;
        [HideInInspector] public Action OnGroupModified;
        
        public bool HasEntities => aiEntities.Count > 0;
        public List<AIEntity> Entities => aiEntities;
        public AIFaction Faction => groupFaction;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            // The list is sized to the link count only as a capacity hint. It must exist before
            // any link reports an entity, because AddEntity reads it.
            aiEntities = new List<AIEntity>(entityLinks.Length);
        }
        
        private void Start()
        {
            CreateEvents();
        }

        private void CreateEvents()
        {
            for (int i = 0; i < entityLinks.Length; i++)
            {
                entityLinks[i].OnSetEntity += OnSetEntity;
            }   
        }
        
        /// <summary>
        /// Entities that are not AIEntity are ignored, so non-AI entities on a link never join the
        /// group.
        /// </summary>
        public void OnSetEntity(EntityBehaviour entity)
        {
            if (entity is AIEntity ai)
            {
                AddEntity(ai);
            }
        }

        private void AddEntity(AIEntity ai)
        {
            // The Contains check turns repeated reports of the same entity into a no-op, so its
            // health events are subscribed only once.
            if (!aiEntities.Contains(ai))
            {
                aiEntities.Add(ai);

                if (ai.TryGetComponent(out EntityHealth entityHealth))
                {
                    entityHealth.OnEntityKilled += OnChildEntityKilled;
                    entityHealth.OnTakeDamage += OnChildEntityTakeDamage;
                }
                
                OnEntityAdded.Invoke(ai);
                OnGroupModified.Invoke();
            }
        }
        
        private void RemoveEntity(AIEntity ai)
        {
            if (aiEntities.Contains(ai))
            {
                aiEntities.Remove(ai);

                if (ai.TryGetComponent(out EntityHealth entityHealth))
                {
                    entityHealth.OnEntityKilled -= OnChildEntityKilled;
                }
                
                OnEntityRemoved.Invoke(ai);
                OnGroupModified.Invoke();
            }
        }
        
        /// <summary>
        /// Raised by a member's EntityHealth on death. It drops the killed entity so HasEntities
        /// and Entities no longer include it.
        /// </summary>
        private void OnChildEntityKilled(EntityBehaviour entity)
        {
            if (entity is AIEntity ai)
            {
                RemoveEntity(ai);
            }
        }

        private void OnChildEntityTakeDamage(DamageEventInfo damageInfo)
        {
            OnEntityTakeDamage.Invoke(damageInfo);
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (aiEntities.Count > 0)
            {
                for (int i = 0; i < aiEntities.Count; i++)
                {
                    // The null check skips members already destroyed before this group, since
                    // Unity's overloaded null comparison is true for them.
                    if (aiEntities[i] != null && aiEntities[i].TryGetComponent(out EntityHealth health))
                    {
                        health.OnEntityKilled -= OnChildEntityKilled;
                    }
                }
            }
        }
    }
}
