/*
 * ScriptableObject asset for one attack: id, cooldown, animation index, ammo cost with a no-ammo
 * sound, blocker stim tags with a sound, and conditions. The id string becomes a PropertyName on
 * first read and is cached. OnValidate drops that cache so an edited id is picked up, and it
 * validates each condition. The sequence members are virtual and report no sequences, which
 * subclasses may override.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "WeaponAttack", menuName = "Entity/Weapon/Attacks/Attack")]
	public class WeaponAttack : ScriptableObject
	{
		[SerializeField]
		private string attackId = default;
		[SerializeField]
		private float cooldown = default;
		[Header("Animation")]
		[SerializeField]
		private int animationIndex = default;

		[Header("Cost")]
		[SerializeField]
		private Items.InventoryItemConfig ammoType = default;
		[SerializeField]
		private int ammoCost = default;
		[SerializeField]
		private Elnevel.Sound.SoundAsset noAmmoSound = default;

		[Header("Stim")]
		[SerializeField]
		private EntityStimTag[] blockerStimTags = default;
		[SerializeField]
		private Elnevel.Sound.SoundAsset blockerStimSound = default;

		[SerializeField]
		private EntityPropertyCondition[] conditions = Array.Empty<EntityPropertyCondition>();


		/// <summary>
		/// Cache behind AttackId, meaningful only while HasPropertyId is true.
		/// </summary>
		private PropertyName attackPropertyId = default;
		public PropertyName AttackId => GetPropertyId();
		public EntityPropertyCondition[] Conditions => conditions;
		/// <summary>
		/// Reports zero for a null conditions array.
		/// </summary>
		public int ConditionCount => conditions == null ? 0 : conditions.Length;
		public float Cooldown => cooldown;
		public int AnimationIndex => animationIndex;
		/// <summary>
		/// Fixed at zero here, in line with GetSequence and TryGetSequence, which return no
		/// sequence.
		/// </summary>
		public int SequenceCount => 0;
		public int AmmoCostQuantity => ammoCost;
		public Items.InventoryItemConfig AmmoType => ammoType;
		public Elnevel.Sound.SoundAsset NoAmmoSound => noAmmoSound;
		public int BlockerStimTagCount => blockerStimTags.Length;
		public EntityStimTag[] BlockerStimTags => blockerStimTags;
		public Elnevel.Sound.SoundAsset BlockerStimSound => blockerStimSound;

		private bool HasPropertyId { get; set; }

		private void OnValidate()
		{
			// Clearing the cache makes the next AttackId read rebuild the PropertyName from the
			// possibly edited attackId string.
			if (HasPropertyId)
				ClearPropertyId();

			// i holds the length and j walks up from 0, so each condition gets exactly one
			// OnValidate call.
			for (int i = conditions.Length, j = 0; j < i; j++)
				conditions[j].OnValidate();
		}

		/// <summary>
		/// The first call builds the PropertyName and sets HasPropertyId. Later calls return the
		/// cached value until ClearPropertyId runs.
		/// </summary>
		private PropertyName GetPropertyId()
		{
			if (!HasPropertyId)
			{
				attackPropertyId = new PropertyName(attackId);
				HasPropertyId = true;
			}

			return attackPropertyId;
		}

		private void ClearPropertyId()
		{
			attackPropertyId = default;
			HasPropertyId = false;
		}

		public virtual WeaponSequence GetSequence(int index) { return null; }
		public virtual bool TryGetSequence(int index, out WeaponSequence sequence)
		{
			sequence = null;
			return false;
		}
	}
}
