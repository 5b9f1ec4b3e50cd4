/*
 * Holds one inspector-configured logic variable: a name, a LogicVariableTypes tag, arithmetic and
 * equality operations, a target GameObject and one field per value type, exposed through read-only
 * properties; LogicVariableEvent is a serializable UnityEvent that passes such a value to
 * listeners.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic
{
    [Serializable]
    public struct LogicVariable
    {
        [SerializeField] string varName;
        [SerializeField] LogicVariableTypes varType;
        
        [SerializeField] LogicArithmeticOperation operation;
        [SerializeField] LogicEqualOperation equalOperation;
        
        [SerializeField] GameObject target;
        
        [SerializeField] int intValue;
        [SerializeField] float floatValue;
        [SerializeField] string stringValue;
        
        [SerializeField] Vector3 vector3Value;

        public string VarName => varName;
        public LogicVariableTypes VarType => varType;
        
        public LogicArithmeticOperation Operation => operation;
        public LogicEqualOperation EqualOperation => equalOperation;
        
        public GameObject Target => target;
        
        /// <summary>
        /// No separate bool is stored: intValue 1 reads as true, 0 or -1 as false.
        /// </summary>
        public bool BoolValue => intValue > 0;
        public int IntValue => intValue;
        public float FloatValue => floatValue;
        public string StringValue => stringValue;
        public Vector3 Vector3Value => vector3Value;
    }
    
    [Serializable]
    public class LogicVariableEvent : UnityEvent<LogicVariable> 
    { 
        
    }
}
