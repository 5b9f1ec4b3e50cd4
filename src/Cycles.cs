/*
 * Per-frame time snapshot and update phase bits; here FixedUpdate is 2, unlike GameLoopCycleFlags,
 * where it is 4.
 */
using UnityEngine;

namespace Elnevel
{
	public struct GameLoopTimeData
	{
		public bool paused;
		public float time;
		public float unscaledTime;
		public float deltaTime;
		public float unscaledDeltaTime;
	}

	public enum UpdateFrameTypes
	{
		None			= 0,
		Update			= 1 << 0,
		FixedUpdate		= 1 << 1,
		LateUpdate		= 1 << 2
	}
}
