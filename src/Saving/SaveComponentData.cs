/*
 * Holds one component's saved payload with its load id and version; IsVersionCompatible is true
 * when the stored version is at least the requested one.
 */
using FullSerializer;

namespace Elnevel.Saving
{
	public struct SaveComponentData
	{
		/// <summary>
		/// Serialized under the key "id" rather than the field name.
		/// </summary>
		[fsProperty("id")]
		public string componentId;
		public SaveVersion version;
		public object data;

		public SaveComponentData(string componentId, SaveVersion version, object data)
		{
			this.componentId = componentId;
			this.version = version;
			this.data = data;
		}

		public bool IsVersionCompatible(SaveVersion version)
		{
			return this.version >= version;
		}
	}
}
