/*
 * Wraps one scene GameObject for the save system, holding its identity, save flags, the position
 * and rotation it was registered with, and the ISaveComponents attached to it. The id comes from
 * an ObjectGUID that has generated or has a link id; failing that, it comes from a spawn GUID, a
 * saved name, or the name and position. ShouldSave decides whether the object needs writing.
 * SaveData builds a SaveObjectData with the transform and each willing component's payload.
 * LoadData restores flags, transform and component state before applying the saved active state.
 * Components must go through AddComponent so both the set and the LoadID lookup hold them.
 */
using UnityEngine;
using System.Collections.Generic;
using Elnevel.Players;

namespace Elnevel.Saving
{
	public class SaveObject
	{
		public const string saveIdFormat = "{0}_{1}";
		/// <summary>
		/// This is a squared distance, so the threshold is 2.5 units: a move of 2 units (4) does
		/// not count as a change, but a move of 3 units (9) does.
		/// </summary>
		private const float distanceEpsilonSqr = 6.25f;
		private const float faceAngleEpsilon = 15f;
		private const int vectorDecimalPlaces = 2;

		public string name;
		private bool hasLinkId;
		public SaveObjectId id;
		public string entityId;
		public string linkId;
		private GameObject gameObject;
		private Transform tr;
		public Vector3 position;
		public Vector3 rotation;
		private SaveObjectFlags saveFlags;
		private SaveObjectType saveType;
		private HashSet<ISaveComponent> components;
		/// <summary>
		/// Scratch set that SaveData fills with components whose ShouldSave is true and empties
		/// again before returning.
		/// </summary>
		private HashSet<ISaveComponent> validComponents;
		/// <summary>
		/// Keyed by LoadID; a second component with the same LoadID replaces the first here while
		/// both stay in components.
		/// </summary>
		private Dictionary<string, ISaveComponent> componentLookup;

		public SaveObject(GameObject gameObject, SaveObjectType saveType)
		{
			this.gameObject = gameObject;
			this.saveType = saveType;
			name = gameObject.name;
			saveFlags = SaveObjectFlags.Active;
			linkId = string.Empty;
			tr = gameObject.transform;
			position = tr.position;
			rotation = tr.rotation.eulerAngles;
			components = new HashSet<ISaveComponent>();
			componentLookup = new Dictionary<string, ISaveComponent>();
			validComponents = new HashSet<ISaveComponent>();
			id = new SaveObjectId(name, position);
			// A GUID from ObjectGUID wins over the name-and-position id, which stays when there is
			// no such component or it has neither a generated GUID nor a link id.
			if (gameObject.TryGetComponent(out ObjectGUID guid) && (guid.HasGenerated || guid.HasLinkId))
			{
				id = new SaveObjectId(guid);
				linkId = guid.LinkId;
				hasLinkId = true;
			}
			else
				id = new SaveObjectId(name, position);
		}

		/// <summary>
		/// Position and rotation come from the arguments rather than the transform, so change
		/// checks compare against these values.
		/// </summary>
		public SaveObject(GameObject gameObject, string saveName, SaveObjectType saveType, bool spawned, string spawnGUID, string entityId, Vector3 position, Vector3 rotation)
		{
			this.gameObject = gameObject;
			this.saveType = saveType;
			this.entityId = entityId;
			this.position = position;
			this.rotation = rotation;
			name = gameObject.name;
			saveFlags = SaveObjectFlags.Active;
			linkId = string.Empty;
			tr = gameObject.transform;
			components = new HashSet<ISaveComponent>();
			componentLookup = new Dictionary<string, ISaveComponent>();
			validComponents = new HashSet<ISaveComponent>();
			// Id priority is the ObjectGUID first, then spawnGUID when spawned, else saveName as a
			// plain id with an empty guid.
			if (gameObject.TryGetComponent(out ObjectGUID guid) && (guid.HasGenerated || guid.HasLinkId))
			{
				id = new SaveObjectId(guid);
				linkId = guid.LinkId;
				hasLinkId = true;
			}
			else if (spawned)
				id = new SaveObjectId(spawnGUID);
			else
				id = new SaveObjectId { id = saveName, guid = string.Empty };
		}

