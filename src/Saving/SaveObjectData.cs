using UnityEngine;

namespace Elnevel.Saving
{
	public struct SaveObjectData
	{
		public string name;
		public SaveObjectId id;
		/// <summary>
		/// Empty for objects without an entity id; only IEntity objects use it.
		/// </summary>
		public string entityId; // This can be empty for objects with no id - It is only used for IEntity objects.
		public bool active; // Used to set the state of the game object before attampting to load it's save components (otherwise some components will throw warnings about being disabled)
		public SaveObjectType type;
		public int flags;
		public Vector3 position;
		public Vector3 rotation;
		public SaveComponentData[] components;

		/// <summary>
		/// Tests bit 1 of the stored flags, the same bit that WasSpawned on SaveObject reads
		/// through SaveObjectFlags.Spawned.
		/// </summary>
		public bool WasSpawned => (flags & (1 << 1)) != 0;
	}
}
