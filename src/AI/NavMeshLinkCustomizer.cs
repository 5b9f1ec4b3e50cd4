using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.AI
{
	/*NOTE:
	 * Rather than using a single NavMeshLink out of the box, you can customize the NavMesh link with a child hierarchy for certain agent types
	 * This is useful if you want to use a different layer mask for specific agent types so that some agents may not be able to path the link
	 * We can also define a custom parabola height for each of these child links */
	[RequireComponent(typeof(NavMeshLink))]
	public class NavMeshLinkCustomizer : MonoBehaviour
	{
		//custom agent types
		[SerializeField, HideInInspector]
		private bool                useCustomAgentTypeMask;
		[SerializeField, HideInInspector]
		private List<int>           customAgentTypes;
		
		//create new child links for customization
		private bool                createChildrenLinks         = true;
		[SerializeField, HideInInspector]
		private bool                overrideParabolaHeight;
		[SerializeField,     HideInInspector]
		private float               parabolaHeight              = 4;
		
		//cache
		private NavMeshLink         navMeshLink;
		private List<NavMeshLink>	navLinkList;
		private Transform           tr;

		private bool HasInitialized { get; set; }
		private bool HasChildNavLinks { get; set; }

		private void Start()
		{
			if (!HasInitialized)
			{
				OnInitialize();
			}

			// Children are built once, only when custom agent types are enabled.
			if (useCustomAgentTypeMask && createChildrenLinks && !HasChildNavLinks)
			{
				CreateAgentNavMeshLinks();
			}
		}

		//initialize values
		private void OnInitialize()
		{
			tr = GetComponent<Transform>();
			navMeshLink = GetComponent<NavMeshLink>();
			
			HasInitialized = true;
		}

		//Create and assign a nav mesh link for each custom agent
		private void CreateAgentNavMeshLinks()
		{
			var customCount = customAgentTypes.Count;
			if (customCount > 0)
			{
				navLinkList = new List<NavMeshLink>();

				//setup
				for (var i = 0; i < customCount; i++)
				{
					//cache agent var
					var agentIndex = customAgentTypes[i];
					// The list holds indices into the NavMesh settings, not agent type IDs; the ID
					// is read from the settings.
					var defaultSettings = NavMesh.GetSettingsByIndex(agentIndex);

					//check that we aren't the defined agent (id wise)
					if (navMeshLink.agentTypeID != defaultSettings.agentTypeID)
					{
						//Create new child Nav Mesh Link to custom agent types
						var name = $"{this.name}_{agentIndex}";
						// Each child copies the parent link's geometry and flags but carries its
						// own agent type.
						var go = new GameObject(name) { name = $"{name}" };
						var linkTransform = go.transform;
						linkTransform.SetPositionAndRotation(tr.position, tr.rotation);
						linkTransform.SetParent(tr);

						//Add NavLinkCustomizer to child links, this also adds the required NavMeshLink
						var customizer = go.AddComponent<NavMeshLinkCustomizer>();

						//clone nav mesh link params
						var clonedNavMeshLinkComponent = go.GetComponent<NavMeshLink>();
						clonedNavMeshLinkComponent.agentTypeID = defaultSettings.agentTypeID;
						clonedNavMeshLinkComponent.enabled = navMeshLink.enabled;
						clonedNavMeshLinkComponent.startPoint = navMeshLink.startPoint;
						clonedNavMeshLinkComponent.endPoint = navMeshLink.endPoint;
						clonedNavMeshLinkComponent.width = navMeshLink.width;
						clonedNavMeshLinkComponent.costModifier = navMeshLink.costModifier;
						clonedNavMeshLinkComponent.autoUpdate = navMeshLink.autoUpdate;
						clonedNavMeshLinkComponent.bidirectional = navMeshLink.bidirectional;
						clonedNavMeshLinkComponent.area = navMeshLink.area;

						//disable useCustom...
						customizer.SetCreateCustomAgentTypes(false);
						customizer.SetCreateChildrenLinks(false);

						//Assign the parabolaHeight override if it's defined
						if (overrideParabolaHeight)
						{
							customizer.SetParabolaHeightOverride(parabolaHeight);
						}

						//add to list and flag
						navLinkList.Add(clonedNavMeshLinkComponent);
						// Set only when at least one child was made, so SetNavMeshLinksActive does
						// not touch a null list.
						HasChildNavLinks = true;
					}
				}
			}

			//only create children links once
			createChildrenLinks = false;
		}

		/// <summary>
		/// Set whether the link will contain custom agent types
		/// </summary>
		/// <param name="value"></param>
		public void SetCreateCustomAgentTypes(bool value)
		{
			useCustomAgentTypeMask = value;
		}

		//set create children links
		public void SetCreateChildrenLinks(bool value)
		{
			createChildrenLinks = value;
		}

		/// <summary>
		/// Set nav mesh links active
		/// </summary>
		/// <param name="enabled"></param>
		public void SetNavMeshLinksActive(bool enabled)
		{
			//initialize
			if (!HasInitialized)
			{
				OnInitialize();
			}

			//set enabled
			navMeshLink.enabled = enabled;

			//set children NavMeshLinks enabled
			if (HasChildNavLinks)
			{
				var count = navLinkList.Count;
				for (var i = 0; i < count; i++)
				{
					navLinkList[i].enabled = enabled;
				}
			}
		}

		/// <summary>
		/// Update the customAgentTypes if they've been derived in-game!
		/// </summary>
		/// <param name="newAgentTypes"></param>
		public void UpdateCustomAgentTypes(List<int> newAgentTypes)
		{
			customAgentTypes.Clear();
			customAgentTypes.AddRange(newAgentTypes);
		}
		
		/// <summary>
		/// Override the parabola height so we can define different linked target heights
		/// </summary>
		/// <param name="height"></param>
		public void SetParabolaHeightOverride(float height)
		{
			parabolaHeight = height;
			overrideParabolaHeight = true;
		}
		
		/// <summary>
		/// Try to get overriden parabolaHeight as you need to explicitly set in the link code because the navmesh parabola code doesn't provide a override option
		/// </summary>
		/// <param name="parabolaHeight"></param>
		/// <returns></returns>
		public bool TryGetOverriddenParabolaHeight(out float parabolaHeight)
		{
			parabolaHeight = this.parabolaHeight;
			return overrideParabolaHeight;
		}
	}
}
