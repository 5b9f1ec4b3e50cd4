/*
 * Carries the inspector data for a combat-state interrupt: a projectile config, a bone attachment,
 * and an optional cook time with its toggle, all exposed through read-only properties.
 */
using Elnevel.Entity;
using Elnevel.Entity.Weapons;
using UnityEngine;

namespace Elnevel.AI
{
    [System.Serializable]
    public class AICombatStateInterruptEvent
    {
        [SerializeField]
        private ProjectileConfig projectile;
        [SerializeField]
        private EntityBoneAttachParams attachment;
        [Header("Cooking")]
        [SerializeField]
        private bool applyCookTime;
        [SerializeField]
        private float cookTime;

        public ProjectileConfig Projectile => projectile;
        public EntityBoneAttachParams Attachment => attachment;
        public bool ApplyCookTime => applyCookTime;
        public float CookTime => cookTime;
    }
}
