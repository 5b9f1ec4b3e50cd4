/*
 * Four ordered visibility grades, from None at 0 up to High at 3.
 */
using UnityEngine;

using Render = UnityEngine.Rendering;

namespace Elnevel
{
	public enum VisibilityLevel 
	{
		None,
		Low,
		Moderate,
		High
	}
}
