/*
 * Serializable settings for a weapon event that spawns an entity: the entity config, its bone
 * attachment, an optional VFX system, a transform-scaler flag, and flags for triggering spawn
 * logic and for requiring a combat target first.
 */
using Elnevel.VFX;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponSpawnEvent
	{
		public EntityConfig SpawnEntity { get { return spawnEntity; } }
		public EntityBoneAttachParams Attachment { get { return attachment; } }
		public VFXSystem VFX { get { return vfx; } }
		public bool HasTransformScaler { get { return hasTransformScaler; } }
		public bool TriggerSpawnLogic { get { return triggerSpawnLogic; } }
		public bool RequireCombatTargetToTriggerSpawnLogic { get { return requireCombatTargetToTriggerSpawnLogic; } }

		[SerializeField] private EntityConfig spawnEntity;
		[SerializeField] private EntityBoneAttachParams attachment;
		[SerializeField] private VFXSystem vfx;
		[SerializeField] private bool hasTransformScaler;

		[Header("Weapon Spawn Logic")]
		[SerializeField] private bool requireCombatTargetToTriggerSpawnLogic;
		[SerializeField] private bool triggerSpawnLogic;
	}
}
