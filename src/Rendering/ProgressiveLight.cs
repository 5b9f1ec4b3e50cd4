/*
 * Whenever the component is validated, it immediately removes any DynamicLight component on the
 * same object, leaving only the plain Light it requires.
 */
using System.Diagnostics;
using AlpacaIT.DynamicLighting;
using UnityEngine;
using Conditional = System.Diagnostics.ConditionalAttribute;

namespace Elnevel.Rendering
{

	[DisallowMultipleComponent]
	[RequireComponent(typeof(Light))]
	public sealed class ProgressiveLight : MonoBehaviour
	{
		private void OnValidate()
		{
			if (TryGetComponent(out DynamicLight dynamicLight))
			{
				DestroyImmediate(dynamicLight);
			}
		}
	}
}
