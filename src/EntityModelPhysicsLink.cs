/*
 * Serializable, inspector-set bundle linking a model to physics: a physics flag value, a bone
 * configuration and a PhysicsListener, each exposed through a read-only property with no further
 * logic.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    namespace Entity
    {
        [Serializable]
        public class EntityModelPhysicsLink
        {
            [SerializeField]
            private EntityModelPhysicsFlags physicsFlag;
            [SerializeField]
            private EntityBoneConfig boneConfig;
            [SerializeField]
            private PhysicsListener physicsListener;

            public EntityModelPhysicsFlags PhysicsFlag => physicsFlag;

            public EntityBoneConfig BoneConfig => boneConfig;

            public PhysicsListener PhysicsListener => physicsListener;
        }
    }
}
