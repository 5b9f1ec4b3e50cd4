/*
 * Serializable pairing of a property id string with an AnimatorOverrideController, exposed through
 * read-only properties.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
	[Serializable]
	public class AnimatorOverrideProperty
	{
		[SerializeField] private string propertyId;
		[SerializeField] private AnimatorOverrideController animatorOverride;

		public string PropertyId => propertyId;
		public AnimatorOverrideController AnimatorOverride => animatorOverride;

    }
}
