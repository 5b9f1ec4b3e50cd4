/*
 * Entity behaviour for a weapon attachment that exposes its config as a WeaponAttachmentConfig and
 * records, through SetWeapon and ClearWeapon, the weapon it is mounted on.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponAttachment : EntityBehaviour
	{
		bool isAttached;
		WeaponEntity weapon;

		public WeaponAttachmentConfig Config => config;
		WeaponAttachmentConfig config => base.config as WeaponAttachmentConfig;

		public void SetWeapon( WeaponEntity weapon )
		{
			this.weapon = weapon;
			isAttached = true;
		}

		public void ClearWeapon()
		{
			this.weapon = null;
			isAttached = false;
		}		
	}
}
