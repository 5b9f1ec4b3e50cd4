/*
 * A ScriptableObject asset holding a serialized array of meshes and handing them out by index; an
 * out-of-range index gives null from GetMesh and false from TryGetMesh, never an exception.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
	[CreateAssetMenu(fileName = "MeshGroup", menuName = "Rendering/Meshes/Mesh Group")]
	public class MeshGroup : ScriptableObject
	{
		[SerializeField]
		private Mesh[] meshes;

		public int MeshCount { get { return meshes.Length; } }

		public Mesh GetMesh(int index)
		{
			if (index < 0 || index >= meshes.Length)
			{
				return default;
			}

			return meshes[index];
		}

		public bool TryGetMesh(int index, out Mesh mesh)
		{
			if (index < 0 || index >= meshes.Length)
			{
				mesh = default;
				return false;
			}

			mesh = meshes[index];
			return true;
		}
	}
}
