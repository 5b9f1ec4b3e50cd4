/*
 * Serializable effect entry pairing a bone with a sound index, a VFX system and a sound asset.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class WeaponFXEntry
	{
		[SerializeField]
		private EntityBoneConfig bone = default;
		public int soundIndex;
		public Elnevel.VFX.VFXSystem system;
		public Elnevel.Sound.SoundAsset sound;
		/// <summary>
		/// Starts at -1, unlike soundIndex, which starts at 0.
		/// </summary>
		public int fxIndex = -1;
	}
}
