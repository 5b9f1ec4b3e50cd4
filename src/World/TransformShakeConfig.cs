/*
 * Asset holding shake settings: speed, duration, strength, a range curve, optional random sign,
 * and min/max ranges for position, rotation and scale offsets.
 */
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel.World
{
	[CreateAssetMenu(fileName = "TransformShake", menuName = "Transform/Shake")]
	public class TransformShakeConfig : ScriptableObject
	{
		[SerializeField] private bool randomSign = false;

		[Header("Animation")]
		[SerializeField] private float speed = 1f;
		[SerializeField] private float duration = 1f;
		[SerializeField] private float strength = 1f;
		/// <summary>
		/// The default curve falls linearly from 1 at time 0 to 0 at time 1.
		/// </summary>
		[SerializeField] private AnimationCurve rangeAnimCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

		[Header("Position")]
		[SerializeField] private Vector3 positionRangeMin = Vector3.one;
		[SerializeField] private Vector3 positionRangeMax = Vector3.one;

		[Header("Rotation")]
		[SerializeField] private Vector3 rotationRangeMin = Vector3.zero;
		[SerializeField] private Vector3 rotationRangeMax = Vector3.zero;

		[Header("Scale")]
		[SerializeField] private Vector3 scaleRangeMin = Vector3.one;
		[SerializeField] private Vector3 scaleRangeMax = Vector3.one;

		public bool RandomSign => randomSign;

		public float Speed => speed;
		public float Duration => duration;
		public float Strength => strength;

		public Vector3 PositionRangeMin => positionRangeMin;
		public Vector3 PositionRangeMax => positionRangeMax;

		public Vector3 RotationRangeMin => rotationRangeMin;
		public Vector3 RotationRangeMax => rotationRangeMax;

		public Vector3 ScaleRangeMin => scaleRangeMin;
		public Vector3 ScaleRangeMax => scaleRangeMax;

		public AnimationCurve RangeAnimCurve => rangeAnimCurve;
	}
}
