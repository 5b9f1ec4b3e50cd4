/*
 * A serializable pair of a blend identifier and a weight, with the weight limited to 0–1 in the
 * inspector.
 */
using System;
using UnityEngine;

namespace Elnevel.Rendering
{
	[Serializable]
	public struct ShapeKeyParams
	{
		[SerializeField]
		private string blendId;
		[SerializeField]
		[Range(0f, 1f)]
		private float blendValue;

		public string BlendId { get { return blendId; } }

		public float BlendValue { get { return blendValue; } }
	}
}
