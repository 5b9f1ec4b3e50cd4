/*
 * Evaluates child conditions with And or Or, stopping at the first child that decides the outcome.
 * Children are evaluated without this gate's target, and the inherited invert flag is not
 * consulted.
 */
using UnityEngine;

namespace Elnevel.Logic
{
    public class LogicGate : LogicCondition, ILogicResult
    {
        [SerializeField] private LogicBooleanOperation operation;
        [SerializeField] private LogicCondition[] conditions = null;

        public override bool GetResult()
        {
            // An empty list yields false for every operation, and no operation other than And or
            // Or can return true.
            if (conditions.Length > 0)
            {
                foreach (LogicCondition i in conditions)
                {
                    if (i.GetResult() == true)
                    {
                        if (operation == LogicBooleanOperation.Or)
                        {
                            return true;
                        }
                    }
                    else if (operation == LogicBooleanOperation.And)
                    {
                        return false;
                    }
                }
                // Reached when no condition decided, so And over all-true conditions returns true
                // and Or over all-false ones returns false.
                return operation == LogicBooleanOperation.And;
            }
            return false;
        }
    }
}
