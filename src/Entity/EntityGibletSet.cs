/*
 * Asset listing giblet entities, each paired with the bone attachment settings it uses.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "GibletSet", menuName = "Entity/Giblet Set")]
    public class EntityGibletSet : ScriptableObject
    {
        [Serializable]
        public class GibletEntry
        {
            public EntityConfig entity;
            public EntityBoneAttachParams attachment;
        }
        
        [SerializeField] private GibletEntry[] giblets;

        public int GibletCount => giblets.Length;
        public GibletEntry[] Giblets => giblets;

        /// <summary>
        /// The base set has no bone links and allocates a new empty array on every call. Subclasses
        /// may override this.
        /// </summary>
        public virtual EntityBoneLink[] GetBoneLinks() => new EntityBoneLink[0];
    }
}
