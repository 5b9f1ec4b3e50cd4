/*
 * Base rig that maps bone assets to scene transforms. The first lookup triggers Initialize, which
 * builds the collections and calls the virtual AddBones, where subclasses register their bones.
 * Each registration is written to a set, a list, a dictionary keyed by asset and a dictionary
 * keyed by asset name. Lookups by asset or name fall back to the rig's own transform. Lookup by
 * flag is virtual, and the base version knows only Root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity {
    public class EntityBoneRig : MonoBehaviour {
        [SerializeField]
        protected EntityBoneRigConfig config = default;

        [SerializeField]
        protected Transform root = default;

        [SerializeField]
        private bool debug = default;

        protected List<EntityBoneTransformLink> boneList;

        private HashSet<EntityBoneConfig> bones;
        private Dictionary<EntityBoneConfig, Transform> boneDict;
        private Dictionary<string, Transform> boneIdDict;

        private Transform tr;

        protected bool HasInitialized { get; set; }

        /// <summary>
        /// The collections must exist before AddBones runs, because every AddBone writes to them.
        /// </summary>
        private void Initialize() {
            bones = new HashSet<EntityBoneConfig>();
            boneList = new List<EntityBoneTransformLink>();
            boneDict = new Dictionary<EntityBoneConfig, Transform>();
            boneIdDict = new Dictionary<string, Transform>();

            tr = GetComponent<Transform>();
            
            AddBones();

            HasInitialized = true;
        }

        /// <summary>
        /// Every public lookup calls this first, so registration happens lazily, at most once.
        /// </summary>
        protected void TryInitialize() {
            if (!HasInitialized) {
                Initialize();
            }
        }

        protected virtual void AddBones() {
            AddBone(config.GetConfig(EntityBoneFlags.Root), root);
        }

        /// <summary>
        /// Each transform is paired with the config's asset for the same flag and index i. An empty
        /// array registers nothing.
        /// </summary>
        protected void AddBones(EntityBoneFlags boneFlags, Transform[] bones) {
            int boneCount = bones.Length;

            if (boneCount > 0) {
                for (int i = 0; i < boneCount; i++) {
                    AddBone(config.GetConfig(boneFlags, i), bones[i]);
                }
            }
        }

        protected void AddBone(EntityBoneFlags boneFlags, Transform bone) {
            AddBone(new EntityBoneTransformLink(config.GetConfig(boneFlags), bone));
        }

        protected void AddBone(EntityBoneFlags boneFlags, int subIndex, Transform bone) {
            AddBone(new EntityBoneTransformLink(config.GetConfig(boneFlags, subIndex), bone));
        }

        protected void AddBone(EntityBoneConfig boneConfig, Transform bone) {
            AddBone(new EntityBoneTransformLink(boneConfig, bone));
        }

        /// <summary>
        /// Pairs with a null asset or transform are ignored. For a duplicate asset, the set keeps
        /// one entry and the list keeps both, while both dictionaries hold the last transform.
        /// </summary>
        protected void AddBone(EntityBoneTransformLink boneLink) {
            if (boneLink.BoneType == null || boneLink.Transform == null) {
                return;
            }

            bones.Add(boneLink.BoneType);
            boneList.Add(boneLink);

            boneDict[boneLink.BoneType] = boneLink.Transform;
            // Keyed by asset name, which is the boneId string EntityBoneAttacher saves.
            boneIdDict[boneLink.BoneType.name] = boneLink.Transform;
        }

        /// <summary>
        /// Never signals a miss; an unknown or null asset gives the rig's own transform.
        /// </summary>
        public Transform GetBone(EntityBoneConfig boneConfig) {
            TryInitialize();

            if (TryGetBone(boneConfig, out Transform transform)) {
                return transform;
            }

            return tr;
        }

        /// <summary>
        /// A null asset gives the rig's transform with false. An unregistered asset gives false
        /// with transform left null by TryGetValue.
        /// </summary>
        public bool TryGetBone(EntityBoneConfig boneConfig, out Transform transform) {
            TryInitialize();

            if (boneConfig == null) {
                transform = tr;
                return false;
            }

            return boneDict.TryGetValue(boneConfig, out transform);
        }

        public bool TryGetBone(string boneId, out Transform transform) {
            TryInitialize();

            if (string.IsNullOrEmpty(boneId)) {
                transform = tr;
                return false;
            }

            return boneIdDict.TryGetValue(boneId, out transform);
        }

        /// <summary>
        /// Success only means the result is non-null. In the base class any flag other than Root
        /// returns the rig's transform, so this reports true.
        /// </summary>
        public bool TryGetBone(EntityBoneFlags boneFlag, out Transform bone) {
            bone = GetBone(boneFlag);
            return bone != null;
        }

        public virtual Transform GetBone(EntityBoneFlags boneFlag) {
            TryInitialize();

            return boneFlag switch {
                EntityBoneFlags.Root => root,
                _ => tr
            };
        }

        /// <summary>
        /// An empty array or an out-of-range index returns the rig's transform instead of null.
        /// </summary>
        protected Transform GetBone(Transform[] bones, int index) {
            int count = bones.Length;

            if (count > 0 && index >= 0 && index < count) {
                return bones[index];
            }

            return tr;
        }
    }
}
