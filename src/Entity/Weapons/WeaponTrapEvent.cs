/*
 * Serializable trap placement settings: trap config, bone attachment, place-point flag, direction,
 * radius, blocking layers and spawn force. The defaults are direction +Z (0,0,1), radius 0.5,
 * force 100 and an empty block mask.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponTrapEvent
	{
		public TrapConfig Trap { get { return trap; } }
		public EntityBoneAttachParams Attachment { get { return attachment; } }
		public bool UsePlacePoint { get { return usePlacePoint; } }
		public Vector3 PlaceDirection { get { return placeDirection; } }
		public float PlaceRadius { get { return placeRadius; } }
		public LayerMask PlaceBlockLayer { get { return placeBlockLayer; } }
		public float SpawnForce { get { return spawnForce; } }

		[SerializeField] private TrapConfig trap;
		[SerializeField] private EntityBoneAttachParams attachment;
		[SerializeField] private bool usePlacePoint;
		[SerializeField] private Vector3 placeDirection = new Vector3(0.0f, 0.0f, 1.0f);
		[SerializeField] private float placeRadius = 0.5f;
		[SerializeField] private LayerMask placeBlockLayer;
		[SerializeField] private float spawnForce = 100.0f;
	}
}
