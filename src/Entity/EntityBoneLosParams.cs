/*
 * Serializable settings for a line-of-sight check between two bones. They hold an enabled flag, a
 * mask of blocking layers and, for each end, a bone asset plus a useOwnerModel flag.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    [Serializable]
    public class EntityBoneLOSParams {
        public bool enabled;
        public LayerMask blockLayer;
        public BoneConfig startTarget;
        public BoneConfig endTarget;

        [Serializable]
        public struct BoneConfig {
            public bool useOwnerModel;
            public EntityBoneConfig bone;
        }
    }
}
