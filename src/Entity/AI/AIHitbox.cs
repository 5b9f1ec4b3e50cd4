/*
 * Hitbox for AI entities that exposes an inspector flinch flag read-only and narrows the base
 * owner to AIEntity, giving null when the owner is another entity type.
 */
using UnityEngine;

namespace Elnevel.Entity.AI
{
    public class AIHitbox : EntityHitbox
    {
        [SerializeField] private bool forceFlinch;

        public bool ForceFlinch
        {
            get
            {
                return forceFlinch;
            }            
        }

        public AIEntity Owner
        {
            get { return base.Owner as AIEntity; }
        }

        public void SetOwner(AIEntity owner, int hitboxIndex)
        {
            base.SetOwner(owner, hitboxIndex);
        }
    }
}
