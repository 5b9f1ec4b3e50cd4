/*
 * Bone identity asset whose BoneId is a PropertyName built from the serialized boneId string on
 * first use and then cached. OnValidate clears the cache so that an edit in the editor is picked
 * up on the next read.
 */
using UnityEngine;

namespace Elnevel.Entity {
    [CreateAssetMenu(fileName = "Bone", menuName = "Entity/Model/Bone")]
    public class EntityBoneConfig : ScriptableObject {
        /// <summary>
        /// This is the asset's name, not the serialized boneId string.
        /// </summary>
        public string BoneName => name;
        public PropertyName BoneId => GetBonePropertyId();

        [SerializeField]
        private string boneId = default;

        private PropertyName bonePropertyId;
        private bool HasBonePropertyId { get; set; }

        private void OnValidate() {
            if (HasBonePropertyId) {
                bonePropertyId = default;
                HasBonePropertyId = false;
            }
        }

        private PropertyName GetBonePropertyId() {
            if (!HasBonePropertyId) {
                bonePropertyId = new PropertyName(boneId);
                HasBonePropertyId = true;
            }

            return bonePropertyId;
        }
    }
}
