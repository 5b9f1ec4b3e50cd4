/*
 * Reads and writes named global bool, int, float and string values in the save manager's
 * persistent state. Its configured target variable can be applied at Awake or Start, where the
 * variable's type and arithmetic operation pick which state call runs. The getters return a type
 * default when a key is missing. FireOutput publishes the target's int value through an event.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Saving;

namespace Elnevel.Logic
{
    public class LogicGlobal : MonoBehaviour
    {
        [SerializeField] private bool applyOnStart = false;
        /// <summary>
        /// Chooses Awake or Start application; other values leave application to applyOnStart or to
        /// explicit Apply calls.
        /// </summary>
        [SerializeField] private LogicStartupTypes startupType;
        /// <summary>
        /// Supplies both the key and the value used by Apply, and the key read by TryGetIntValue
        /// and FireOutput.
        /// </summary>
        [SerializeField] private LogicVariable target = default(LogicVariable);

        [Header("Events")]
        [SerializeField] private UnityEvent<int> OnOutputValue = null;



        /// <summary>
        /// Resolved on every access rather than cached, so it follows whatever state the save
        /// manager currently holds.
        /// </summary>
        private PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;

        private void Awake()
        {
            // Applying in Awake runs before other scene components' Start, so their Start already
            // sees the updated value.
            if (startupType == LogicStartupTypes.Awake)
            {
                Apply();
            }
        }

        private void Start()
        {
            // applyOnStart applies here regardless of startupType, so with startupType Awake and
            // applyOnStart set the variable is applied in both Awake and Start.
            if (applyOnStart == true || startupType == LogicStartupTypes.Start)
            {
                Apply();
            }
        }

        public void Apply()
        {
            ApplyVariable(target);
        }

        private void ApplyVariable(LogicVariable variable)
        {
            // Bool and string variables are always assigned and ignore the operation; types
            // without a case here, such as Vector3, change nothing.
            LogicVariableTypes varType = variable.VarType;
            switch (varType)
            {
                case LogicVariableTypes.Bool:
                    SetBoolValue(variable.VarName, variable.BoolValue);
                    break;
                case LogicVariableTypes.Int:
                    // Int and float variables use the operation: Equal assigns, Add, Multiply and
                    // Divide combine with the stored value, and any other operation does nothing.
                    switch (variable.Operation)
                    {
                        case LogicArithmeticOperation.Equal:
                            SetIntValue(variable.VarName, variable.IntValue);
                            break;
                        case LogicArithmeticOperation.Add:
                            AddIntValue(variable.VarName, variable.IntValue);
                            break;
                        case LogicArithmeticOperation.Subtract:
                            // Subtract is expressed as adding the negated amount, e.g. an amount
                            // of 3 is passed to AddGlobalValue as -3.
                            AddIntValue(variable.VarName, -variable.IntValue);
                            break;
                        case LogicArithmeticOperation.Multiply:
                            MultiplyIntValue(variable.VarName, variable.IntValue);
                            break;
                        case LogicArithmeticOperation.Divide:
                            DivideIntValue(variable.VarName, variable.IntValue);
                            break;
                    }
                    break;
                case LogicVariableTypes.Float:
                    switch (variable.Operation)
                    {
                        case LogicArithmeticOperation.Equal:
                            SetFloatValue(variable.VarName, variable.FloatValue);
                            break;
                        case LogicArithmeticOperation.Add:
                            AddFloatValue(variable.VarName, variable.FloatValue);
                            break;
                        case LogicArithmeticOperation.Subtract:
                            AddFloatValue(variable.VarName, -variable.FloatValue);
                            break;
                        case LogicArithmeticOperation.Multiply:
                            MultiplyFloatValue(variable.VarName, variable.FloatValue);
                            break;
                        case LogicArithmeticOperation.Divide:
                            DivideFloatValue(variable.VarName, variable.FloatValue);
                            break;
                    }
                    break;
                case LogicVariableTypes.String:
                    SetStringValue(variable.VarName, variable.StringValue);
                    break;
            }
        }

        public bool GetBoolValue(string keyName)
        {
            bool result;
            bool value;
            // A missing key reads as false; the int and float getters fall back to 0 and 0.0f the
            // same way.
            if (PersistentState.TryGetGlobalValue(keyName, out value))
            {
                result = value;
            }
            else
            {
                result = false;
            }
            return result;
        }

        public void SetBoolValue(string keyName, bool value)
        {
            PersistentState.SetGlobalValue(keyName, value);
        }

        /// <summary>
        /// Unlike the keyed getters, this reads the configured target's name and reports whether
        /// the key held an int, setting 0 on failure.
        /// </summary>
        public bool TryGetIntValue(out int value)
        {
            bool result = false;
            if (PersistentState.TryGetGlobalValue(target.VarName, out value))
            {
                result = true;
            }
            else
            {
                value = 0;
            }
            return result;
        }

        public int GetIntValue(string keyName)
        {
            int result;
            int value;
            if (PersistentState.TryGetGlobalValue(keyName, out value))
            {
                result = value;
            }
            else
            {
                result = 0;
            }
            return result;
        }

        public void AddIntValue(string keyName, int value)
        {
            PersistentState.AddGlobalValue(keyName, value);
        }

        public void SetIntValue(string keyName, int value)
        {
            PersistentState.SetGlobalValue(keyName, value);
        }

        public void MultiplyIntValue(string keyName, int value)
        {
            PersistentState.MultiplyGlobalValue(keyName, value);
        }

        public void DivideIntValue(string keyName, int value)
        {
            PersistentState.DivideGlobalValue(keyName, value);
        }

        public float GetFloatValue(string keyName)
        {
            float result;
            float value;
            if (PersistentState.TryGetGlobalValue(keyName, out value))
            {
                result = value;
            }
            else
            {
                result = 0.0f;
            }
            return result;
        }

        public void AddFloatValue(string keyName, float value)
        {
            PersistentState.AddGlobalValue(keyName, value);
        }

        public void SetFloatValue(string keyName, float value)
        {
            PersistentState.SetGlobalValue(keyName, value);
        }

        public void MultiplyFloatValue(string keyName, float value)
        {
            PersistentState.MultiplyGlobalValue(keyName, value);
        }

        public void DivideFloatValue(string keyName, float value)
        {
            PersistentState.DivideGlobalValue(keyName, value);
        }

        public string GetStringValue(string keyName)
        {
            string result;
            string value;
            // A missing key gives string.Empty rather than null, so callers can compare the result
            // without a null check.
            if (PersistentState.TryGetGlobalValue(keyName, out value))
            {
                result = value;
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }

        public void SetStringValue(string keyName, string value)
        {
            PersistentState.SetGlobalValue(keyName, value);
        }

        /// <summary>
        /// Plain assignment for every listed type: unlike Apply, the variable's operation is
        /// ignored, and Vector3 variables are not written.
        /// </summary>
        public void SetVariable(LogicVariable variable)
        {
            LogicVariableTypes varType = variable.VarType;
            switch (varType)
            {
                case LogicVariableTypes.Bool:
                    SetBoolValue(variable.VarName, variable.BoolValue);
                    break;
                case LogicVariableTypes.Int:
                    SetIntValue(variable.VarName, variable.IntValue);
                    break;
                case LogicVariableTypes.Float:
                    SetFloatValue(variable.VarName, variable.FloatValue);
                    break;
                case LogicVariableTypes.String:
                    SetStringValue(variable.VarName, variable.StringValue);
                    break;
            }
        }

        public void FireOutput()
        {
            int value;
            // The target key is always read as an int, whatever the target's declared type, and
            // nothing is raised when that read fails.
            if (PersistentState.TryGetGlobalValue(target.VarName, out value))
            {
                // Output
                OnOutputValue?.Invoke(value);
            }
        }
    }
}
