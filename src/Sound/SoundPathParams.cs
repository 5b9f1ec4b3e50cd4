/*
 * Options for building a sound path, with an anchor, a blocking value and logging and drawing
 * settings.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    public struct SoundPathParams
	{
		/// <summary>
		/// A new value on each read; default(SoundPathParams) differs, with generatePath false and
		/// blocking 0.
		/// </summary>
		public static SoundPathParams Default => new SoundPathParams
		{
			generatePath = true,
			pathAnchor = null,
			blocking = 1,
			logPath = false,
			drawPath = false,
			pathColor = Color.blue
		};

		public bool generatePath;
		public Transform pathAnchor;
		public float blocking;

		public bool logPath;
		public bool drawPath;
		public Color pathColor;
	}
}
