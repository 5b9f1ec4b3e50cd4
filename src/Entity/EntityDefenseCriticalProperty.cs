/*
 * A critical-hit rule pairing a critical flag mask with one damage modifier. HasCriticalFlags
 * matches when any bit overlaps, so a None mask on either side never matches.
 */
using System;
using UnityEngine;
using UnityEngine.Pool;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityDefenseCriticalProperty
    {

        [SerializeField]
        [EnumMask]
        private DamageCriticalFlags criticalFlags;

        [SerializeField]
        private EntityDamageModifierProperty modifier;

        public EntityDamageModifierProperty Modifier
        {
            get { return modifier; }
        }

        public bool HasCriticalFlags(DamageCriticalFlags flags)
        {
            return (criticalFlags & flags) != 0;
        }
    }
}