		public SaveObject(GameObject gameObject, SaveObjectType saveType, SaveObjectId saveId, SaveObjectFlags saveFlags, string entityId, Vector3 position, Vector3 rotation)
		{
			this.gameObject = gameObject;
			this.saveType = saveType;
			this.entityId = entityId;
			this.position = position;
			this.rotation = rotation;
			this.saveFlags = saveFlags;
			name = gameObject.name;
			linkId = string.Empty;
			tr = gameObject.transform;
			components = new HashSet<ISaveComponent>();
			componentLookup = new Dictionary<string, ISaveComponent>();
			validComponents = new HashSet<ISaveComponent>();

			id = saveId;
			// A restored GUID is pushed back onto the ObjectGUID so the object keeps the identity
			// it was saved with.
			if (!string.IsNullOrEmpty(saveId.guid) && gameObject.TryGetComponent(out ObjectGUID guid))
				guid.SetGUID(saveId.guid);
		}

		public bool HasLinkId => hasLinkId;
		public GameObject GameObject => gameObject;
		public SaveObjectId SaveId => id;
		public string EntityId => entityId;
		public string LinkId => linkId;
		/// <summary>
		/// The name, an underscore, then the position's default Vector3 text.
		/// </summary>
		public string LegacySaveId => string.Format(saveIdFormat, name, position);
		public bool WasSpawned => saveFlags.HasFlag(SaveObjectFlags.Spawned);
		public int ComponentCount => components.Count;
		public Vector3 Position => position;
		public SaveObjectType SaveType => saveType;
		public SaveObjectFlags SaveFlags => saveFlags;

