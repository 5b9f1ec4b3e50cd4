/*
 * Bundles the inputs for one combat selection: the constructor fixes the instigator, cooldown
 * handler and AI list, and sets the filter fields to open defaults (All sizes and types, no path
 * flags, not enraged, zero time).
 */
using Elnevel.Entity;
using System.Collections.Generic;

namespace Elnevel.AI
{
    public struct AICombatSelectorParams
    {
        public AIEntity instigator;
        public AITargetSize targetSize;
        public AITargetTypes targetType;
        public TimerGroupHandler cooldownHandler;
        public AIMotionPathableFlags pathableFlags;
        public bool isEnraged;
        public float timeSinceCombatStart;
        public List<AIEntity> aiList;

        public AICombatSelectorParams(AIEntity instigator, TimerGroupHandler cooldownHandler, List<AIEntity> aiList)
        {
            this.instigator = instigator;
            this.cooldownHandler = cooldownHandler;
            this.aiList = aiList;
            this.targetSize = AITargetSize.All;
            this.targetType = AITargetTypes.All;
            this.pathableFlags = AIMotionPathableFlags.None;
            this.isEnraged = false;
            this.timeSinceCombatStart = 0.0f;
        }

        /// <summary>
        /// Restores only the per-query fields to the constructor defaults and keeps the three
        /// references; as this is a struct, calling it on a copy leaves the original unchanged.
        /// </summary>
        public void ResetData()
        {
            this.targetSize = AITargetSize.All;
            this.targetType = AITargetTypes.All;
            this.pathableFlags = AIMotionPathableFlags.None;
            this.isEnraged = false;
            this.timeSinceCombatStart = 0.0f;
        }
    }
}
