/*
 * Pairs a health condition with the Color that goes with it.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public struct EntityHealthConditionInfo
    {
        public EntityHealthCondition condition;
        public Color color;

        public EntityHealthConditionInfo(EntityHealthCondition condition, Color color)
        {
            this.condition = condition;
            this.color = color;
        }
    }
}
