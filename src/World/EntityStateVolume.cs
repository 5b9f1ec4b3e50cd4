/*
 * Applies a fall damage modifier to entities on the chosen layers while they are inside this
 * trigger, and resets it to 1 when they leave. Each entity that enters is listed and subscribed to
 * its destroy event, so a destroyed entity is taken off the list.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.World
{
	public class EntityStateVolume : MonoBehaviour
	{
		[SerializeField] private LayerMask entityLayers = LayerHelper.CreateMask(LayerTypes.Player);

		[Header("Mobility")]
		[SerializeField] private float fallDamageModifier = 1.0f;

		private List<EntityBehaviour> entityList;

		private bool HasInitialized { get; set; }

		private void Initialize()
		{
			entityList = new List<EntityBehaviour>();

			HasInitialized = true;
		}

		private void OnTriggerEnter(Collider other)
		{
			if (other.TryFindEntity(out EntityBehaviour behaviour) && LayerHelper.Contains(entityLayers, behaviour.gameObject))
			{
				if (!HasInitialized)
					Initialize();

				// A modifier of 1 is skipped on entry, because 1 is the value restored on exit.
				if (!Mathf.Approximately(fallDamageModifier, 1.0f) && behaviour.TryGetComponent(out EntityMobility mobility))
				{
					mobility.SetFallDamageModifier(fallDamageModifier);
				}

				behaviour.OnEntityDestroy += OnEntityDestroyed;

				entityList.Add(behaviour);
			}
		}

		private void OnTriggerExit(Collider other)
		{
			// An exit is handled only for entities recorded on entry, which also keeps the
			// unsubscribe paired with the earlier subscribe.
			if (HasInitialized && other.TryFindEntity(out EntityBehaviour behaviour) && LayerHelper.Contains(entityLayers, behaviour.gameObject) && entityList.Contains(behaviour))
			{
				if (behaviour.TryGetComponent(out EntityMobility mobility))
				{
					mobility.SetFallDamageModifier(1.0f);
				}

				behaviour.OnEntityDestroy -= OnEntityDestroyed;

				entityList.Remove(behaviour);
			}
		}

		private void OnEntityDestroyed(EntityBehaviour entityBehaviour)
		{
			if (entityBehaviour != null)
			{
				entityBehaviour.OnEntityDestroy -= OnEntityDestroyed;
			}

			entityList.Remove(entityBehaviour);
		}
	}
}
