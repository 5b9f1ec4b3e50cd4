/*
 * Humanoid rig that maps fixed body-part flags to scene transforms. AddBones runs once, during the
 * base class's lazy initialization. It registers each single bone, and each element of the finger,
 * toe and slot arrays, pairing it with the bone asset that the rig config returns for that flag
 * and index. The base AddBone drops any pair whose asset or transform is null. GetBone resolves a
 * flag straight to the serialized field, without using the dictionaries built during registration.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity {
    [Serializable]
    public class EntityBoneHumanoidRig : EntityBoneRig {
        [Header("Bones")]

        [SerializeField]
        private Transform head;

        [SerializeField]
        private Transform eyes;

        [SerializeField]
        private Transform neck;

        [SerializeField]
        private Transform torso;

        [SerializeField]
        private Transform armUpperR;

        [SerializeField]
        private Transform armLowerR;

        [SerializeField]
        private Transform handR;

        [SerializeField]
        private Transform gripR;

        [SerializeField]
        private Transform gripTipR;

        [SerializeField]
        private Transform[] fingersR;

        [SerializeField]
        private Transform armUpperL;

        [SerializeField]
        private Transform armLowerL;

        [SerializeField]
        private Transform handL;

        [SerializeField]
        private Transform gripL;

        [SerializeField]
        private Transform gripTipL;

        [SerializeField]
        private Transform[] fingersL;

        [SerializeField]
        private Transform spine;

        [SerializeField]
        private Transform pelvis;

        [SerializeField]
        private Transform legUpperR;

        [SerializeField]
        private Transform legLowerR;

        [SerializeField]
        private Transform footR;

        [SerializeField]
        private Transform[] toesR;

        [SerializeField]
        private Transform legUpperL;

        [SerializeField]
        private Transform legLowerL;

        [SerializeField]
        private Transform footL;

        [SerializeField]
        private Transform[] toesL;

        [Header("Slots")]

        [SerializeField]
        private Transform[] slots;

        /// <summary>
        /// Each single-bone call asks the config with index 0. Root has no case in the humanoid
        /// config's switch, so it falls to that switch's default arm, which returns the root asset.
        /// When two entries share an asset, the later one replaces the earlier one in the lookup
        /// dictionaries.
        /// </summary>
        protected override void AddBones() {
            // Core

            AddBone(EntityBoneFlags.Root, root);
            AddBone(EntityBoneFlags.Head, head);
            AddBone(EntityBoneFlags.Eyes, eyes);
            AddBone(EntityBoneFlags.Neck, neck);
            AddBone(EntityBoneFlags.Torso, torso);

            // Right Arm

            AddBone(EntityBoneFlags.ArmUpperR, armUpperR);
            AddBone(EntityBoneFlags.ArmLowerR, armLowerR);
            AddBone(EntityBoneFlags.HandR, handR);
            AddBone(EntityBoneFlags.GripR, gripR);
            
            // Right Fingers

            AddBones(EntityBoneFlags.FingersR, fingersR);

            // Left Arm

            AddBone(EntityBoneFlags.ArmUpperL, armUpperL);
            AddBone(EntityBoneFlags.ArmLowerL, armLowerL);
            AddBone(EntityBoneFlags.HandL, handL);
            AddBone(EntityBoneFlags.GripL, gripL);
            
            // Left Fingers

            AddBones(EntityBoneFlags.FingersL, fingersL);
            
            // Lower Body

            AddBone(EntityBoneFlags.Spine, spine);
            AddBone(EntityBoneFlags.Pelvis, pelvis);

            // Right Leg

            AddBone(EntityBoneFlags.LegUpperR, legUpperR);
            AddBone(EntityBoneFlags.LegLowerR, legLowerR);
            AddBone(EntityBoneFlags.FootR, footR);

            // Right Toes
            AddBones(EntityBoneFlags.ToesR, toesR);

            // Left Leg

            AddBone(EntityBoneFlags.LegUpperL, legUpperL);
            AddBone(EntityBoneFlags.LegLowerL, legLowerL);
            AddBone(EntityBoneFlags.FootL, footL);

            // Left Toes
            AddBones(EntityBoneFlags.ToesL, toesL);

            // Slots

            AddBones(EntityBoneFlags.Slot, slots);
        }

        /// <summary>
        /// The single-argument form uses index 0, so FingersR gives the first right finger.
        /// </summary>
        public override Transform GetBone(EntityBoneFlags boneFlag) {
            return GetBone(boneFlag, 0);
        }

        /// <summary>
        /// Array flags with an index out of range return the rig's own transform, through the base
        /// helper. Flags not listed return null. Because the base TryGetBone(EntityBoneFlags) calls
        /// this override, it fails only for those flags or for unassigned fields.
        /// </summary>
        public Transform GetBone(EntityBoneFlags boneFlag, int subIndex) {
            return boneFlag switch {
                EntityBoneFlags.Root => root,
                EntityBoneFlags.Head => head,
                EntityBoneFlags.Eyes => eyes,
                EntityBoneFlags.Neck => neck,
                EntityBoneFlags.Torso => torso,
                EntityBoneFlags.ArmUpperR => armUpperR,
                EntityBoneFlags.ArmLowerR => armLowerR,
                EntityBoneFlags.HandR => handR,
                EntityBoneFlags.GripR => gripR,
                EntityBoneFlags.FingersR => GetBone(fingersR, subIndex),
                EntityBoneFlags.ArmUpperL => armUpperL,
                EntityBoneFlags.ArmLowerL => armLowerL,
                EntityBoneFlags.HandL => handL,
                EntityBoneFlags.GripL => gripL,
                EntityBoneFlags.FingersL => GetBone(fingersL, subIndex),
                EntityBoneFlags.Spine => spine,
                EntityBoneFlags.Pelvis => pelvis,
                EntityBoneFlags.LegUpperR => legUpperR,
                EntityBoneFlags.LegLowerR => legLowerR,
                EntityBoneFlags.FootR => footR,
                EntityBoneFlags.ToesR => GetBone(toesR, subIndex),
                EntityBoneFlags.LegUpperL => legUpperL,
                EntityBoneFlags.LegLowerL => legLowerL,
                EntityBoneFlags.FootL => footL,
                EntityBoneFlags.ToesL => GetBone(toesL, subIndex),
                EntityBoneFlags.Slot => GetBone(slots, subIndex),
                _ => default
            };
        }
    }
}
