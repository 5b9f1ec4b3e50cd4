/*
 * Static helpers that fold booleans with And, Or or Xor and compare two bool, int, float, Vector3
 * or string values with an equality or ordering operation. LogicCounter uses the int comparison to
 * decide conditional sets. The typed overload dispatches on the first variable's type to the
 * matching comparer. Operations a comparer does not handle fall back to an equality test, of
 * squared length in the Vector3 case.
 */
using System;
using UnityEngine;

namespace Elnevel.Logic
{
    public static class LogicMath 
    {
        /// <summary>
        /// params lets callers pass the booleans directly or as an array.
        /// </summary>
        public static bool GetResult(LogicBooleanOperation operation, params bool[] args)
        {
            // An empty argument list returns false for every operation, including And.
            bool result = false;

            int argsLength = args.Length;
            if (argsLength > 0)
            {
                for (int i = 0; i < argsLength; i++)
                {
                    bool arg = args[i];
                    if (operation == LogicBooleanOperation.And)
                    {
                        if (arg == false)
                        {
                            return false;
                        }
                        // For And the loop only continues past true values, so finishing the loop
                        // means every argument was true.
                        result = true;
                    }
                    else if (operation == LogicBooleanOperation.Or)
                    {
                        if (arg == true)
                        {
                            return true;
                        }
                        result = false;
                    }
                    else if (operation == LogicBooleanOperation.Xor)
                    {
                        // Xor toggles on each true value, giving parity: (true, true, true) ends
                        // true and (true, true) ends false.
                        result = (result != arg);
                    }
                }
            }
            // Operations other than And, Or and Xor leave the result false.
            return result;
        }

        public static bool GetResult(LogicVariable v1, LogicVariable v2, LogicEqualOperation operation)
        {
            bool result;
            // Only v1's type is consulted; v2's field of that type is read whatever v2 was
            // declared as. Unlisted types compare as bools.
            switch (v1.VarType)
            {
                case LogicVariableTypes.Bool:
                    result = LogicMath.HasBoolValue(v1.BoolValue, v2.BoolValue, operation);
                    break;
                case LogicVariableTypes.Int:
                    result = LogicMath.HasIntValue(v1.IntValue, v2.IntValue, operation);
                    break;
                case LogicVariableTypes.Float:
                    result = LogicMath.HasFloatValue(v1.FloatValue, v2.FloatValue, operation);
                    break;
                case LogicVariableTypes.Vector3:
                    result = LogicMath.HasVector3Value(v1.Vector3Value, v2.Vector3Value, operation);
                    break;
                case LogicVariableTypes.String:
                    result = LogicMath.HasStringValue(v1.StringValue, v2.StringValue, operation);
                    break;
                default:
                    result = LogicMath.HasBoolValue(v1.BoolValue, v2.BoolValue, operation);
                    break;
            }
            return result;
        }

        public static bool HasBoolValue(bool value1, bool value2, LogicEqualOperation operation)
        {
            bool result;
            switch (operation)
            {
                case LogicEqualOperation.Equal:
                    result = (value1 == value2);
                    break;
                case LogicEqualOperation.EqualOrGreaterThan:
                    // Ordering bools goes through the ToInt extension, so the operators compare
                    // those integer forms rather than the bools directly.
                    result = (value1.ToInt() >= value2.ToInt());
                    break;
                case LogicEqualOperation.GreaterThan:
                    result = (value1.ToInt() > value2.ToInt());
                    break;
                case LogicEqualOperation.EqualOrLesserThan:
                    result = (value1.ToInt() <= value2.ToInt());
                    break;
                case LogicEqualOperation.LesserThan:
                    result = (value1.ToInt() < value2.ToInt());
                    break;
                default:
                    result = (value1 == value2);
                    break;
            }
            return result;
        }

        /// <summary>
        /// value1 is the candidate and value2 the reference: LesserThan is true when value1 &lt;
        /// value2, e.g. (2, 5) gives true.
        /// </summary>
        public static bool HasIntValue(int value1, int value2, LogicEqualOperation operation)
        {
            bool result;
            switch (operation)
            {
                case LogicEqualOperation.Equal:
                    result = (value1 == value2);
                    break;
                case LogicEqualOperation.EqualOrGreaterThan:
                    result = value1 >= value2;
                    break;
                case LogicEqualOperation.GreaterThan:
                    result = value1 > value2;
                    break;
                case LogicEqualOperation.EqualOrLesserThan:
                    result = value1 <= value2;
                    break;
                case LogicEqualOperation.LesserThan:
                    result = value1 < value2;
                    break;
                default:
                    result = (value1 == value2);
                    break;
            }
            return result;
        }

        public static bool HasFloatValue(float value1, float value2, LogicEqualOperation operation)
        {
            bool result;
            switch (operation)
            {
                case LogicEqualOperation.Equal:
                    // Float equality is exact, so values that differ only by rounding error
                    // compare unequal.
                    result = (value1 == value2);
                    break;
                case LogicEqualOperation.EqualOrGreaterThan:
                    result = value1 >= value2;
                    break;
                case LogicEqualOperation.GreaterThan:
                    result = value1 > value2;
                    break;
                case LogicEqualOperation.EqualOrLesserThan:
                    result = value1 <= value2;
                    break;
                case LogicEqualOperation.LesserThan:
                    result = value1 < value2;
                    break;
                default:
                    result = (value1 == value2);
                    break;
            }
            return result;
        }

        public static bool HasVector3Value(Vector3 value1, Vector3 value2, LogicEqualOperation operation)
        {
            bool result;
            switch (operation)
            {
                case LogicEqualOperation.Equal:
                    // Equal uses Unity's Vector3 operator, which tolerates tiny differences, while
                    // the orderings compare squared lengths and ignore direction.
                    result = (value1 == value2);
                    break;
                case LogicEqualOperation.EqualOrGreaterThan:
                    // E.g. (3,0,0) and (0,3,0) both have squared length 9, so EqualOrGreaterThan
                    // and EqualOrLesserThan are true even though Equal is false.
                    result = (value1.sqrMagnitude >= value2.sqrMagnitude);
                    break;
                case LogicEqualOperation.GreaterThan:
                    result = (value1.sqrMagnitude > value2.sqrMagnitude);
                    break;
                case LogicEqualOperation.EqualOrLesserThan:
                    result = (value1.sqrMagnitude <= value2.sqrMagnitude);
                    break;
                case LogicEqualOperation.LesserThan:
                    result = (value1.sqrMagnitude < value2.sqrMagnitude);
                    break;
                default:
                    // Unlisted operations compare lengths only, unlike Equal.
                    result = (value1.sqrMagnitude == value2.sqrMagnitude);
                    break;
            }
            return result;
        }

        public static bool HasStringValue(string value1, string value2, LogicEqualOperation operation)
        {
            bool result;
            switch (operation)
            {
                case LogicEqualOperation.Equal:
                    // value1 must not be null, since Equals is called on it; the comparison is
                    // ordinal and case-sensitive.
                    result = value1.Equals(value2);
                    break;
                // Ordering operations are not supported for strings, and all of them fall back to
                // equality.
                default:
                    result = value1.Equals(value2);
                    break;
            }
            return result;
        }
    }
}
