namespace Elnevel.Saving
{
	/// <summary>
	/// Flags a save component raises on its SaveObject; Transform makes the object store its
	/// position and rotation.
	/// </summary>
	[System.Flags]
	public enum SaveComponentFlags
	{
		None = 0,
		Transform = 1 << 0
	}
}
