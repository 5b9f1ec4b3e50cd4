/*
 * Extends the entity listener so that entities which are breakable groups also forward their
 * damage and group-break notifications into inspector-wired UnityEvents, alongside the base
 * class's destroy handling. Subscriptions are added when the base class registers an entity and
 * removed when it deregisters it. Each forwarded call is dropped while listening is off.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	namespace Logic
	{
		public class LogicEntityBreakableListener : LogicEntityListener
		{
			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityBreakableDamage;

			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityBreakableBreak;


			// =========================================================================
			// Registration
			// =========================================================================
			protected override void RegisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour is BreakableGroup breakableGroup)
				{
					// A handler is attached only when the UnityEvent has inspector-assigned
					// listeners; listeners added at runtime with AddListener do not count toward
					// GetPersistentEventCount, so they are not reached through this path.
					if (OnEntityBreakableDamage.GetPersistentEventCount() > 0)
					{
						breakableGroup.OnBreakableDamage += OnEntityBreakableDamageEvent;
					}

					if (OnEntityBreakableBreak.GetPersistentEventCount() > 0)
					{
						breakableGroup.OnBreakableGroupBreak += OnEntityBreakableBreakEvent;
					}
				}

				base.RegisterEntityEvents(entityBehaviour);
			}

			protected override void DeregisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour is BreakableGroup breakableGroup)
				{
					if (OnEntityBreakableDamage.GetPersistentEventCount() > 0)
					{
						breakableGroup.OnBreakableDamage -= OnEntityBreakableDamageEvent;
					}

					if (OnEntityBreakableBreak.GetPersistentEventCount() > 0)
					{
						breakableGroup.OnBreakableGroupBreak -= OnEntityBreakableBreakEvent;
					}
				}

				base.DeregisterEntityEvents(entityBehaviour);
			}


			// =========================================================================
			// Event
			// =========================================================================
			protected virtual void OnEntityBreakableDamageEvent(EntityBehaviour entityBehaviour)
			{
				// Subscriptions stay attached while listening is off; this check is what mutes
				// them.
				if (entityBehaviour == null || !IsListening)
				{
					return;
				}

				OnEntityBreakableDamage?.Invoke(entityBehaviour);
			}

			protected virtual void OnEntityBreakableBreakEvent(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour == null || !IsListening)
				{
					return;
				}

				OnEntityBreakableBreak?.Invoke(entityBehaviour);
			}
		}
	}
}
