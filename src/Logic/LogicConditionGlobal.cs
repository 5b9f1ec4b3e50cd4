/*
 * Reads a global value named keyName from the persistent save state and compares it with the
 * configured value using the chosen operation. The outcome goes through the base GetResult(bool).
 * Each variable type has its own reader, which returns a default (false, 0, a zero vector or an
 * empty string) when the lookup fails.
 */
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel.Logic
{
	public class LogicConditionGlobal : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private string keyName;
		[SerializeField]
		private LogicVariableTypes varType;
		[SerializeField]
		private LogicEqualOperation operation;

		[Header("Value")]
		[SerializeField]
		private int intValue;
		[SerializeField]
		private float floatValue;
		[SerializeField]
		private Vector3 vector3Value;
		[SerializeField]
		private string stringValue;

		private PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;

		public override bool GetResult()
		{
			// Bool has no field of its own: intValue above zero stands for true, so 1 means true
			// and 0 or a negative number means false. Unknown types fall back to the bool
			// comparison.
			bool hasValue = varType switch
			{
				LogicVariableTypes.Bool => LogicMath.HasBoolValue(GetBoolResult(), intValue > 0, operation),
				LogicVariableTypes.Int => LogicMath.HasIntValue(GetIntResult(), intValue, operation),
				LogicVariableTypes.Float => LogicMath.HasFloatValue(GetFloatResult(), floatValue, operation),
				LogicVariableTypes.Vector3 => LogicMath.HasVector3Value(GetVector3Result(), vector3Value, operation),
				LogicVariableTypes.String => LogicMath.HasStringValue(GetStringResult(), stringValue, operation),
				_ => LogicMath.HasBoolValue(GetBoolResult(), intValue > 0, operation)
			};
			return GetResult(hasValue);
		}

		private bool GetBoolResult()
		{
			bool result = false;
				
			if(PersistentState.TryGetGlobalValue(keyName, out bool value))
				result = value;

			return result;
		}

		private int GetIntResult()
		{
			int result = 0;
			
			if(PersistentState.TryGetGlobalValue(keyName, out int value))
				result = value;

			return result;
		}

		private float GetFloatResult()
		{
			float result = 0;
			
			if(PersistentState.TryGetGlobalValue(keyName, out float value))
				result = value;

			return result;
		}

		private Vector3 GetVector3Result()
		{
			Vector3 result = Vector3.zero;
			
			if(PersistentState.TryGetGlobalValue(keyName, out Vector3 value))
				result = value;

			return result;
		}

		private string GetStringResult()
		{
			string result = string.Empty;
			
			if(PersistentState.TryGetGlobalValue(keyName, out string value))
				result = value;

			return result;
		}
	}
}
