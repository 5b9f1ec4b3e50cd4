/*
 * Defines the value types passed between entity properties and their callers. Arguments and
 * conditions test a property's integer output, parameters carry an operation and operands into a
 * property, and the result is what a property reports. Conditions are built in the editor, then
 * checked by EntityPropertyResult.IsCondition, which compares only intValue.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
	[Serializable]
	public struct EntityPropertyArgument
	{
		[SerializeField]
		private EntityPropertyOperators argOperator;
		
		[SerializeField]
		private int intValue;

		public EntityPropertyOperators Operator => argOperator;

		public int IntValue => intValue;
	}
	
	[Serializable]
	public struct EntityPropertyCondition
	{
		[SerializeField]
		private string propertyId;

		[SerializeField] 
		private EntityPropertyArgument[] arguments;

		/// <summary>
		/// Hash of propertyId, filled lazily on the first read of PropertyId. Because this is a
		/// struct, each copy holds its own cache.
		/// </summary>
		private PropertyName propertyHashId;

		public PropertyName PropertyId => GetPropertyId();

		public EntityPropertyArgument[] Arguments => arguments;

		private bool HasCreatedHashIds { get; set; }

		/// <summary>
		/// Drops the cached hash so that an edited propertyId is rehashed on the next read.
		/// </summary>
		public void OnValidate()
		{
			if (HasCreatedHashIds)
			{
				propertyHashId = default;
				HasCreatedHashIds = false;
			}
		}

		private void CacheHashIds()
		{
			propertyHashId = new PropertyName(propertyId);
			HasCreatedHashIds = true;
		}

		private PropertyName GetPropertyId()
		{
			// create and cache hash ids
			if (!HasCreatedHashIds) { CacheHashIds(); }
			return propertyHashId;
		}
	}

	[Serializable]
	public struct EntityPropertyParams
	{
		public MathArithmeticOperation operation;
		public int intValue;
		public float floatValue;
		public Vector4 vectorValue;
		public string stringValue;
		public UnityEngine.Object objectValue;
		
		public GameObject source;
		public GameObject instigator;
		
		/// <summary>
		/// Default uses the Equal operation and an empty string; default(EntityPropertyParams)
		/// instead leaves stringValue null.
		/// </summary>
		private static readonly EntityPropertyParams defaultParams = new()
		{
			operation = MathArithmeticOperation.Equal,
			intValue = 0,
			floatValue = 0f,
			vectorValue = Vector4.zero,
			stringValue = string.Empty,
			objectValue = null,
			source = null,
			instigator = null
		};

		public static EntityPropertyParams Default => defaultParams;

		/// <summary>
		/// Combines the given current value with this operand using the stored operation, through
		/// MathHelper.
		/// </summary>
		public int ApplyInt(int value) => MathHelper.ApplyIntOperation(value, this.intValue, this.operation);
		
		public float ApplyFloat(float value) => MathHelper.ApplyFloatOperation(value, this.floatValue, this.operation);
		
		public Vector4 ApplyVector(Vector4 value) => MathHelper.ApplyVectorOperation(value, this.vectorValue, this.operation);
		
	}

	public struct EntityPropertyResult
	{
		public int intValue;
		public float floatValue;
		public string stringValue;
		
		private static readonly EntityPropertyResult defaultParams = new()
		{
			intValue = 0,
			floatValue = 0f,
			stringValue = string.Empty
		};

		public static EntityPropertyResult Default => defaultParams;

		/// <summary>
		/// All arguments must hold, and an empty argument list passes. For example, with intValue 5
		/// and arguments GreaterThan 3 then LessThan 5, the first holds and the second fails, so
		/// the result is false. floatValue and stringValue are ignored.
		/// </summary>
		public bool IsCondition(EntityPropertyCondition condition)
		{
			int numConditions = condition.Arguments.Length;

			if (numConditions > 0)
			{
				for (int i = 0; i < numConditions; i++)
				{
					var argument = condition.Arguments[i];

					// An unrecognised operator falls back to equality.
					var conditionResult = argument.Operator switch
					{
						EntityPropertyOperators.Equal => intValue == argument.IntValue,
						EntityPropertyOperators.EqualOrGreaterThan => intValue >= argument.IntValue,
						EntityPropertyOperators.EqualOrLessThan => intValue <= argument.IntValue,
						EntityPropertyOperators.GreaterThan => intValue > argument.IntValue,
						EntityPropertyOperators.LessThan => intValue < argument.IntValue,
						_ => intValue == argument.IntValue
					};

					if (!conditionResult)
					{
						return false;
					}
				}
			}
			
			return true;
		}
	}
}
