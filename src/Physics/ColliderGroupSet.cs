/*
 * Keeps a set of distinct colliders gathered from groups, where a group id is a caller-chosen int,
 * such as a GameObject's instance ID in the GameObject overloads. colliderCountDict counts how
 * many group entries hold each collider, and a collider stays in colliderList until that count
 * falls to zero, so one collider can belong to several groups without being listed twice. Adds
 * raise the count and extend a group list; removes lower the count and drop empty groups.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Physics
{
    public class ColliderGroupSet
    {
        /// <summary>
        /// Distinct colliders in first-added order; Colliders hands out this same list, not a copy.
        /// </summary>
        private readonly List<Collider> colliderList;
        /// <summary>
        /// A collider is a key here exactly while it is in colliderList, with a count of at least
        /// 1.
        /// </summary>
        private readonly Dictionary<Collider, int> colliderCountDict;
        /// <summary>
        /// A group list can hold the same collider more than once if it was added more than once.
        /// </summary>
        private readonly Dictionary<int, List<Collider>> colliderGroupDict;

        public ColliderGroupSet()
        {
            colliderList = new List<Collider>();
            colliderCountDict = new Dictionary<Collider, int>();
            colliderGroupDict = new Dictionary<int, List<Collider>>();
        }

        public int Count => colliderList.Count;
        public List<Collider> Colliders => colliderList;

        public void AddCollider(GameObject gameObject, Collider collider) =>
            AddCollider(gameObject.GetInstanceID(), collider);

        /// <summary>
        /// Example: adding C to groups 1 and 2 gives C a count of 2 and one entry in colliderList;
        /// adding C to group 1 again makes the count 3 and puts C in group 1's list twice.
        /// </summary>
        public void AddCollider(int groupId, Collider collider)
        {
            if (colliderCountDict.TryGetValue(collider, out int count))
            {
                count++;
                colliderCountDict[collider] = count;
            }
            else
            {
                colliderCountDict.Add(collider, 1);
                colliderList.Add(collider);
            }
            if (colliderGroupDict.TryGetValue(groupId, out List<Collider> colliderGroup))
            {
                colliderGroup.Add(collider);
                colliderGroupDict[groupId] = colliderGroup;
            }
            else
            {
                colliderGroup = new List<Collider>()
                {
                    collider
                };
                colliderGroupDict.Add(groupId, colliderGroup);
            }
        }

        public void SetColliders(GameObject gameObject, Collider[] colliders) =>
            SetColliders(gameObject.GetInstanceID(), colliders);

        /// <summary>
        /// Releases the group's old colliders before counting the new ones, so a collider present
        /// in both the old and new arrays ends with the same count. An empty array leaves the group
        /// absent.
        /// </summary>
        public void SetColliders(int groupId, Collider[] colliders)
        {
            RemoveGroup(groupId);

            int colliderCount = colliders.Length;
            if (colliderCount > 0)
            {
                List<Collider> colliderGroup = new List<Collider>();
                for (int i = 0; i < colliderCount; i++)
                {
                    Collider collider = colliders[i];
                    if (colliderCountDict.TryGetValue(collider, out int count))
                    {
                        count++;
                        colliderCountDict[collider] = count;
                    }
                    else
                    {
                        colliderCountDict.Add(collider, 1);
                        colliderList.Add(collider);
                    }
                    colliderGroup.Add(collider);
                }
                colliderGroupDict.Add(groupId, colliderGroup);
            }
        }

        public void RemoveCollider(GameObject gameObject, Collider collider) =>
            RemoveCollider(gameObject.GetInstanceID(), collider);

        /// <summary>
        /// List.Remove drops only the first matching entry in the group; the group itself is
        /// removed once its list is empty.
        /// </summary>
        public void RemoveCollider(int groupId, Collider collider)
        {
            if (colliderCountDict.TryGetValue(collider, out int count))
            {
                count--;
                if (count > 0)
                {
                    colliderCountDict[collider] = count;
                }
                else
                {
                    colliderList.Remove(collider);
                    colliderCountDict.Remove(collider);
                }
            }
            if (colliderGroupDict.TryGetValue(groupId, out List<Collider> colliderGroup))
            {
                colliderGroup.Remove(collider);
                if (colliderGroup.Count > 0)
                {
                    colliderGroupDict[groupId] = colliderGroup;
                }
                else
                {
                    colliderGroupDict.Remove(groupId);
                }
            }
        }

        public bool ContainsGameObject(GameObject gameObject) =>
            ContainsGroupId(gameObject.GetInstanceID());

        public bool ContainsGroupId(int groupId)
        {
            return colliderGroupDict.ContainsKey(groupId);
        }

        public bool TryGetColliderGroup(GameObject gameObject, out List<Collider> colliderGroup) =>
            TryGetColliderGroup(gameObject.GetInstanceID(), out colliderGroup);

        public bool TryGetColliderGroup(int groupId, out List<Collider> colliderGroup) =>
            colliderGroupDict.TryGetValue(groupId, out colliderGroup);

        public void RemoveGroup(GameObject gameObject) => RemoveGroup(gameObject.GetInstanceID());

        /// <summary>
        /// Decrements once per entry in the group. Example: C in groups 1 and 2 has count 2;
        /// RemoveGroup(1) leaves count 1, so C stays in Colliders.
        /// </summary>
        public void RemoveGroup(int groupId)
        {
            if (colliderGroupDict.TryGetValue(groupId, out List<Collider> colliderGroup))
            {
                int count = colliderGroup.Count;
                for (int i = 0; i < count; i++)
                {
                    Collider collider = colliderGroup[i];
                    if (colliderCountDict.TryGetValue(collider, out int colliderCount))
                    {
                        colliderCount--;
                        if (colliderCount > 0)
                        {
                            colliderCountDict[collider] = colliderCount;
                        }
                        else
                        {
                            colliderList.Remove(collider);
                            colliderCountDict.Remove(collider);
                        }
                    }
                }
                colliderGroupDict.Remove(groupId);
            }
        }

        public void Clear()
        {
            colliderList.Clear();
            colliderCountDict.Clear();
            colliderGroupDict.Clear();
        }
    }
}
