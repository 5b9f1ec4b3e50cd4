/*
 * Serializable read-only bundle of weapon data attached to an animation event: a weapon index and
 * config, show flags, draw state, model effects and hitbox parameters, exposed through getters
 * with no logic of its own.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class WeaponAnimEventProperty
	{
		[SerializeField]
		private int weaponIndex = default;
		[SerializeField]
		private WeaponConfig weapon = default;
		[SerializeField]
		private WeaponShowFlags showFlags = default;
		[SerializeField]
		private WeaponDrawStates drawState = default;
		/// <summary>
		/// The ModelFX and HitboxParams getters return the stored arrays themselves, so a caller
		/// that edits an element edits this property.
		/// </summary>
		[SerializeField]
		private EntityModelFX[] modelFX = default;
		[SerializeField]
		private EntityHitboxParams[] hitboxParams = default;

		public int WeaponIndex => weaponIndex;
		public WeaponConfig Weapon => weapon;
		public WeaponShowFlags ShowFlags => showFlags;
		public WeaponDrawStates DrawState => drawState;
		public EntityModelFX[] ModelFX => modelFX;
		public EntityHitboxParams[] HitboxParams => hitboxParams;
	}
}