		/// <summary>
		/// Checks run in order: DontSave and a destroyed object refuse; an inactive or non-Active
		/// object, or a spawned one, always saves so that state is recorded; otherwise the object
		/// saves only when its transform moved or a component asks to.
		/// </summary>
		public bool ShouldSave()
		{
			if (saveFlags.HasFlag(SaveObjectFlags.DontSave))
				return false;

			if (gameObject == null)
				return false;

			if (!gameObject.activeSelf || !saveFlags.HasFlag(SaveObjectFlags.Active))
				return true;

			if (saveFlags.HasFlag(SaveObjectFlags.Spawned))
				return true;

			// With no components, an active, unspawned object reaches false here.
			if (components.Count > 0)
			{
				var flags = GetSaveComponentFlags();

				if (flags.HasFlag(SaveComponentFlags.Transform))
				{
					// Compares the live position with the registered one, not with the last saved
					// one.
					if (Vector3.SqrMagnitude(tr.position - position) >= distanceEpsilonSqr)
						return true;
				}

				foreach (var component in components)
				{
					if (component.ShouldSave)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// ORs every component's flags together, so one Transform component makes the whole object
		/// transform-saving.
		/// </summary>
		public SaveComponentFlags GetSaveComponentFlags()
		{
			SaveComponentFlags flags = SaveComponentFlags.None;

			if (components.Count > 0)
			{
				foreach (var component in components)
					flags |= component.SaveFlags;
			}

			return flags;
		}

		public SaveObjectData SaveData()
		{
			var saveData = new SaveObjectData
			{
				name = name,
				id = id,
				entityId = entityId,
				type = saveType,
				flags = (int)saveFlags,
				active = false,
				components = new SaveComponentData[0]
			};

			// The Unity null check also catches a destroyed object, which returns inactive data
			// with an empty component array.
			if (gameObject)
			{
				saveData.active = gameObject.activeSelf;
			}
			else
			{
				Debug.LogWarning($"GameObject for Save Object '{name}' with id '{id}' has been destroyed.");
				return saveData;
			}

			// Inactive objects store neither the transform nor component data; their position and
			// rotation stay at default.
			if (saveData.active)
			{
				var saveFlags = GetSaveComponentFlags();

				// Spawned objects always store their transform, even without a Transform
				// component, so they can be recreated in place.
				if (saveFlags != SaveComponentFlags.None || WasSpawned)
				{
					if (saveFlags.HasFlag(SaveComponentFlags.Transform) || WasSpawned)
					{
						saveData.position = tr.position;
						saveData.rotation = tr.rotation.eulerAngles;
					}
				}

				if (components.Count > 0)
				{
					foreach (var component in components)
					{
						if (component.ShouldSave)
							validComponents.Add(component);
					}

					// The array size is the number of components whose ShouldSave was true.
					saveData.components = new SaveComponentData[validComponents.Count];

					if (validComponents.Count > 0)
					{
						int i = 0;

						foreach (var component in validComponents)
						{
							var componentData = saveData.components[i];
							componentData = new SaveComponentData
							{
								componentId = component.LoadID,
								version = component.SaveVersion,
								data = component.SaveData()
							};
							// SaveComponentData is a struct, so the filled local copy has to be
							// written back into the array.
							saveData.components[i] = componentData;
							i++;
						}
					}

					// Cleared so the next call starts from an empty scratch set.
					validComponents.Clear();
				}
			}

			return saveData;
		}

		public void LoadData(object dataIn)
		{
			// dataIn must be a boxed SaveObjectData; the unboxing cast throws otherwise.
			var saveData = (SaveObjectData)dataIn;
			saveType = saveData.type;
			saveFlags = (SaveObjectFlags)saveData.flags;

			if (gameObject == null)
			{
				Debug.LogWarning($"GameObject for Save Object '{name}' with id '{id}' has been destroyed.");
				return;
			}

			// Activated first so components load while enabled; the saved active state is applied
			// at the end.
			gameObject.SetActive(true);
			if (saveData.active)
			{
				// Flags come from the components attached now, not from anything stored in the
				// save.
				var saveFlags = GetSaveComponentFlags();

				if (saveFlags != SaveComponentFlags.None)
				{
					if (saveFlags.HasFlag(SaveComponentFlags.Transform))
					{
						// A player with PlayerMobility is moved through Teleport; every other
						// object has its transform set directly.
						if (saveType == SaveObjectType.Player && gameObject.TryGetComponent(out PlayerMobility mobility))
							mobility.Teleport(saveData.position, Quaternion.Euler(saveData.rotation));
						else
							tr.SetPositionAndRotation(saveData.position, Quaternion.Euler(saveData.rotation));
					}
				}

				int count = saveData.components.Length;

				if (count > 0)
				{
					for (int i = 0; i < count; i++)
					{
						var component = saveData.components[i];

						// Entries with an empty id, or with no component registered under that
						// LoadID, are skipped silently.
						if (!string.IsNullOrEmpty(component.componentId) && componentLookup.TryGetValue(component.componentId, out ISaveComponent loader))
							loader.LoadData(component.data);
					}
				}
			}
			gameObject.SetActive(saveData.active);
		}

		public void SetName(string name)
		{
			this.name = name;

			// The stored name is updated even when the GameObject has been destroyed.
			if (gameObject)
				gameObject.name = name;
		}

		public void SetSaveFlags(SaveObjectFlags saveFlags)
		{
			this.saveFlags = saveFlags;
		}

		public void AddSaveFlags(SaveObjectFlags saveFlags)
		{
			this.saveFlags |= saveFlags;
		}

		public void RemoveSaveFlags(SaveObjectFlags saveFlags)
		{
			// Clears only the given bits, so removing Spawned from Active|Spawned leaves Active.
			this.saveFlags &= ~saveFlags;
		}

		public void SetSaveId(SaveObjectId id)
		{
			this.id = id;
		}

		public void AddSaveGUID(string guid)
		{
			id.guid = guid;
		}

		public void SetEntityId(string entityId)
		{
			this.entityId = entityId;
		}

		public void AddComponent(ISaveComponent component)
		{
			components.Add(component);
			// LoadID must be stable, since LoadData finds the component by it.
			componentLookup[component.LoadID] = component;
		}

		public bool TryGetComponent(string id, out ISaveComponent component)
		{
			return componentLookup.TryGetValue(id, out component);
		}
	}
}
