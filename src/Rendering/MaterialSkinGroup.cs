using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A scriptable object that holds reference to a group of skins.
    /// </summary>
    [CreateAssetMenu(fileName = "MaterialSkinGroup", menuName = "Materials/Skin Group")]
    public class MaterialSkinGroup : ScriptableObject
    {
        [SerializeField] private Material[] materials;

        /// <summary>
        /// Tries to get a skin from this group at the given index.
        /// </summary>
        /// <param name="index">The index of the skin to get.</param>
        /// <param name="material">The skin at the given index, if found.</param>
        /// <returns>True if a skin was found at the given index.</returns>
        public bool TryGetSkin(int index, out Material material)
        {
            // materials must be assigned; a null array throws here. An empty array always returns
            // false.
            if (index >= 0 &&
                index < materials.Length)
            {
                // The slot may hold null and still return true, which passes a null material on to
                // SetMaterial.
                material = materials[index];
                return true;
            }
            material = null;
            return false;
        }
    }
}
