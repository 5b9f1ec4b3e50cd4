/*
 * Serializable pairing of an entity config with the parameters for attaching it to a bone. Each
 * constructor builds or accepts an EntityBoneAttachParams, and Bone reads the target bone through
 * it.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    [Serializable]
    public class EntityBoneLink {
        [SerializeField]
        private EntityConfig entity;

        [SerializeField]
        private EntityBoneAttachParams attachment;

        public EntityBoneLink(EntityConfig entity, EntityBoneConfig bone) {
            this.entity = entity;
            this.attachment = new EntityBoneAttachParams(bone);
        }

        public EntityBoneLink(EntityConfig entity, EntityBoneAttachParams attachment) {
            this.entity = entity;
            this.attachment = attachment;
        }

        /// <summary>
        /// Snap is always true through this constructor; the other attachment fields come from the
        /// arguments.
        /// </summary>
        public EntityBoneLink(EntityConfig entity, EntityBoneConfig bone, Vector3 positionOffset, Vector3 rotationOffset, bool parented) {
            this.entity = entity;
            this.attachment = new EntityBoneAttachParams(bone, true, positionOffset, rotationOffset, parented);
        }

        public EntityConfig Entity => entity;
        public EntityBoneAttachParams Attachment => attachment;
        public EntityBoneConfig Bone => attachment.TargetBone;
    }
}
