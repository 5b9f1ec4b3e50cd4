/*
 * Carries per-play sound settings: an instigator, a one-shot flag, type, priority and focus
 * modifiers, delay, volume, range and pitch modifiers, a start-time percentage range and a surface
 * type. Default, the instigator constructor and Clear all produce the same values, so a change to
 * one default must be made in all three.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    public struct SoundParams
	{
		/// <summary>
		/// Static and readonly, so Default hands out a copy of this value on each read.
		/// </summary>
		private static readonly SoundParams defParams = new SoundParams
		{
			instigator			= null,

			// Flags
			oneShot				= false,

			// Modifiers
			typeMod				= 0,
			soundTypeMax		= 0,
			priority			= 0,
			focused				= false,

			delay				= 0,
			volumeMod			= 1,
			rangeMod			= 1,
			pitchMod			= 1,
			timePercentMin		= 0,
			timePercentMax		= 0,

			surfaceType			= SurfaceTypes.Wood,

			debugFlags			= default
		};

		public static SoundParams Default => defParams;

		// Core
		public GameObject instigator;

		// Flags
		public bool oneShot;

		// Modifiers
		public int	typeMod;
		public int	soundTypeMax;
		public int	priority;
		public bool focused;

		public float delay;
		public float volumeMod;
		public float rangeMod;
		public float pitchMod;
		public float timePercentMin;
		public float timePercentMax;

		public SurfaceTypes surfaceType;
		public SoundDebugFlags debugFlags;

		/// <summary>
		/// Every field is assigned from defParams; only the instigator differs from Default.
		/// </summary>
		public SoundParams(GameObject instigator)
		{
			this.instigator		= instigator;
			oneShot				= defParams.oneShot;
			priority			= defParams.priority;
			focused				= defParams.focused;
			typeMod				= defParams.typeMod;
			soundTypeMax		= defParams.soundTypeMax;

			delay				= defParams.delay;
			volumeMod			= defParams.volumeMod;
			rangeMod			= defParams.rangeMod;
			pitchMod			= defParams.pitchMod;
			timePercentMin		= defParams.timePercentMin;
			timePercentMax		= defParams.timePercentMax;

			surfaceType			= defParams.surfaceType;
			debugFlags			= defParams.debugFlags;
		}
		
		/// <summary>
		/// Computed on each read from the min and max percentages rather than stored.
		/// </summary>
		public float TimePercentage => MathHelper.RandomFloat(timePercentMin, timePercentMax);

		/// <summary>
		/// Uses literals rather than defParams, giving the same values including a null instigator.
		/// </summary>
		public void Clear()
		{
			instigator			= null;
			oneShot				= false;

			typeMod				= 0;
			soundTypeMax		= 0;
			priority			= 0;
			focused				= false;

			delay				= 0;
			volumeMod			= 1;
			rangeMod			= 1;
			pitchMod			= 1;
			timePercentMin		= 0;
			timePercentMax		= 0;

			surfaceType			= SurfaceTypes.Wood;
			debugFlags			= default;
		}
	}
}
