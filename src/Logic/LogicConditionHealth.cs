/*
 * Checks whether linked or target entities are alive or dead.
 */
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.Logic
{
	public class LogicConditionHealth : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private bool isAlive;
		[SerializeField]
		private bool isDead;

		public override bool GetResult()
		{
			bool hasPassed = false;
			EntityBehaviour entity;

			// With a group, the condition passes as soon as any member passes; entityLink and
			// target are then ignored.
			if(entityLinkGroup)
			{
				int max = entityLinkGroup.GroupCount;

				for(int i = 0; !hasPassed && i < max; i++)
				{
					if(entityLinkGroup.TryGetEntity(i, out entity))
						hasPassed = GetResult(entity);
					else
						hasPassed = false;
				}

				return GetResult(hasPassed);
			}
			
			if(entityLink && entityLink.TryGetEntity(out entity))
				hasPassed = GetResult(entity);
				
			// When the target holds an entity, its result replaces the entityLink result.
			if(target && target.TryFindEntity(out entity))
				hasPassed = GetResult(entity);

			return GetResult(hasPassed);
		}

		private bool GetResult(EntityBehaviour entity)
		{
			// An entity without a health component fails; with both isAlive and isDead set, either
			// state passes.
			if(entity && entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
			{
				if(isAlive)
				{
					if(entityHealth.IsAlive)
						return true;
				}
				
				if(isDead)
				{
					if(entityHealth.IsDead)
						return true;
				}
			}

			return false;
		}
	}
}
