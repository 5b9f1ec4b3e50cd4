using System.Collections.Generic;
using UnityEngine;
using Elnevel.Rendering;
using Elnevel.Saving;

namespace Elnevel.Levels
{
	[CreateAssetMenu(fileName = "Level Setup", menuName = "Levels/Level Setup")]
	public class LevelSetupConfig : ScriptableObject
	{
		[Header("Rendering")]
		public LightVisibilityTreeParams lightVisibilityTree = new LightVisibilityTreeParams(new Vector3(8f, 8f, 8f));

		[Header("Occlusion")]
		[SerializeField]
		private float portalDistance = 100;
		[SerializeField]
		private Material portalOccludeMat;
		[SerializeField]
		private Material portalFadeMat;
		
		/// <summary>
		/// Squared so callers can compare against squared distances; the default 100 gives 10000.
		/// </summary>
		public float PortalDistanceSq => portalDistance * portalDistance;

		public Material PortalOccludeMat => portalOccludeMat;
		public Material PortalFadeMat => portalFadeMat;
	}

	public class LevelState
	{
		public string levelID;
		// SaveObject is the current state of the object
		// Key is the key by which it was loaded from a previous state
		public Dictionary<string, SaveObject> aiCache;
		public Dictionary<string, SaveObject> objCache;
		public Dictionary<string, SaveObject> logicCache;
	}

	/// <summary>
	/// Stores a runtime version of the data associated with a level.
	/// </summary>
	public class LevelStateData
	{
		public string levelID;
		public object[] ai, corpses, pickups, objs, logic;
		
		/// <summary>
		/// Only an exact empty id counts as invalid; a null id passes.
		/// </summary>
		public bool IsValid => levelID != string.Empty;
		/// <summary>
		/// Fixed order: ai, corpses, pickups, objs, logic.
		/// </summary>
		public object[][] DataArrays => new [] { ai, corpses, pickups, objs, logic };

		public LevelStateData(string id)
		{
			levelID = id;
			// Empty arrays rather than null, so the five arrays can be read directly.
			ai = new object[0];
			corpses = new object[0];
			pickups = new object[0];
			objs = new object[0];
			logic = new object[0];
		}
	}
}
