/*
 * Keeps a list of AI entities as a group, filled from entities directly or through their links,
 * with index-based lookup and removal.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIGroup
    {
        private List<AIEntity> memberList;


        /// <summary>
        /// The array is copied as given, so any duplicates in it are kept; only AddMember filters
        /// them out.
        /// </summary>
        public AIGroup(AIEntity[] ai)
        {
            memberList = new List<AIEntity>(ai);
        }

        /// <summary>
        /// Goes through AddMember, so links without an entity are skipped and repeated entities are
        /// stored once.
        /// </summary>
        public AIGroup(AIEntityLink[] aiLinks)
        {
            memberList = new List<AIEntity>();

            int linkCount = aiLinks.Length;
            for (int i = 0; i < linkCount; i++)
                AddMember(aiLinks[i]);
        }


        public void AddMember(AIEntity ai)
        {
            if (!memberList.Contains(ai))
                memberList.Add(ai);
        }

        public void AddMember(AIEntityLink aiLink)
        {
            if (aiLink.AIEntity)
                AddMember(aiLink.AIEntity);
        }

        /// <summary>
        /// Out-of-range indexes, negative ones included, yield null and false rather than throwing.
        /// </summary>
        public bool TryGetMember(int index, out AIEntity ai)
        {
            if (index >= 0 && index < memberList.Count)
            {
                ai = memberList[index];
                return true;
            }

            ai = null;
            return false;
        }

        public void RemoveMember(AIEntity ai)
        {
            if (memberList.Contains(ai))
                memberList.Remove(ai);
        }

        public void RemoveMember(AIEntityLink aiLink)
        {
            if (aiLink.AIEntity)
                RemoveMember(aiLink.AIEntity);
        }

        public void Clear()
        {
            memberList.Clear();
        }
    }
}
