/*
 * Holds one designer-set stat change that an effect carries: the stat, how it applies, a value
 * range, a damage config and the AI sensory flags to block. EntityStatus reads it through the
 * read-only properties when it ticks and resets effects.
 */
using System;
using UnityEngine;
using Elnevel.AI;

namespace Elnevel.Entity.Effects
{
    [Serializable]
    public class EntityStatModifier
    {
        [SerializeField] private EntityStats stat = default;
        [SerializeField] private EntityStatModifyType modifyType = default;
        /// <summary>
        /// When ValueMax equals ValueMin, EntityStatus uses ValueMin as is. Otherwise it draws a
        /// random float between the two.
        /// </summary>
        [SerializeField] private float valueMin = default;
        [SerializeField] private float valueMax = default;
        [SerializeField] private bool temporary = default;
        [SerializeField] private bool percentage = default;
        [SerializeField] private DamageConfig damageConfig = default;
        
        [Header("AI")]
        [SerializeField] private AISensoryTypeFlags sensoryBlockFlags = default;
        
        public EntityStats Stat => stat;
        public EntityStatModifyType ModifyType => modifyType;
        public float ValueMin => valueMin;
        public float ValueMax => valueMax;
        public bool Temporary => temporary;
        public bool Percentage => percentage;
        public DamageConfig DamageConfig => damageConfig;
        public AISensoryTypeFlags SensoryBlockFlags => sensoryBlockFlags;
    }
}
