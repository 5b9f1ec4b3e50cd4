/*
 * Player version of life detection that adds vetoes from the player's equipment on top of the base
 * rule. The equipment component is cached at entity initialisation. While the journal or inventory
 * is open, detection is blocked unless the config allows it.
 */
using UnityEngine;

using Elnevel.Players;

namespace Elnevel.Entity
{
	// 
	// PlayerDetectLife
	// -------------------- 
	//
	public class PlayerDetectLife : EntityDetectLife
	{
		private PlayerEquipment equipment;

		protected override void OnEntityInitialize()
		{
			base.OnEntityInitialize();

			// Without an equipment component the field stays null, and only the base rule applies.
			if (entityBehaviour.TryGetComponent<PlayerEquipment>(EntityComponentFlags.Equipment, out var playerEquipment))
			{
				equipment = playerEquipment;
			}
		}

		protected override bool AllowDetectLife()
		{
			bool allow = base.AllowDetectLife();

			if (!allow)
				return allow;

			// Each check returns false as soon as one open screen is disallowed. The base result
			// must already be true to reach here.
			if (equipment)
			{
				if (!config.AllowInJournal && equipment.IsJournalOpen)
				{
					allow = false;
					return allow;
				}

				if (!config.AllowInInventory && equipment.IsInventoryOpen())
				{
					allow = false;
					return allow;
				}
			}

			return allow;
		}
	}
}
