/*
 * An asset holding the list of entity packages that EntityDatabase.LoadLibrary reads.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntityLibrary", menuName = "Entity/Data/Library")]
    public class EntityLibrary : ScriptableObject
    {
        [SerializeField]
        private EntityPackage[] packages = null;

        /// <summary>
        /// Hands out the serialized array itself and returns its length. There is no path that
        /// returns false.
        /// </summary>
        public int TryGetPackages(out EntityPackage[] packages)
        {
            packages = this.packages;
            return packages.Length;
        }
    }
}
