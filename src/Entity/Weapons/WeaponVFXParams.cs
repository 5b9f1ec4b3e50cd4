/*
 * Pairs a VFX system with the bone attachment used to place it.
 */
using System;
using Elnevel.VFX;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class WeaponVFXParams
	{
		public VFXSystem fxSystem;

		public EntityBoneAttachParams attachment;
	}
}
