/*
 * A set of stim tags that remembers the order they were added, without tracking instigators. A
 * hash set answers membership checks and a list gives indexed access. Both hold the same tags,
 * because every change either goes through AddStimTag or RemoveStimTag or clears both together.
 */
using System.Collections.Generic;

namespace Elnevel.Entity
{
    public class EntityStimTagGroup
    {
        private List<EntityStimTag> tagList;
        private HashSet<EntityStimTag> tagSet;

        public EntityStimTagGroup()
        {
            tagList = new List<EntityStimTag>();
            tagSet = new HashSet<EntityStimTag>();
        }

        public int TagCount { get { return tagList.Count; } }

        /// <summary>
        /// Replaces the contents with the other group's tags in that group's order. Passing this
        /// group itself leaves it empty, because the clear runs before the source count is read.
        /// </summary>
        public void SetStimTags(EntityStimTagGroup group)
        {
            tagList.Clear();
            tagSet.Clear();

            int count = group.TagCount;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    AddStimTag(group.GetStimTag(i));
                }
            }
        }

        /// <summary>
        /// Indexes follow add order, and removing a tag shifts later ones down. Removing A from [A,
        /// B, C] leaves B at index 0.
        /// </summary>
        public EntityStimTag GetStimTag(int index)
        {
            return tagList[index];
        }

        public bool HasStimTag(EntityStimTag tag)
        {
            return tagSet.Contains(tag);
        }

        /// <summary>
        /// True when at least one array element is in the group. An empty array gives false.
        /// </summary>
        public bool HasAnyStimTag(EntityStimTag[] tags)
        {
            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (tagSet.Contains(tags[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores duplicates, so adding A twice leaves TagCount at 1.
        /// </summary>
        public void AddStimTag(EntityStimTag tag)
        {
            if (!tagSet.Contains(tag))
            {
                tagSet.Add(tag);
                tagList.Add(tag);
            }
        }

        public void AddStimTags(EntityStimTag[] tags)
        {
            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    AddStimTag(tags[i]);
                }
            }
        }

        /// <summary>
        /// An absent tag is ignored. List.Remove scans the list, so the set check avoids that scan
        /// for tags that are not present.
        /// </summary>
        public void RemoveStimTag(EntityStimTag tag)
        {
            if (tagSet.Contains(tag))
            {
                tagSet.Remove(tag);
                tagList.Remove(tag);
            }
        }

        public void RemoveStimTags(EntityStimTag[] tags)
        {
            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    RemoveStimTag(tags[i]);
                }
            }
        }

        /// <summary>
        /// Empties both collections at once so they stay in step.
        /// </summary>
        public void ClearStimTags()
        {
            tagSet.Clear();
            tagList.Clear();
        }
    }
}
