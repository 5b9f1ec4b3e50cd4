namespace Elnevel.Saving
{
	/// <summary>
	/// Kind of save folder a SaveInfo describes. Standard is 0, so an unset type is a slot save.
	/// </summary>
	public enum SaveInfoType
	{
		Standard,
		Quicksave,
		Autosave,
		Temporary,
		Persistent
	}
}
