namespace Elnevel.Saving
{
	/// <summary>
	/// Stored as an int in SaveObjectData.flags; Spawned must stay on bit 1, which
	/// SaveObjectData.WasSpawned tests directly.
	/// </summary>
	[System.Flags]
	public enum SaveObjectFlags
	{
		Active = 1 << 0,
		Spawned = 1 << 1,
		DontSave = 1 << 2
	}
}
