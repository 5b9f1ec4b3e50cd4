/*
 * Plain data types that describe bone attachments. EntityBoneAttachLink bundles an owner entity, a
 * bone id and a pose. EntityBoneAttachParams is the serialized, inspector-edited form that
 * EntityBoneAttacher and EntityBoneLink pass around: a target bone asset, snap and parented flags
 * (both true by default), position and rotation offsets, and an ignore-scale flag.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    public struct EntityBoneAttachLink {
        public EntityBehaviour owner;
        public string boneId;
        public Vector3 position;
        public Quaternion rotation;

        public EntityBoneAttachLink(EntityBehaviour owner, string boneId, Vector3 position, Quaternion rotation) {
            this.owner = owner;
            this.boneId = boneId;
            this.position = position;
            this.rotation = rotation;
        }
    }

    [Serializable]
    public class EntityBoneAttachParams {
        public EntityBoneConfig TargetBone {
            get => targetBone;
            set => targetBone = value;
        }
        public bool Snap {
            get => snap;
            set => snap = value;
        }
        public Vector3 PositionOffset {
            get => positionOffset;
            set => positionOffset = value;
        }
        /// <summary>
        /// The rotation is stored as Euler angles and converted on every get. Setting
        /// Quaternion.Euler(-90, 0, 0) stores (270, 0, 0), because eulerAngles reports values in
        /// the 0 to 360 range.
        /// </summary>
        public Quaternion RotationOffset {
            get => Quaternion.Euler(rotationOffset);
            set => rotationOffset = value.eulerAngles;
        }
        public bool Parented {
            get => parented;
            set => parented = value;
        }
        public bool IgnoreScale {
            get => ignoreScale;
            set => ignoreScale = value;
        }

        [SerializeField]
        private EntityBoneConfig targetBone;

        [SerializeField]
        private Vector3 positionOffset;

        [SerializeField]
        private Vector3 rotationOffset;

        [SerializeField]
        private bool ignoreScale;

        [SerializeField]
        private bool snap = true;
        
        [SerializeField]
        private bool parented = true;

        /// <summary>
        /// Only the bone is set; snap and parented keep their default of true, and the offsets are
        /// zero.
        /// </summary>
        public EntityBoneAttachParams(EntityBoneConfig bone) {
            this.targetBone = bone;
        }

        /// <summary>
        /// ignoreScale is not a parameter here and stays false.
        /// </summary>
        public EntityBoneAttachParams(EntityBoneConfig bone, bool snap, Vector3 positionOffset, Vector3 rotationOffset, bool parented) {
            this.targetBone = bone;
            this.snap = snap;
            this.positionOffset = positionOffset;
            this.rotationOffset = rotationOffset;
            this.parented = parented;
        }
    }
}
