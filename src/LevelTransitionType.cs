/*
 * None comes last at 2, so a zero default means Fade.
 */
using UnityEngine;

namespace Elnevel
{
	public enum LevelTransitionType
	{
		Fade,
		Mirror,
		None
	}
}
