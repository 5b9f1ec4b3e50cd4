/*
 * Humanoid rig config that maps each body-part flag, plus an index for multi-bone groups, to its
 * bone asset. EntityBoneHumanoidRig reads it while registering transforms, so the flags and array
 * order here must match the transform arrays there. Flags without a case, Root among them, fall
 * back to the inherited root asset. An index outside an array gives null.
 */
using UnityEngine;

namespace Elnevel.Entity {
    [CreateAssetMenu(fileName = "BoneRigHumanoid", menuName = "Configs/Entity/Model/Bone Rig (Humanoid)", order = 40)]
    public class EntityBoneHumanoidRigConfig : EntityBoneRigConfig {
        [SerializeField]
        private EntityBoneConfig head;

        [SerializeField]
        private EntityBoneConfig eyes;

        [SerializeField]
        private EntityBoneConfig neck;

        [SerializeField]
        private EntityBoneConfig torso;

        [SerializeField]
        private EntityBoneConfig armUpperR;

        [SerializeField]
        private EntityBoneConfig armLowerR;

        [SerializeField]
        private EntityBoneConfig handR;

        [SerializeField]
        private EntityBoneConfig gripR;

        [SerializeField]
        private EntityBoneConfig gripTipR;

        [SerializeField]
        private EntityBoneConfig[] fingersR;

        [SerializeField]
        private EntityBoneConfig armUpperL;

        [SerializeField]
        private EntityBoneConfig armLowerL;

        [SerializeField]
        private EntityBoneConfig handL;

        [SerializeField]
        private EntityBoneConfig gripL;

        [SerializeField]
        private EntityBoneConfig gripTipL;

        [SerializeField]
        private EntityBoneConfig[] fingersL;

        [SerializeField]
        private EntityBoneConfig spine;

        [SerializeField]
        private EntityBoneConfig pelvis;

        [SerializeField]
        private EntityBoneConfig legUpperR;

        [SerializeField]
        private EntityBoneConfig legLowerR;

        [SerializeField]
        private EntityBoneConfig footR;

        [SerializeField]
        private EntityBoneConfig[] toesR;

        [SerializeField]
        private EntityBoneConfig legUpperL;

        [SerializeField]
        private EntityBoneConfig legLowerL;

        [SerializeField]
        private EntityBoneConfig footL;

        [SerializeField]
        private EntityBoneConfig[] toesL;

        [SerializeField]
        private EntityBoneConfig[] slots;

        /// <summary>
        /// Overriding only this two-argument form is enough, because the base single-argument form
        /// calls it with index 0. For example, GetConfig(ToesL, 2) with two toe assets returns
        /// null. Lookup by name is not overridden, so it still matches only the root asset.
        /// </summary>
        public override EntityBoneConfig GetConfig(EntityBoneFlags boneFlag, int subIndex) {
            return boneFlag switch {
                EntityBoneFlags.Head => head,
                EntityBoneFlags.Eyes => eyes,
                EntityBoneFlags.Neck => neck,
                EntityBoneFlags.Torso => torso,
                EntityBoneFlags.ArmUpperR => armUpperR,
                EntityBoneFlags.ArmLowerR => armLowerR,
                EntityBoneFlags.HandR => handR,
                EntityBoneFlags.GripR => gripR,
                EntityBoneFlags.FingersR => GetConfig(fingersR, subIndex),
                EntityBoneFlags.ArmUpperL => armUpperL,
                EntityBoneFlags.ArmLowerL => armLowerL,
                EntityBoneFlags.HandL => handL,
                EntityBoneFlags.GripL => gripL,
                EntityBoneFlags.FingersL => GetConfig(fingersL, subIndex),
                EntityBoneFlags.Spine => spine,
                EntityBoneFlags.Pelvis => pelvis,
                EntityBoneFlags.LegUpperR => legUpperR,
                EntityBoneFlags.LegLowerR => legLowerR,
                EntityBoneFlags.FootR => footR,
                EntityBoneFlags.ToesR => GetConfig(toesR, subIndex),
                EntityBoneFlags.LegUpperL => legUpperL,
                EntityBoneFlags.LegLowerL => legLowerL,
                EntityBoneFlags.FootL => footL,
                EntityBoneFlags.ToesL => GetConfig(toesL, subIndex),
                EntityBoneFlags.Slot => GetConfig(slots, subIndex),
                _ => root
            };
        }
    }
}
