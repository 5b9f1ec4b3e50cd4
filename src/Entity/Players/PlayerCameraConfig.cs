/*
 * Asset holding the player's camera tuning: look sensitivity per axis, a yaw sensitivity for
 * climbing, and a screenshake switch with its curve.
 */
using UnityEngine;

namespace Elnevel.Entity.Players
{
	[CreateAssetMenu(fileName = "PlayeraCamera", menuName = "Entity/Player/Camera")]
	public class PlayerCameraConfig : ScriptableObject
	{
		[SerializeField] private Vector2 lookSensitivity = Vector2.one;

		[Header("Climbing")]
		[SerializeField] private float climbableYawSensitivity = 1f;

		[Header("Camera FX")]
		[SerializeField] private bool allowScreenshake = true;
		/// <summary>
		/// By default the curve falls linearly from 1 at time 0 to 0 at time 1.
		/// </summary>
		[SerializeField] private AnimationCurve screenshakeCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

		public Vector2 LookSensitivity => lookSensitivity;
		public float ClimbingYawSensitivity => climbableYawSensitivity;
		public bool AllowScreenshake => allowScreenshake;
		public AnimationCurve ScreenshakeCurve => screenshakeCurve;
	}
}
