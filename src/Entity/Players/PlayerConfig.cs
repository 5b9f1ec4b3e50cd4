/*
 * Player entity asset whose only setting here is the interact group. That group nests carry
 * settings (default physics, block layer, throw forces and distances) and pickup settings (instant
 * flag, offset, speed and curve), plus the placement collider layer, layer mask, mass modifier and
 * radius.
 */
using UnityEngine;

namespace Elnevel.Entity.Players
{
	[CreateAssetMenu(fileName = "Player", menuName = "Entities/Players/Player", order = 1)]
	public class PlayerConfig : EntityConfig
	{
		[Header("Settings")]
		[SerializeField] private InteractSettings interact;

		[System.Serializable]
		public class InteractSettings
		{
			public CarrySettings carrying;
			public PickupSettings pickups;

			public LayerTypes placeColliderLayer;
			public LayerMask placeLayers;
			public float placePickupMassModifier = 1f;
			public float placeColliderRadius = 0.2f;
		}

		[System.Serializable]
		public class CarrySettings
		{
			public PhysicsConfig defaultPhysics;
			public LayerMask blockLayer;
			public float throwForce = 25f;
			public float throwMoveForce = 30f;
			public float maxDistance = 1f;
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
	}
}
