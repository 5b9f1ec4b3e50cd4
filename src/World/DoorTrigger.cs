/*
 * Opens a door for AI entities that enter its trigger and closes it again when they leave. Each AI
 * with an interact component is asked to open the owner door on entry. If that fails, the AI is
 * tracked and Update retries the open every 0.2 seconds until it succeeds. On exit, the door is
 * closed and the entity dropped only when the AI reports that the door should close. An entity
 * killed while inside is removed through its health's killed event.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Logic;

namespace Elnevel.World
{
    public class DoorTrigger : MonoBehaviour
	{
		[SerializeField] private Logic.LogicTouchFlags touchFlags = Logic.LogicTouchFlags.AI;
		[SerializeField] private Door owner;

		/// <summary>
		/// The set gives fast duplicate checks and the list gives indexed iteration in Update.
		/// AddEntity and RemoveEntity change both together, so they hold the same entities.
		/// </summary>
		private HashSet<EntityBehaviour> entityHash;
		private List<EntityBehaviour> entityList;
		/// <summary>
		/// The subset of entities whose door opening has not yet succeeded and must be retried.
		/// </summary>
		private HashSet<EntityBehaviour> trackedEntityHash;

		private const float doorCheckTime = 0.2f;
		private float doorCheckTimer;

		public int EntityCount
		{
			get
			{
				if (!HasInitialized)
					return 0;

				return entityList.Count;
			}
		}

		private bool HasInitialized { get; set; }

		private void Initialize()
		{
			entityList = new List<EntityBehaviour>();
			entityHash = new HashSet<EntityBehaviour>();
			trackedEntityHash = new HashSet<EntityBehaviour>();

			HasInitialized = true;

			// Without an assigned owner, the door is looked up on this object first, then on the
			// direct parent only.
			if (!owner)
			{
				bool success = false;
				if (TryGetComponent(out owner))
				{
					success = true;
				}
				else if (transform.parent && transform.parent.TryGetComponent(out owner))
				{
					success = true;
				}

				if (!success)
				{
					Debug.LogWarning($"Door trigger {name} of door {(transform.parent ? transform.parent.name : "Unknown")} is missing an owner, and the owner could not be automatically found. AI will likely walk through this door!", gameObject);
				}
			}
		}

		public void AddEntity(EntityBehaviour entity, bool track)
		{
			if (!HasInitialized)
				Initialize();

			// Duplicates are ignored, so a second add neither changes the track flag nor
			// subscribes to the killed event again.
			if (!entityHash.Contains(entity))
			{
				entityList.Add(entity);
				entityHash.Add(entity);

				if (track)
				{
					trackedEntityHash.Add(entity);
				}
				
				if (entity.HasComponent(EntityComponentFlags.Health))
				{
					entity.Health.OnEntityKilled += RemoveEntity;
				}
			}
		}

		public void RemoveEntity(EntityBehaviour entity)
		{
			if (HasInitialized && entityHash.Contains(entity))
			{
				entityList.Remove(entity);
				entityHash.Remove(entity);

				if (trackedEntityHash.Contains(entity))
				{
					trackedEntityHash.Remove(entity);
				}

				if (entity.HasComponent(EntityComponentFlags.Health))
				{
					entity.Health.OnEntityKilled -= RemoveEntity;
				}
			}
		}

		private void Update()
		{
			if (HasInitialized && entityList.Count > 0)
			{
				// The timer starts at zero, so the first pass runs on the first Update after an
				// entity arrives. After that, a pass runs once 0.2 seconds have counted down,
				// about every 12 frames at 60 frames per second.
				if (doorCheckTimer > 0.0f)
				{
					doorCheckTimer -= Time.deltaTime;
				}
				else
				{   
					for (int i = 0; i < entityList.Count; ++i)
					{
						EntityBehaviour behaviour = entityList[i];
						
						if (trackedEntityHash.Contains(behaviour))
						{
							if (behaviour is AIEntity aiEntity)
							{
								// Handles opening the door again if the door was closed
								if (aiEntity.Interact.TryOpenDoor(owner))
								{
									// The entity stays in the list after a successful open, so its
									// exit can still close the door.
									trackedEntityHash.Remove(behaviour);
								}
							}
						}
					}

					doorCheckTimer = doorCheckTime;
				}
			}
		}

		private void OnTriggerEnter(Collider other)
		{
			if (!HasInitialized)
				Initialize();

			if (other.gameObject.TryFindEntity(out EntityBehaviour entity) && HasTouchFlag(LogicTouchFlags.AI))
			{
				if (entity is AIEntity ai && ai.HasComponent(AIComponentFlags.Interact))
				{
					bool track = !ai.Interact.TryOpenDoor(owner);
					AddEntity(entity, track);
				}
			}
		}

		private void OnTriggerExit(Collider other)
		{
			if (!HasInitialized)
				Initialize();

			if (other.gameObject.TryFindEntity(out EntityBehaviour entity))
			{
				if (entityHash.Contains(entity) && HasTouchFlag(LogicTouchFlags.AI))
				{
					if (entity is AIEntity ai && ai.HasComponent(AIComponentFlags.Interact))
					{
						if (ai.Interact.ShouldCloseDoor(owner))
						{
							ai.Interact.TryCloseDoor(owner);
							RemoveEntity(entity);
						}
					}
				}
			}
		}

		private bool HasTouchFlag(LogicTouchFlags flags)
		{
			return (touchFlags & flags) != 0;
		}
	}
}
