namespace Elnevel.Saving
{
	/// <summary>
	/// Type tag of a named field in SaveStateData; SaveHelper maps each to its text tag.
	/// </summary>
	public enum SaveFieldTypes
	{
		String,
		Bool,
		Int,
		Float,
		Vector2,
		Vector3,
		Vector4,
		Vector2Int,
		Object
	}
}
