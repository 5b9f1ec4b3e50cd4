/*
 * Serializable hitscan settings: ray count, width, distance and hit layers, an optional tracer
 * with its bone attachment, and a debug switch, all read-only.
 */
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponHitscanEvent
	{
		public bool UseOwnerModel { get { return useOwnerModel; } }
		public int RayCount { get { return rayCount; } }
		public float RayWidth { get { return rayWidth; } }
		public float RayDistance { get { return rayDistance; } }
		public LayerMask RayHitLayers { get { return rayHitLayers; } }
		public TracerFX Tracer { get { return tracerFX; } }
		public EntityBoneAttachParams Attachment { get { return attachment; } }
		public bool DebugMode { get { return debugMode; } }

		[SerializeField] private bool useOwnerModel;
		/// <summary>
		/// Min clamps the value only when it is edited in the inspector, keeping at least one ray
		/// there.
		/// </summary>
		[SerializeField, Min(1.0f)] private int rayCount = 1;
		[SerializeField] private float rayWidth;
		[SerializeField] private float rayDistance = 5.0f;
		/// <summary>
		/// A LayerMask's default value is 0 (Nothing), so rays match no layer until one is set.
		/// </summary>
		[SerializeField] private LayerMask rayHitLayers;


		[Header("Tracer")]
		[SerializeField] private TracerFX tracerFX;
		[SerializeField] private EntityBoneAttachParams attachment;

		[Header("Debug")]
		[SerializeField] private bool debugMode;
	}
}
