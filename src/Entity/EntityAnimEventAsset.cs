/*
 * Data asset for one animation event, read by EntityAnimEventListener. The listener drops the
 * event when the playing clip's weight falls outside the min–max window. It then picks an
 * instigator from InstigatorType and passes it along with the model payload (FX and hitbox
 * params), the equipment payload and the sound payload. The base listener leaves the equipment
 * payload to subclasses, because its PlayEquipmentEvent does nothing.
 */
using System;
using UnityEngine;

using Elnevel.AI;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Sound;

namespace Elnevel.Entity
{
	//
	// EntityAnimEventAsset
	// -------------------- 
	//
	[CreateAssetMenu(fileName = "EntityAnimEvent", menuName = "Animation/Entity/Animation Event Asset")]
	public class EntityAnimEventAsset : ScriptableObject
	{
		[Serializable]
		public class ModelSettings
		{
			[SerializeField] private EntityModelFX[] modelFX = Array.Empty<EntityModelFX>();
			[SerializeField] private EntityHitboxParams[] hitboxParams;

			public EntityModelFX[] ModelFX => modelFX;
			public EntityHitboxParams[] HitboxParams => hitboxParams;
		}

		[Serializable]
		public class EquipmentSettings
		{
			[SerializeField] private WeaponAnimEventProperty[] weapons;

			public WeaponAnimEventProperty[] WeaponProperties => weapons;
		}

		[Serializable]
		public class SoundSettings
		{
			[SerializeField] private SoundAsset soundAsset;
			[SerializeField] private EntitySoundCueParams soundCue;
			/// <summary>
			/// When false, the listener skips the whole sound event, both asset and cue, if the
			/// cue's channel and index are already playing.
			/// </summary>
			[SerializeField] private bool allowChannelInterrupt = true;

			public SoundAsset SoundAsset => soundAsset;
			public EntitySoundCueParams SoundCue => soundCue;
			public bool AllowChannelInterrupt => allowChannelInterrupt;
		}

		[SerializeField] private string animationId;
		/// <summary>
		/// The window is inclusive. For example, with min 0.5 and max 1, a clip weight of 0.3 drops
		/// the event and 0.5 plays it.
		/// </summary>
		[SerializeField, Range(0, 1)] private float animationWeightMin;
		[SerializeField, Range(0, 1)] private float animationWeightMax = 1f;
		/// <summary>
		/// Self uses the entity's GameObject and DamageInstigator uses the last damage event's
		/// instigator. Any other value, or a failed damage lookup, falls back to the listener's own
		/// GameObject.
		/// </summary>
		[SerializeField] private EntityAnimEventInstigatorFlags instigatorType;
		[SerializeField, EnumMask] private AIDetectSortFlags instigatorSortFlags;

		[Header("Properties")]
		[SerializeField] private ModelSettings model;
		[SerializeField] private EquipmentSettings equipment;
		[SerializeField] private SoundSettings sound;

		public string AnimationId => animationId;
		public float AnimationWeightMin => animationWeightMin;
		public float AnimationWeightMax => animationWeightMax;
		public EntityAnimEventInstigatorFlags InstigatorType => instigatorType;
		public AIDetectSortFlags InstigatorSortFlags => instigatorSortFlags;
		
		public ModelSettings Model => model;
		public EquipmentSettings Equipment => equipment;
		public SoundSettings Sound => sound;
	}
}
