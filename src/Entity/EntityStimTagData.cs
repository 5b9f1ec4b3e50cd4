/*
 * Holds, for one tag on a receiver, the game objects that applied it. A hash set answers
 * membership checks in constant time. A list with the same members keeps add order for indexed
 * reads. Every mutator updates both so they stay equal, and adding a present object or removing an
 * absent one does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityStimTagData
    {
        public EntityStimTag tag;

        private readonly HashSet<GameObject> instigatorHash;
        private readonly List<GameObject> instigatorList;

        public EntityStimTagData(EntityStimTag tag)
        {
            this.tag = tag;
            this.instigatorHash = new HashSet<GameObject>();
            this.instigatorList = new List<GameObject>();
        }

        /// <summary>
        /// Starts with one instigator, which is how a receiver creates the record the first time a
        /// tag is added.
        /// </summary>
        public EntityStimTagData(EntityStimTag tag, GameObject instigator)
        {
            this.tag = tag;
            this.instigatorHash = new HashSet<GameObject>();
            this.instigatorList = new List<GameObject>();

            instigatorHash.Add(instigator);
            instigatorList.Add(instigator);
        }

        public int InstigatorCount { get { return instigatorList.Count; } }

        public void AddInstigator(GameObject instigator)
        {
            if (!instigatorHash.Contains(instigator))
            {
                instigatorHash.Add(instigator);
                instigatorList.Add(instigator);
            }
        }

        /// <summary>
        /// Indexes follow add order, and an out-of-range index throws as List does.
        /// </summary>
        public GameObject GetInstigator(int index)
        {
            return instigatorList[index];
        }

        public bool HasInstigator(GameObject instigator)
        {
            return instigatorHash.Contains(instigator);
        }

        /// <summary>
        /// After a removal, later list entries shift down by one, so indexes taken before it may
        /// point to different objects.
        /// </summary>
        public void RemoveInstigator(GameObject instigator)
        {
            if (instigatorHash.Contains(instigator))
            {
                instigatorHash.Remove(instigator);
                instigatorList.Remove(instigator);
            }
        }

        /// <summary>
        /// Leaves the tag field set, so the record remains usable with InstigatorCount at 0.
        /// </summary>
        public void ClearData()
        {
            instigatorHash.Clear();
            instigatorList.Clear();
        }
    }
}
