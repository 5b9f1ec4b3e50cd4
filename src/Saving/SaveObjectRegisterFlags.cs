namespace Elnevel.Saving
{
	/// <summary>
	/// How an object registers its state: not at all, as an active save object, or through the
	/// room graph. None is 0, so an unset field registers nothing.
	/// </summary>
	[System.Flags]
	public enum SaveObjectRegisterFlags
	{
		None = 0,
		Active = 1 << 0,
		Graph = 1 << 1
	}
}
