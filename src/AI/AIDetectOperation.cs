/*
 * Describes one flag change on a detection record for a target; AIDetectInfo.ApplyOperation reads
 * its fields, and SetParameters fills them from inspector-set params.
 */
using UnityEngine;

namespace Elnevel.AI
{
    public class AIDetectOperation
    {
        public GameObject target;
        public AIDetectModifierFlags modifierFlags;
        public AIDetectSenseFlags senseFlags;
        public AISenseOperationFlags operationType;
        public bool clearHintPositions;

        public AIDetectOperation(GameObject target)
        {
            this.target = target;
        }

        /// <summary>
        /// True if any requested bit is set, unlike the all-bits test in AIDetectInfo.
        /// </summary>
        public bool HasModifierFlag(AIDetectModifierFlags flags)
        {
            return (modifierFlags & flags) != AIDetectModifierFlags.None; 
        }

        public void SetParameters(AIDetectOperationParams detectParams)
        {
            modifierFlags = detectParams.ModifierFlags;
            senseFlags = detectParams.SenseFlags;
            operationType = detectParams.OperationType;
        }
    }
}
