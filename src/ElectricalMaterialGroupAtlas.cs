/*
 * Asset that maps each material to the on/off pair it belongs to, so a renderer's current material
 * leads to its swap partner. The serialized list is turned into a dictionary on demand, in Awake
 * or on the first lookup. ClearAtlasData empties the dictionary and forces a rebuild on the next
 * lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel
{
	[System.Serializable]
	public struct ElectricalMaterialGroup
	{
		public Material materialPowerOff;
		public Material materialPowerOn;

		/// <summary>
		/// The parameters are ordered on then off, the reverse of the field order.
		/// </summary>
		public ElectricalMaterialGroup(Material on, Material off)
		{
			materialPowerOff = off;
			materialPowerOn = on;
		}
	}

	[CreateAssetMenu(fileName = "ElectricalMaterialGroupAtlas", order = 0)]
	public class ElectricalMaterialGroupAtlas : ScriptableObject
	{
		[SerializeField] private List<ElectricalMaterialGroup> materialGroups;

		private Dictionary<Material, ElectricalMaterialGroup> materialToMaterialGroup;

		private bool hasInitialized;

		private void Awake()
		{
			if (materialGroups == null)
			{
				return;
			}

			if (!hasInitialized)
			{
				Initialize();
			}
		}

		private void Initialize()
		{
			materialToMaterialGroup = new Dictionary<Material, ElectricalMaterialGroup>(materialGroups.Count);

			for (int i = 0; i < materialGroups.Count; i++)
			{
				Material matOn = materialGroups[i].materialPowerOn;
				Material matOff = materialGroups[i].materialPowerOff;

				// Pairs without both materials are skipped, so neither of their materials can be
				// looked up.
				if (matOn == null || matOff == null)
				{
					continue;
				}

				// If a material appears in several groups, the first group listed is the one
				// returned.
				if (!materialToMaterialGroup.ContainsKey(matOn))
				{
					materialToMaterialGroup.Add(matOn, materialGroups[i]);
				}

				if (!materialToMaterialGroup.ContainsKey(matOff))
				{
					materialToMaterialGroup.Add(matOff, materialGroups[i]);
				}
			}

			hasInitialized = true;
		}

		public bool TryGetMaterialGroup(Material mat, out ElectricalMaterialGroup matGroup)
		{
			// Rebuilds the lookup after ClearAtlasData, or when Awake skipped it because the list
			// was null.
			if (!hasInitialized || materialToMaterialGroup == null)
			{
				Initialize();
			}

			matGroup = new ElectricalMaterialGroup();
			if (materialToMaterialGroup.ContainsKey(mat))
			{
				matGroup = materialToMaterialGroup[mat];
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Runs when any ElectricalBehaviour using this atlas is destroyed; the shared lookup is
		/// rebuilt on the next query.
		/// </summary>
		public void ClearAtlasData()
		{
			hasInitialized = false;
			materialToMaterialGroup.Clear();
		}
	}
}
