/*
 * Defines a breakable world entity's tunable data as an asset created from the
 * Entity/World/Breakable menu. It holds a scale amount, two portal-window modifiers that each
 * default to 1, and a break sound, and exposes each of them through a read-only property.
 */
using Elnevel.FX;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
	[CreateAssetMenu(fileName = "BreakableConfig", menuName = "Entity/World/Breakable")]
	public class BreakableConfig : EntityConfig
	{
		[Header("Breakable")]
		[SerializeField]
		private float scaleAmount = 1f;
		[SerializeField]
		private float portalWindowRangeModifier = 1f;
		[SerializeField]
		private float portalWindowFadeTimeMultiplier = 1f;

		[SerializeField]
		private SoundAsset breakSound;

		public float ScaleAmount => scaleAmount;
		public float PortalWindowRangeModifier => portalWindowRangeModifier;
		public float PortalWindowFadeTimeMultiplier => portalWindowFadeTimeMultiplier;

		public SoundAsset BreakSound => breakSound;
	}
}
