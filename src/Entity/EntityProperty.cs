/*
 * Wraps a named property as an input callback that receives change parameters and an output
 * callback that reports the current value. ApplyModifier turns a serialized EntityPropertyModifier
 * into EntityPropertyParams, optionally inverted, and feeds them to the input. IsCondition tests
 * the output against a condition.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
	public class EntityProperty
	{
		private PropertyName propertyId;
		
		private Action<EntityPropertyParams> Input;
		
		private Func<EntityPropertyResult> Output;
		
		public EntityProperty(string propertyId)
		{
			this.propertyId =  (PropertyName)propertyId;
		}

		public EntityProperty(string propertyId, Action<EntityPropertyParams> Input, Func<EntityPropertyResult> Output)
		{
			this.propertyId = (PropertyName)propertyId;
			this.Input = Input;
			this.Output = Output;
		}
		
		public EntityProperty(PropertyName propertyId, Action<EntityPropertyParams> Input, Func<EntityPropertyResult> Output)
		{
			this.propertyId = propertyId;
			this.Input = Input;
			this.Output = Output;
		}
		
		public PropertyName PropertyId => propertyId;
		
		public void ApplyModifier(EntityPropertyModifier modifier, GameObject source, GameObject instigator, bool invert)
		{
			EntityPropertyParams propParams = default;
			
			// Without invert the multiplier is 1, so values pass through unchanged. With invert
			// the operation is swapped for its inverse, and the int, float and vector values are
			// scaled by the sign MathHelper gives for that operation. String and object values are
			// never scaled.
			int isPositive = invert ? MathHelper.GetInverseSign(modifier.Operation) : 1;
			
			propParams.operation = invert ? MathHelper.GetInverseOperation(modifier.Operation) : modifier.Operation;
			propParams.intValue = modifier.IntValue * isPositive;
			propParams.floatValue = modifier.FloatValue * isPositive;
			propParams.stringValue = modifier.StringValue;
			propParams.vectorValue = modifier.VectorValue * isPositive;
			propParams.objectValue = modifier.ObjectValue;
			propParams.source = source;
			propParams.instigator = instigator;
			
			// With no input callback the modifier is silently dropped.
			Input?.Invoke(propParams);
		}

		public void ApplyInputParams(EntityPropertyParams propParams)
		{
			Input?.Invoke(propParams);
		}
		
		public EntityPropertyResult GetOutput()
		{
			// With no output callback this is default(EntityPropertyResult): intValue 0 and a null
			// stringValue, not the empty string of EntityPropertyResult.Default.
			return Output != null ? Output.Invoke() : default;
		}

		public bool IsCondition(EntityPropertyCondition condition)
		{
			return GetOutput().IsCondition(condition);
		}
		
		/// <summary>
		/// This overload compares the hashed name, not the string, and does not override
		/// object.Equals.
		/// </summary>
		public bool Equals(string id)
		{
			return this.propertyId == (PropertyName)id;
		}
		
	}
}
