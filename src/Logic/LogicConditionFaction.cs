/*
 * Passes when the target entity's faction is in the factions list.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Players;

namespace Elnevel.Logic
{
	public class LogicConditionFaction : LogicCondition
	{
		[SerializeField]
		private List<AIFaction> factions;

		public override bool GetResult()
		{
			if(TryGetEntityTarget(out EntityBehaviour entity))
			{
				AIFaction faction = null;

				// Players get their faction from the AI manager and AI entities from their own
				// Faction; no faction or no entity fails.
				if(entity is PlayerEntity player)
				{
					GameManager.AIManager.TryGetPlayerFaction(player, out faction);
				}
				else if(entity is AIEntity ai)
				{
					faction = ai.Faction;
				}
				
				if(faction != null)
					return GetResult(factions.Contains(faction));
			}

			return GetResult(false);
		}
	}
}
