/*
 * Decides, per spawn, whether an entity is created and which entity and how many, based on a list
 * of difficulty modifiers, then applies those modifiers to the created object. OnBeforeInstantiate
 * returns whether to spawn and may rewrite the spawn's entity and quantity. OnAfterInstantiate
 * passes the created instance's GameObject to each applicable modifier.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elnevel.Entity
{
	public class DifficultySpawnModifier : EntitySpawnModifier
	{
		[SerializeField]
		private DifficultyModifier[] modifiers;

		private DifficultyLevels DifficultyLevel => GameManager.DifficultySettings.DifficultyLevel;

		/// <summary>
		/// Modifiers are checked in array order. An Active modifier can only veto, and otherwise
		/// lets the loop continue. The first applicable Quantity, SpawnQuantity or SpawnType
		/// modifier ends the loop, so later modifiers are never read.
		/// </summary>
		public override bool OnBeforeInstantiate(EntitySpawn spawn)
		{
			int numModifiers = modifiers.Length;

			if (numModifiers > 0)
			{
				for (int i = 0; i < numModifiers; i++)
				{
					var modifier = modifiers[i];

					if (modifier.ShouldApply())
					{
						switch (modifier.ModifierType)
						{
							case DifficultyModifierTypes.Active:
								bool isActive = modifier.UseTargetFlags ? modifier.HasKeyFlags() : modifier.IsActive;

								if (!isActive)
								{
									return false;
								}
								break;

							case DifficultyModifierTypes.Quantity:
								var quantityValue = modifier.QuantityValue;
								// Only gates the spawn; the spawn's quantity is left untouched.
								return quantityValue.Quantity > 0;

							case DifficultyModifierTypes.SpawnQuantity:
								var spawnQuantityValue = modifier.SpawnQuantityValue;
								
								if(spawnQuantityValue.Entity)
									spawn.SpawnEntity = spawnQuantityValue.Entity;

								spawn.SpawnQuantity = spawnQuantityValue.Quantity;
								return spawnQuantityValue.Quantity > 0;

							case DifficultyModifierTypes.SpawnType:
								var spawnTypeValue = modifier.SpawnTypeValue;

								if (spawnTypeValue.Entity)
								{
									spawn.SpawnEntity = spawnTypeValue.Entity;
								}

								// Returns true even when no replacement entity was set and the
								// spawn has none.
								return true;
						}
					}
				}
			}

			// Reached when no modifier decided the outcome: spawn only if an entity is assigned,
			// so an empty modifier list needs an entity on the spawn.
			if (spawn.SpawnEntity != null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Unlike the pre-step, every modifier whose ShouldApply is true is applied here, whatever
		/// its type.
		/// </summary>
		public override void OnAfterInstantiate(EntitySpawn spawn, EntityBehaviour instance)
		{
			int numModifiers = modifiers.Length;

			if (numModifiers > 0)
			{
				for (int i = 0; i < numModifiers; i++)
				{
					var modifier = modifiers[i];

					if (modifier.ShouldApply())
					{
						modifier.ApplyModifier(instance.gameObject);
					}
				}
			}
		}
	}
}
