/*
 * Round-trips a GameObject's transform through the save system. On Awake it caches the Transform
 * and registers itself with SaveLoadManager. SaveData then writes position, rotation and scale
 * into a SaveStateData tagged "dummy", and LoadData reads the same three keys back. OnDestroy
 * unregisters the object only if registration took place.
 */
using UnityEngine;

namespace Elnevel.Saving
{
	/// <summary>
	/// This exists purely to test transform serialization and save data generation.
	/// </summary>
	public class DummySaveObject : MonoBehaviour, ISaveComponent
	{
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
		private Transform tr;

		private bool HasInitialized { get; set; }

		public string LoadID
		{
			get
			{
				return "dummy";
			}
		}

		public bool ShouldSave
		{
			get
			{
				return true;
			}
		}

		public SaveVersion SaveVersion
		{
			get
			{
				return saveVersion;
			}
		}

		public SaveComponentFlags SaveFlags
		{
			get
			{
				return SaveComponentFlags.None;
			}
		}

		private const string loadId = "Dummy";

		public object SaveData()
		{
			var saveData = new SaveStateData(LoadID, SaveVersion);
			saveData.WriteVector3("position", tr.position);
			// The rotation is stored as a quaternion's text; ReadVector4 rebuilds it from the four
			// parsed components.
			saveData.WriteVector4("rotation", tr.rotation);
			saveData.WriteVector3("scale", tr.localScale);
			return saveData;
		}

		public void LoadData(object dataIn)
		{
			// Input that is not a SaveStateData is ignored, and the transform is left unchanged.
			if (dataIn is SaveStateData saveData)
			{
				tr.position = saveData.ReadVector3("position");
				tr.rotation = saveData.ReadVector4("rotation");
				tr.localScale = saveData.ReadVector3("scale");
			}
		}

		private void Awake()
		{
			if (!HasInitialized)
				Initialize();
		}

		private void Initialize()
		{
			// SaveData and LoadData both dereference tr, so this must run before either is called.
			tr = GetComponent<Transform>();

			SaveLoadManager.AddSaveComponent(gameObject, this);
			HasInitialized = true;
		}

		private void OnDestroy()
		{
			if (HasInitialized)
				SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
