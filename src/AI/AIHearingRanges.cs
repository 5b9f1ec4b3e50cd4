/*
 * Serializable hearing data: a distance span, and thresholds that each hold a bound pair and
 * integer type values.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
	public struct AIHearingRange
	{
		public float minRange;
		public float maxRange;
		[Header("Thresholds")]
		public AIHearingRangeThreshold[] thresholds;
	}
	[Serializable]
	public struct AIHearingRangeThreshold
	{
		/// <summary>
		/// Range limits only the Inspector slider; values assigned in code are not clamped.
		/// </summary>
		[Range(0f, 1f)]
		public float minBounds;
		[Range(0f, 1f)]
        public float maxBounds;
        public int typeMin;
		public int typeModifier;
	}
}
