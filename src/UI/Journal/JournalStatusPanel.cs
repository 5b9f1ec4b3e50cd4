/*
 * Fills the journal's status page from the journal owner's components. The life and mind condition
 * displays come from the health component, and a beast-form mode can replace the life condition
 * id. Every item quantity display is then updated with the player. Nothing happens unless the
 * panel is open and both the journal and its owner exist.
 */
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;

namespace Elnevel.UI.Journal
{
	public class JournalStatusPanel : JournalPanel
	{
		[HeaderAttribute("Status")]

		[SerializeField]
		private JournalStatusElement lifeConditionDisplay;

		[SerializeField]
		private JournalStatusElement mindConditionDisplay;

		[SerializeField]
		private JournalStatusElement[] itemQuantityDisplay;

		[SerializeField]
		private JournalStatusElement effectListDisplay;

		public override void ApplyMode(JournalModes mode)
		{
			if (!IsOpen || !journal)
			{
				return;
			}

			PlayerEntity player = journal.Owner;

			if (!player)
			{
				return;
			}

			if (player.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
			{
				// An empty id means no beast-form override; the check below compares against
				// string.Empty.
				string lifeConditionId = string.Empty;
				if (player.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastFormComponent))
				{
					if (beastFormComponent.TryGetBeastFormMode(out EntityBeastFormMode beastFormMode))
					{
						lifeConditionId = beastFormMode.JournalLifeConditionPropertyId;
					}
				}

				if (health.TryGetCondition(out EntityHealthConditionProperty lifeConditionProperty))
				{
					if (lifeConditionDisplay)
					{
						// The beast-form id wins only if the display defines a property for it;
						// otherwise the health condition id is shown.
						if (lifeConditionId != string.Empty && lifeConditionDisplay.HasProperty(lifeConditionId))
						{
							lifeConditionDisplay.SetProperty(lifeConditionId);
						}
						else
						{
							lifeConditionDisplay.SetProperty(lifeConditionProperty.ConditionId);
						}
					}
				}

				if (health.TryGetSanityCondition(out EntityHealthConditionProperty sanityConditionProperty))
				{
					if (mindConditionDisplay)
					{
						mindConditionDisplay.SetProperty(sanityConditionProperty.ConditionId);
					}
				}
			}

			// Runs even when the player has no health component; each element is given 0 and the
			// player.
			int quantity = itemQuantityDisplay.Length;
			if (quantity > 0)
			{
				for (int i = 0; i < quantity; i++)
				{
					itemQuantityDisplay[i].SetProperty(0, player);
				}
			}
		}
	}
}
