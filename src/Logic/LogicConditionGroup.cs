/*
 * Combines child conditions with And or Or, stopping at the first child that decides the outcome,
 * and passes the final value through the inherited invert flag.
 */
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel.Logic
{
    public class LogicConditionGroup : LogicCondition
    {
        [Header("Conditions")]
        [SerializeField] private LogicBooleanOperation conditionOperation = LogicBooleanOperation.And;
        [SerializeField] private LogicCondition[] conditions = null;

        public override bool GetResult()
        {
            // The seed is the identity of the operation, so an empty list yields true for And and
            // false for any other operation, before inversion.
            bool result = (conditionOperation == LogicBooleanOperation.And ? true : false);

            int conditionLength = conditions.Length;
            if (conditionLength > 0)
            {
                for (int i = 0; i < conditionLength; i++)
                {
                    LogicCondition condition = conditions[i];
                    if (target != null)
                    {
                        // Passing the group's target overwrites each child's own target field
                        // before that child evaluates.
                        result = condition.GetResult(target);
                    }
                    else
                    {
                        result = condition.GetResult();
                    }
                    switch (conditionOperation)
                    {
                        case LogicBooleanOperation.And:
                            if (result == false)
                            {
                                return GetResult(false);
                            }
                            break;
                        case LogicBooleanOperation.Or:
                            if (result == true)
                            {
                                return GetResult(true);
                            }
                            continue;
                    }
                }
            }
            // Reached when no child decided early, so result holds the last child's value: And
            // over (true, true) gives true, Or over (false, false) gives false, inverted if set.
            return GetResult(result);
        }
    }
}
