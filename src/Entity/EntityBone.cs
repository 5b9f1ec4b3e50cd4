/*
 * Serializable pairing of a scene transform with attach offsets. Position and rotation are read
 * live from that transform on each access.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityBone
    {
        public Transform transform;
        public Vector3 attachPositionOffset;
        public Vector3 attachRotationOffset;

        public Vector3 Position => transform.position;
        public Quaternion Rotation => transform.rotation;
    }
}
