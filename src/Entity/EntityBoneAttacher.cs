/*
 * Attaches this object's transform to a named bone of a skeletal model and carries that attachment
 * through save and load. Attach copies the chosen parameters into attachInfo (target entity, bone
 * name, snap, offsets, parented flag) and then asks the model to attach. SaveData stores the
 * target entity as a save id, not a reference, and LoadData resolves that id back to a game object
 * and reattaches with the stored values. When save is set, Awake registers with SaveLoadManager
 * and OnDestroy unregisters. Start attaches on its own when attachOnStart is set.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Entity {
    public class EntityBoneAttacher : MonoBehaviour, ISaveComponent {
        public string LoadID => loadID;
        /// <summary>
        /// A saving-enabled attacher that is currently detached writes nothing.
        /// </summary>
        public bool ShouldSave => save && isAttached;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

        [SerializeField]
        private bool save;

        [SerializeField]
        private EntitySkeletalModel targetModel;

        [SerializeField]
        private EntityBoneAttachParams attachment;

        [SerializeField]
        private bool attachOnStart = true;

        private bool isAttached;
        private EntityBoneAttachInfo attachInfo;

        private bool HasAttachData { get; set; }

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        private struct StateData {
            public bool attached;
            public EntityBoneAttachData attachInfo;
        }

        private const string loadID = "attacher";

        public object SaveData() {
            StateData state = new StateData() {
                attached = isAttached
            };

            // The target is stored as a save id so it can be found again after load. If there is
            // no entity, or it has no save id, a default record is written.
            if (attachInfo.entity != null && SaveLoadManager.TryGetGameObjectSaveId(attachInfo.entity.gameObject, out SaveObjectId id)) {
                state.attachInfo = new EntityBoneAttachData(id, attachInfo);
            } else {
                state.attachInfo = default;
            }

            return state;
        }

        public void LoadData(object dataIn) {
            // The cast expects the StateData boxed by SaveData.
            StateData state = (StateData)dataIn;

            isAttached = state.attached;

            if (!HasAttachData) {
                CreateAttachData();
            }

            // Reattach only when the saved state was attached and the target object still exists.
            // Otherwise attachInfo is cleared, while isAttached keeps the saved value.
            if (isAttached && SaveLoadManager.TryFindGameObject(state.attachInfo.targetId, out GameObject targetGameObject)) {
                EntityBehaviour targetEntity = targetGameObject.GetComponent<EntityBehaviour>();

                // The model comes from the loaded entity, not the inspector. The as-cast yields
                // null when that model is not skeletal.
                targetModel = targetEntity.Model as EntitySkeletalModel;

                attachInfo.entity = targetEntity;
                attachInfo.boneId = state.attachInfo.boneId;
                attachInfo.position = state.attachInfo.position;
                attachInfo.rotation = state.attachInfo.rotation;
                attachInfo.snap = state.attachInfo.snap;
                attachInfo.parented = state.attachInfo.parented;

                // The rotation was saved as Euler angles, so it is turned back into a quaternion
                // here.
                targetModel.AttachToBone(transform, attachInfo.boneId, attachInfo.snap, attachInfo.position, Quaternion.Euler(attachInfo.rotation), attachInfo.parented);
            } else {
                attachInfo = default;
            }
        }

        private void OnDestroy() {
            if (save) {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }

        private void Awake() {
            if (save) {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            }
        }

        private void Start() {
            if (attachOnStart) {
                Attach();
            }
        }

        private void CreateAttachData() {
            attachInfo = new EntityBoneAttachInfo();
            HasAttachData = true;
        }

        /// <summary>
        /// Uses the inspector's targetModel and attachment. Does nothing when no model is assigned.
        /// </summary>
        public void Attach() {
            if (targetModel) {
                Attach(targetModel, attachment);
            }
        }

        public void Attach(EntitySkeletalModel targetModel, EntityBoneAttachParams attachment) {
            if (targetModel) {
                if (!HasAttachData) {
                    CreateAttachData();
                }

                // This is set before the TargetBone check, so with no bone the attacher counts as
                // attached but the transform is not moved.
                isAttached = true;

                if (attachment.TargetBone) {
                    this.targetModel = targetModel;

                    attachInfo.entity = targetModel.Owner;
                    // The bone is recorded by its asset name, the same key EntityBoneRig uses in
                    // its name dictionary.
                    attachInfo.boneId = attachment.TargetBone.name;
                    attachInfo.snap = attachment.Snap;
                    attachInfo.position = attachment.PositionOffset;
                    // Kept as Euler angles so the value can go into the save record.
                    attachInfo.rotation = attachment.RotationOffset.eulerAngles;
                    attachInfo.parented = attachment.Parented;

                    targetModel.AttachToBone(transform, attachment);
                }
            }
        }

        /// <summary>
        /// Only isAttached changes; attachInfo and targetModel stay as they were.
        /// </summary>
        public void Detach() {
            if (!targetModel) {
                return;
            }

            isAttached = false;

            targetModel.Detach(transform);
        }
    }
}
