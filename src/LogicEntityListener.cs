/*
 * Gathers entities from a list of links and an optional link group, keeps them in a de-duplicated
 * list, and follows each link as its entity is set or cleared. RegisterTargets, called once by the
 * base class on first activation, wires every link. Each entity that appears goes through
 * RegisterEntity, which calls the virtual RegisterEntityEvents that subclasses extend. A cleared
 * entity is unwound through DeregisterEntityEvents.
 */
using Elnevel.Entity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	namespace Logic
	{
		public class LogicEntityListener : LogicListener
		{
			[SerializeField]
			private EntityLinkGroup targetGroup;

			[SerializeField]
			private EntityLink[] targetLinks;

			[SerializeField]
			private UnityEvent<EntityBehaviour> OnEntityDestroyed;

			private List<EntityBehaviour> entityList;


			// =========================================================================
			// Registration
			// =========================================================================
			protected override void RegisterTargets()
			{
				int targetCount = targetLinks.Length;

				if (targetCount > 0)
				{
					for (int i = 0; i < targetCount; i++)
					{
						RegisterLink(targetLinks[i]);
					}
				}

				if (targetGroup)
				{
					targetCount = targetGroup.GroupCount;

					if (targetCount > 0)
					{
						for (int i = 0; i < targetCount; i++)
						{
							RegisterLink(targetGroup.GetLink(i));
						}
					}
				}
			}

			private void RegisterLink(EntityLink link)
			{
				// Registers the link's current entity now, then subscribes so that later
				// assignments and clears register and deregister automatically.
				if (link.HasEntity)
				{
					RegisterEntity(link.EntityBehaviour);
				}

				link.OnSetEntity += RegisterEntity;
				link.OnClearEntity += DeregisterEntity;
			}

			private void DeregisterLink(EntityLink link)
			{
				if (link.HasEntity)
				{
					DeregisterEntity(link.EntityBehaviour);
				}

				link.OnSetEntity -= RegisterEntity;
				link.OnClearEntity -= DeregisterEntity;
			}

			private void RegisterEntity(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour == null)
				{
					return;
				}

				if (entityList == null)
				{
					entityList = new List<EntityBehaviour>();
				}

				// An entity reachable through several links, or through both the array and the
				// group, is registered only once, so its handlers are never subscribed twice.
				if (!entityList.Contains(entityBehaviour))
				{
					RegisterEntityEvents(entityBehaviour);
					entityList.Add(entityBehaviour);
				}
			}

			protected virtual void RegisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				// Subscribes to destruction only when the UnityEvent has inspector-assigned
				// listeners.
				if (OnEntityDestroyed.GetPersistentEventCount() > 0)
				{
					entityBehaviour.OnEntityDestroy += OnEntityDestroyedEvent;
				}
			}

			private void DeregisterEntity(EntityBehaviour entityBehaviour)
			{
				if (entityBehaviour == null)
				{
					return;
				}

				if (entityList.Contains(entityBehaviour))
				{
					DeregisterEntityEvents(entityBehaviour);
					entityList.Remove(entityBehaviour);
				}
			}

			protected virtual void DeregisterEntityEvents(EntityBehaviour entityBehaviour)
			{
				if (OnEntityDestroyed.GetPersistentEventCount() > 0)
				{
					entityBehaviour.OnEntityDestroy -= OnEntityDestroyedEvent;
				}
			}


			// =========================================================================
			// Event
			// =========================================================================
			protected virtual void OnEntityDestroyedEvent(EntityBehaviour entityBehaviour)
			{
				// Unlike the subclass handlers, this one does not check IsListening, so
				// destruction is forwarded even while listening is off.
				if (entityBehaviour == null)
				{
					return;
				}

				OnEntityDestroyed?.Invoke(entityBehaviour);
			}
		}
	}
}
