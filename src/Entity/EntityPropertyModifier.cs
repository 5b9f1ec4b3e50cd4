/*
 * Holds one editor-configured change to a named entity property: an arithmetic operation plus
 * operand values of several types, read by EntityProperty.ApplyModifier.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
	[Serializable]
	public class EntityPropertyModifier
	{
		[SerializeField]
		private string propertyId;
		
		[SerializeField]
		private MathArithmeticOperation operation;

		[SerializeField]
		private int intValue;

		[SerializeField]
		private float floatValue;

		[SerializeField]
		private Vector4 vectorValue;

		[SerializeField]
		private string stringValue;
		
		[SerializeField]
		private UnityEngine.Object objectValue;

		public string PropertyId => propertyId;

		public MathArithmeticOperation Operation => operation;
		
		/// <summary>
		/// Only positive integers read as true, so 0 and negatives are false.
		/// </summary>
		public bool BoolValue => intValue > 0;

		public int IntValue => intValue;
		
		public float FloatValue => floatValue;

		public Vector4 VectorValue => vectorValue;

		public string StringValue => stringValue;
		
		public UnityEngine.Object ObjectValue => objectValue;
	}
}
