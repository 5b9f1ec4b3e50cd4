/*
 * Rig whose bones come from an inspector list of asset-and-transform pairs instead of flags.
 * AddBones passes each pair to the base AddBone, so pairs with a null asset or transform are
 * skipped. EntityBoneTransformLink is that serialized pair.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    [Serializable]
    public class EntityBoneRigCustom : EntityBoneRig {
        [SerializeField]
        private EntityBoneTransformLink[] boneLinks = default;

        /// <summary>
        /// This replaces the base registration, so the root field is not registered unless the list
        /// contains it.
        /// </summary>
        protected override void AddBones() {
            int boneCount = boneLinks.Length;

            if (boneCount > 0) {
                for (int i = 0; i < boneCount; i++) {
                    AddBone(boneLinks[i]);
                }
            }
        }
    }

    [Serializable]
    public class EntityBoneTransformLink {
        [SerializeField]
        private EntityBoneConfig boneType = default;

        [SerializeField]
        private Transform transform = default;

        public EntityBoneTransformLink(EntityBoneConfig boneType, Transform transform) {
            this.boneType = boneType;
            this.transform = transform;
        }

        public EntityBoneConfig BoneType => boneType;

        public Transform Transform => transform;
    }
}
