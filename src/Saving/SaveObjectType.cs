namespace Elnevel.Saving
{
	/// <summary>
	/// Which array of the level state a SaveObject is written to; the player is saved on its own.
	/// </summary>
	public enum SaveObjectType
	{
		Object,
		Player,
		AI,
		Corpse,
		Pickup,
		Logic
	}
}
