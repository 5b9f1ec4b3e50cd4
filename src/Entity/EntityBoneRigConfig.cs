/*
 * Base rig config that holds only a root bone asset. Every flag and index maps to root, and lookup
 * by name matches only root's asset name. Subclasses override the two-argument flag lookup and use
 * the protected array helper.
 */
using UnityEngine;

namespace Elnevel.Entity {
    [CreateAssetMenu(fileName = "BoneRig", menuName = "Configs/Entity/Model/Bone Rig", order = 40)]
    public class EntityBoneRigConfig : ScriptableObject {
        [SerializeField]
        protected EntityBoneConfig root;

        public virtual EntityBoneConfig GetConfig(EntityBoneFlags boneFlag) {
            return GetConfig(boneFlag, 0);
        }
        
        public virtual EntityBoneConfig GetConfig(EntityBoneFlags boneFlag, int subIndex) {
            return root;
        }
        
        /// <summary>
        /// Compares against the asset name, the same key that EntityBoneRig uses for its name
        /// dictionary.
        /// </summary>
        public virtual EntityBoneConfig GetConfig(string boneId) {
            if (boneId.Equals(root.name)) {
                return root;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the index is outside the array, unlike the rig's transform helper,
        /// which falls back to a transform.
        /// </summary>
        protected EntityBoneConfig GetConfig(EntityBoneConfig[] configs, int subIndex) {
            int arraySize = configs.Length;
            if (arraySize > 0 && subIndex >= 0 && subIndex < arraySize) {
                return configs[subIndex];
            }

            return null;
        }
    }
}
