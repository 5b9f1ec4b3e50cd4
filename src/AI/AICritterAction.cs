/*
 * Critter path-end behaviour, plus the flags and level for what a critter's alarm sense detects.
 */
using UnityEngine;

namespace Elnevel.AI
{
	public enum AICritterPathEndBehaviour
	{
		Stop,
		PingPong,
		Loop
	}

	public enum AICritterSenseAlarmDetectFlags
	{
		None        = 0,
		Seen        = 1 << 0,
		Heard       = 1 << 1,
		Touched     = 1 << 2,
		FirstHand   = 1 << 3,
		/// <summary>
		/// Everything is 15, all four detection bits.
		/// </summary>
		Everything  = Seen | Heard | Touched | FirstHand
	}

	public enum AICritterSenseAlarmDetectLevel
	{
		None,
		Low,
		High
	}
}
