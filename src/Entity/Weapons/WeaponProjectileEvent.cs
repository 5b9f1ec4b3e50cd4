/*
 * Serializable settings for spawning projectiles from a weapon event. They cover which projectile
 * and how many, launch origin options, aim and aim-block layers, tracking lead, force and torque,
 * parabolic flight options and cook time. Values are read-only; GetSpawnForce is the only
 * computation.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponProjectileEvent
	{
		public bool UseAmmoType { get { return useAmmoType; } }
		public bool UseCameraPosition { get { return useCameraPosition; } }
		public bool UseOwnerModel { get { return useOwnerModel; } }
		public bool TrackTarget { get { return trackTarget; } }
		public bool ApplyInputStrengthAsForce { get { return applyInputStrengthAsForce; } }
		public float AimBlockCheckDistance { get { return aimBlockCheckDistance; } }
		public LayerMask AimLayers { get { return aimLayers; } }
		public LayerMask AimBlockLayers { get { return aimBlockLayers; } }
		public Vector3 TrackLeadAmount { get { return trackLeadAmount; } }
		public ProjectileConfig Projectile { get { return projectile; } }
		public EntityBoneAttachParams Attachment { get { return attachment; } }
		public int SpawnCount { get { return spawnCount; } }
		public float SpawnForce { get { return spawnForce; } }
		public Vector3 SpawnTorque { get { return spawnTorque; } }
		public bool ApplyCookTime { get { return applyCookTime; } }
		public float CookTime { get { return cookTime; } }
		public bool TryParabolicMotion { get { return tryParabolicMotion; } }
		public float ParabolaFlightTime { get { return parabolaFlightTime; } }
		public Vector2 ParabolicMotionLandPlanarOffset { get { return parabolicMotionLandPlanarOffset; } }

		[SerializeField] private bool useAmmoType;
		/// <summary>
		/// Min is an inspector clamp on this int, keeping at least one spawn when edited there.
		/// </summary>
		[SerializeField, Min(1.0f)] private int spawnCount = 1;
		[SerializeField] private ProjectileConfig projectile;
		[SerializeField] private bool useCameraPosition;
		[SerializeField] private bool useOwnerModel;
		[SerializeField] private EntityBoneAttachParams attachment;

		[Header("Aiming")]
		[SerializeField] private float aimBlockCheckDistance = 5.0f;
		[SerializeField] private LayerMask aimLayers;
		/// <summary>
		/// Both masks default to 0 (Nothing) until layers are assigned.
		/// </summary>
		[SerializeField] private LayerMask aimBlockLayers;

		[Header("Tracking")]
		[SerializeField] private bool trackTarget;
		[SerializeField] private Vector3 trackLeadAmount;

		[Header("Motion")]
		[SerializeField] private float spawnForce = 2000.0f;
		[SerializeField] private Vector3 spawnTorque = Vector3.zero;
		[SerializeField] private bool applyInputStrengthAsForce;
		[SerializeField] private bool tryParabolicMotion;
		[SerializeField] private float parabolaFlightTime = 2.0f;
		[SerializeField] private Vector2 parabolicMotionLandPlanarOffset;

		[Header("Cooking")]
		[SerializeField] private bool applyCookTime;
		[SerializeField] private float cookTime;

		/// <summary>
		/// Returns spawnForce unchanged unless applyInputStrengthAsForce is set. In that case the
		/// default 2000 with strength 0.5 gives 1000. Nothing clamps the strength, so 0 gives no
		/// force and a negative value reverses the sign.
		/// </summary>
		public float GetSpawnForce(float inputStrength)
		{
			float force = spawnForce;
			if (applyInputStrengthAsForce)
			{
				force *= inputStrength;
			}
			return force;
		}
	}
}
