/*
 * Passes when the target AI's alert level lies in the inclusive range minAlertLevel to
 * maxAlertLevel; a target with no AI entity or no Sense component also passes.
 */
using UnityEngine;
using Elnevel.AI;
using Elnevel.Entity;

namespace Elnevel.Logic
{
	public class LogicConditionAIAlertLevel : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private AIAlertLevel minAlertLevel;
		[SerializeField]
		private AIAlertLevel maxAlertLevel;

		public override bool GetResult()
		{
			if (target.TryFindEntity(out AIEntity entity) && entity.HasComponent(Entity.AI.AIComponentFlags.Sense))
			{
				AI.AIAlertLevel alertLevel = entity.Sense.AlertLevel;
				// Outside of range
				if (alertLevel < minAlertLevel || alertLevel > maxAlertLevel)
					return GetResult(false);
			}

			return GetResult(true);
		}
	}
}
