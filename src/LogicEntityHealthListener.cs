/*
 * Forwards each registered entity's health notifications (life change, damage, death) into
 * inspector-wired UnityEvents, on top of the base class's destroy forwarding. The base class
 * decides which entities are registered; this class only adds or removes handlers on the entity's
 * health component, found through the Health component flag. Entities without that component get
 * just the base handling.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	namespace Logic
	{
		public class LogicEntityHealthListener : LogicEntityListener
		{
			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityLifeAmountChange;

			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityTakeDamage;

			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityKilled;


			// =========================================================================
			// Registration
			// =========================================================================
			protected override void RegisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
				{
					// Each handler is attached only if its UnityEvent has persistent (inspector)
					// listeners, so an unused event costs no subscription; runtime AddListener
					// calls are not counted.
					if (OnEntityLifeAmountChange.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityLifeAmountChange += OnEntityLifeAmountChangeEvent;
					}

					if (OnEntityTakeDamage.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityTakeDamage += OnEntityTakeDamageEvent;
					}

					if (OnEntityKilled.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityKilled += OnEntityKilledEvent;
					}
				}

				base.RegisterEntityEvents(entityBehaviour);
			}

			protected override void DeregisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
				{
					// Mirrors the checks in RegisterEntityEvents, so each handler is removed only
					// under the same test that added it.
					if (OnEntityLifeAmountChange.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityLifeAmountChange -= OnEntityLifeAmountChangeEvent;
					}

					if (OnEntityTakeDamage.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityTakeDamage -= OnEntityTakeDamageEvent;
					}

					if (OnEntityKilled.GetPersistentEventCount() > 0)
					{
						entityHealth.OnEntityKilled -= OnEntityKilledEvent;
					}
				}

				base.DeregisterEntityEvents(entityBehaviour);
			}


			// =========================================================================
			// Event
			// =========================================================================
			protected virtual void OnEntityLifeAmountChangeEvent(EntityBehaviour entityBehaviour)
			{
				// Handlers stay subscribed while listening is off; this guard is what silences
				// them.
				if (!IsListening || entityBehaviour == null)
				{
					return;
				}

				OnEntityLifeAmountChange?.Invoke(entityBehaviour);
			}

			protected virtual void OnEntityTakeDamageEvent(EntityBehaviour entityBehaviour)
			{
				if (!IsListening || entityBehaviour == null)
				{
					return;
				}

				OnEntityTakeDamage?.Invoke(entityBehaviour);
			}

			protected virtual void OnEntityKilledEvent(EntityBehaviour entityBehaviour)
			{
				if (!IsListening || entityBehaviour == null)
				{
					return;
				}

				OnEntityKilled?.Invoke(entityBehaviour);
			}
		}
	}
}
