/*
 * Asset holding the player's interaction tuning: layer masks for targeting and blocking, the
 * window used to examine readables, range, delay and the block sphere-cast radius. Nested groups
 * follow for carrying, pickups and placing. The carry group covers hold position, drag, strength
 * and velocity cap, height adjustment, scroll distances, lerp speed, crouch-drop mute time and
 * throw values.
 */
using UnityEngine;
using Elnevel.UI;

namespace Elnevel.Entity.Players
{
	[CreateAssetMenu(fileName = "PlayerInteract", menuName = "Entity/Player/Interact")]
	public class PlayerInteractConfig : EntityComponentConfig
	{
		public LayerMask interactLayer;
		public LayerMask blockLayer;
		public LayerMask blockLayerExclTrigger;

		[Header("Examine")]
		[SerializeField] private ReadableWindow examinableWindow;

		public float range = 3.5f;
		public float delay = 0.1f;
		public float blockSphereCastRadius = 0.25f;

		public CarrySettings carrying;
		public PickupSettings pickups;
		public PlaceSettings placing;

		public ReadableWindow ExaminableWindow => examinableWindow;

		[System.Serializable]
		public class CarrySettings
		{
			public PhysicsConfig physicsConfig;
			public Vector3 preHoldOffset;
			public LayerMask blockLayer;

			public float holdHeight = 3f;
			public float holdDistance = 1.5f;
			public float holdDrag = 1f;
			public float positionStrength = 1f;
			public float positionVelocityMax = 15f;
			public float heightAdjustment = 1f;
			public float heightAngle = 45f;
			public float holdMassMod = 1f;
			/// <summary>
			/// By default a scroll step is 0.08, and the scroll distance runs from 0.5 near to 1.5
			/// far.
			/// </summary>
			public float scrollAmount = 0.08f;
			public float scrollDistNear = 0.5f;
			public float scrollDistFar = 1.5f;
			public float lerpSpeed = 1f;
			public float maxDistance = 1f;

			public float crouchDropMuteTime = 1.5f;

			[Header("Throw")]
			public float throwForce = 25f;
			public float throwMoveForce = 30f;
			public float throwVelocity = 17f;
			public float throwBlockDistance = 1f;
		}

		[System.Serializable]
		public class PickupSettings
		{
			public bool instant;
			public Vector3 pickupOffset;

			public float pickupSpeed = 1f;
			/// <summary>
			/// The default curve stays flat at 1 from time 0 to time 1.
			/// </summary>
			public AnimationCurve speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
		}

		[System.Serializable]
		public class PlaceSettings
		{
			public LayerMask placeLayers;
			public LayerTypes placeTargetLayer;
			public LayerTypes colliderLayer;
			/// <summary>
			/// Defaults to 6, which is longer than the 3.5 default interact range above.
			/// </summary>
			public float range = 6f;
			public float height = 0.5f;
			public float massModifier = 1f;
			public float colliderRadius = 0.2f;
		}
	}
}
