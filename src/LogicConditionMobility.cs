/*
 * Condition that passes when the target resolves to a player entity whose crouch state matches one
 * of the enabled flags, and fails for any other or missing target.
 */
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;

namespace Elnevel
{
	namespace Logic
	{
		public class LogicConditionMobility : LogicCondition
		{
			[SerializeField]
			private bool standing;

			[SerializeField]
			private bool crouching;


			// =========================================================================
			// Logic
			// =========================================================================
			public override bool GetResult()
			{
				if (target && target.TryFindEntity(out EntityBehaviour entityBehaviour))
				{
					if (entityBehaviour is PlayerEntity playerEntity)
					{
						// With both flags on, either state passes; with both off, the check falls
						// through to false.
						if (standing && !playerEntity.Mobility.IsCrouching)
						{
							return GetResult(true);
						}

						if (crouching && playerEntity.Mobility.IsCrouching)
						{
							return GetResult(true);
						}
					}
				}

				return GetResult(false);
			}
		}
	}
}
