/*
 * Fixed inspector array of entity links, with lookups by index and a bulk copy of linked entities
 * into a caller's list. The GetLink forms index directly, so an out-of-range index throws. The Try
 * forms return false with null instead. The typed forms also return false when the link or entity
 * is not of the requested type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityLinkGroup : MonoBehaviour
    {
        [SerializeField] private EntityLink[] links;

        public int GroupCount => links.Length;

        public EntityLink GetLink(int index) => links[index];

        public T GetLink<T>(int index) where T : EntityLink => links[index] as T;

        public bool TryGetLink(int index, out EntityLink link)
        {
            int childCount = links.Length;
            // An index of -1 or one equal to Length gives false with null.
            if (childCount > 0 && index >= 0 && index < childCount)
            {
                link = links[index];
                return true;
            }
            link = null;
            return false;
        }
        
        public bool TryGetLink<T>(int index, out T link) where T : EntityLink
        {
            int childCount = links.Length;
            if (childCount > 0 && index >= 0 && index < childCount)
            {
                // "as T" yields null for a link of another subclass, which also makes the result
                // false.
                link = links[index] as T;
                return link != null;
            }
            link = null;
            return false;
        }

        public bool TryGetEntity(int index, out EntityBehaviour entity)
        {
            if (TryGetLink(index, out EntityLink link))
            {
                entity = link.EntityBehaviour;
                // The result is the link's HasEntity flag, not a null check on the returned
                // reference.
                return link.HasEntity;
            }
            entity = null;
            return false;
        }
        
        public bool TryGetEntity<T>(int index, out T entity) where T : EntityBehaviour
        {
            if (TryGetLink(index, out EntityLink link) && link.HasEntity)
            {
                // An entity of another subclass gives null here, so the result is false.
                entity = link.EntityBehaviour as T;
                return entity != null;
            }
            entity = null;
            return false;
        }

        /// <summary>
        /// Appends to the list without clearing it and returns how many were added. For example, 3
        /// links with 2 linked and valid entities add 2 and return 2.
        /// </summary>
        public int TryAddEntityList(List<EntityBehaviour> entityList)
        {
            int childCount = links.Length;
            int count = 0;
            if (childCount > 0)
            {
                for (int i = 0; i < childCount; i++)
                {
                    EntityLink entityLink = links[i];

                    if (entityLink.HasEntity && IsValidEntity(entityLink.EntityBehaviour))
                    {
                        entityList.Add(entityLink.EntityBehaviour);
                        count++;
                    }
                }
            }
            return count;
        }
        
        /// <summary>
        /// Filter hook for subclasses. The base version accepts every linked entity.
        /// </summary>
        protected virtual bool IsValidEntity(EntityBehaviour entity) => true;
    }
}
