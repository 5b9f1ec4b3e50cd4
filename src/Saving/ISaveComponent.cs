namespace Elnevel.Saving
{
	/// <summary>
	/// A component whose state is written into a SaveObject. Registered through
	/// SaveLoadManager.AddSaveComponent and looked up again on load by its LoadID.
	/// </summary>
	public interface ISaveComponent
	{
		/// <summary>
		/// Id under which the component's data is stored inside its SaveObject.
		/// </summary>
		string LoadID { get; }

		/// <summary>
		/// True when the component has state worth writing.
		/// </summary>
		bool ShouldSave { get; }

		/// <summary>
		/// Version stamped on the component's saved data.
		/// </summary>
		SaveVersion SaveVersion { get; }

		/// <summary>
		/// What the owning SaveObject records for this component besides its data.
		/// </summary>
		SaveComponentFlags SaveFlags { get; }

		object SaveData();

		void LoadData(object dataIn);
	}
}
