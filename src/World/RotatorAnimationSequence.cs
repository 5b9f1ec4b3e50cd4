/*
 * Describes one named animation step as plain data. The Serializable attribute lets Unity store
 * the step inside a field of a component or asset and edit it in the inspector. Each value is read
 * back through a get-only property.
 */
using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.World
{
	[Serializable]
	public class RotatorAnimationSequence
	{
		// Properties
		public string Name
		{
			get { return name; }
		}
		public HandleAnimationTypes AnimationType
		{
			get { return animationType; }
		}
		public float Duration
		{
			get { return duration; }
		}
		public float Speed
		{
			get { return speed; }
		}
		public float Angle
		{
			get { return angle; }
		}
		public float Amount
		{
			get { return amount; }
		}
		public float Dampening
		{
			get { return dampening; }
		}
		/// <summary>
		/// This class only stores the values, including this flag and the curve below; it evaluates
		/// none of them itself.
		/// </summary>
		public bool ResetOnComplete
		{
			get { return resetOnComplete; }
		}
		public AnimationCurve AngleCurve
		{
			get { return angleCurve; }
		}
		/// <summary>
		/// The sound asset is returned exactly as stored, with no null check, so callers must
		/// handle an unassigned sound.
		/// </summary>
		public SoundAsset SoundAsset
		{
			get { return soundAsset; }
		}

		// Private members
		[SerializeField]
		private string name;
		[SerializeField]
		private HandleAnimationTypes animationType;
		[SerializeField]
		private float duration;
		[SerializeField]
		private float speed;
		[SerializeField]
		private float angle;
		[SerializeField]
		private float amount;
		[SerializeField]
		private float dampening;
		[SerializeField]
		private AnimationCurve angleCurve;
		[SerializeField]
		private bool resetOnComplete;
		[SerializeField]
		private SoundAsset soundAsset;
	}
}
