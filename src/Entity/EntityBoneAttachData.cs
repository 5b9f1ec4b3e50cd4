/*
 * Value record of where something attaches to a bone: the target's save id, the bone id, a
 * position, an Euler rotation, and parent and snap switches. It is built from raw values or copied
 * field by field from an attach info.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Entity
{
    public struct EntityBoneAttachData
    {
        public SaveObjectId targetId;
        public string boneId;
        public Vector3 position;
        public Vector3 rotation;
        public bool parented;
        public bool snap;

        public EntityBoneAttachData(SaveObjectId targetId, string boneId, Vector3 position, Quaternion rotation)
        {
            this.targetId = targetId;
            this.boneId = boneId;
            this.position = position;
            // Rotation is stored as Euler angles, so the quaternion is converted here. Snap and
            // parented start false in this form.
            this.rotation = rotation.eulerAngles;
            snap = false;
            parented = false;
        }
        
        public EntityBoneAttachData(SaveObjectId targetId, EntityBoneAttachInfo attachInfo)
        {
            this.targetId = targetId;
            this.boneId = attachInfo.boneId;
            this.position = attachInfo.position;
            this.rotation = attachInfo.rotation;
            this.snap = attachInfo.snap;
            this.parented = attachInfo.parented;
        }
    }
}
