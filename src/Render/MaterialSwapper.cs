/*
 * Cycles a mesh renderer through a list of materials, stepping forward or back and wrapping around
 * at either end.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Render
{
	public class MaterialSwapper : MonoBehaviour
	{
		public MeshRenderer targetMesh = default;
		public Material[] swapMaterials = default;

		private int matIndex;

		private void Awake()
		{
			if (!targetMesh)
			{
				targetMesh = GetComponentInChildren<MeshRenderer>();
			}
		}

		public void SwapNext()
		{
			// matIndex starts at 0, so the first SwapNext applies element 1; with a single
			// material, both directions stay on element 0.
			matIndex++;
			
			if (matIndex > swapMaterials.Length - 1)
			{
				matIndex = 0;
			}
			
			Material swapMat = swapMaterials[matIndex];
			targetMesh.material = swapMat;
		}

		public void SwapPrevious()
		{
			matIndex--;
			
			if(matIndex < 0)
			{
				matIndex = swapMaterials.Length - 1;
			}
			
			Material swapMat = swapMaterials[matIndex];
			targetMesh.material = swapMat;
		}
		
		
	}
}
