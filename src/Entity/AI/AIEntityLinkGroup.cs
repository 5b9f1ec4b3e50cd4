/*
 * Gathers AI entities for a link group into a caller's list. It takes them first from its links
 * and then from an optional search filter, and returns how many it added.
 */
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.Entity.AI
{
    // AI entity list.
    public class AIEntityLinkGroup : EntityLinkGroup
    {
        [SerializeField] private AIFilterGroup findFilter;

        public int TryAddEntityList(List<AIEntity> entityList)
        {
            var length = GroupCount;
            var count = 0;
            if (length > 0)
            {
                for (var i = 0; i < length; i++)
                {
                    var link = GetLink<AIEntityLink>(i);

                    // Null links and links without an entity are skipped; the list is appended to
                    // and never cleared.
                    if (link && link.HasEntity)
                    {
                        entityList.Add(link.AIEntity);
                        count++;
                    }
                }
            }

            if (findFilter)
            {
                count += findFilter.FindList(gameObject, transform.position, entityList);
            }
            return count;
        }
    }
}
