/*
 * Groups entity component modifiers and tags them with the beast form stages they apply to.
 * HasStageFlags requires every requested stage bit to be set, and HasAnyStageFlags requires at
 * least one.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [System.Serializable]
    public class EntityBeastFormModeProperty
    {
        [Header("Modifiers")]
        [SerializeField]
        [EnumMask]
        private EntityBeastFormStageFlags stageFlags = EntityBeastFormStageFlags.Enter;
        
        [SerializeField]
        private EntityComponentModifier[] modifiers;

        public int ModifierCount => modifiers.Length;

        public EntityComponentModifier[] Modifiers => modifiers;

        public bool HasStageFlags(EntityBeastFormStageFlags flags)
        {
            bool hasFlags = false;
            // A request of zero returns false in both checks. If the mask holds A but not B,
            // asking for A|B fails here but passes HasAnyStageFlags.
            if(flags != 0)
            {
                hasFlags = (stageFlags & flags) == flags;
            }
            return hasFlags;
        }
        
        public bool HasAnyStageFlags(EntityBeastFormStageFlags flags)
        {
            bool hasFlags = false;
            if(flags != 0)
            {
                hasFlags = (stageFlags & flags) != 0;
            }
            return hasFlags;
        }

        public EntityComponentModifier GetModifier(int index)
        {
            return modifiers[index];
        }
    }
}
