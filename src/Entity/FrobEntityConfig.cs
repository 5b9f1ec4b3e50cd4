using UnityEngine;
using Elnevel.Sound;
using Elnevel.Entity.Actors;

namespace Elnevel.Entity
{
    /// <summary>
    /// Settings for pressable or pullable props: the hand motion, the handle movement, the timing
    /// and the sounds.
    /// </summary>
    [CreateAssetMenu(fileName = "FrobConfig", menuName = "Entity/World/Interaction/Frob")]
    public class FrobEntityConfig : EntityConfig
    {
        [Header("Frob")]
        // Types of frob interaction
        [SerializeField][EnumMask] private FrobTypeFlags frobTypes = FrobTypeFlags.Press;
        // Dictates the motion to play when frobbing, combine with a frob type
        [SerializeField] private FrobMotionFlags frobMotion = FrobMotionFlags.Push;
        // How fast the hand will reach the target move position
        [SerializeField] private float speed = 1.0f;
        // Should mesh be dynamic? Should always be sub mesh index of 0 if true
        [SerializeField] private int handleMeshIndex = -1;

        [Header("Animation")]
        // Local space move axis
        [SerializeField] private Vector3 moveAxis = new Vector3(0.0f, 0, -1.0f);
        // How far to shift the object mesh along the local move axis
        [SerializeField] private float moveDistance = 0.2f;
        // How fast the mesh will reach the move position
        [SerializeField] private float moveSpeed = 1.0f;
        // How fast the mesh will reach the starting position
        [SerializeField] private float untoggleSpeed = 1.0f;
        /// <summary>
        /// Hand grip used during the interaction.
        /// </summary>
        [SerializeField] private HandGripFlags gripFlags;
        // How long to wait before starting actual change (ex: moving the handle, switching state, etc)
        [SerializeField] private float delay;
        // How long the change state lasts
        [SerializeField] private float duration;
        // How long until the frob auto untoggles
        [SerializeField] private float autoUntoggleTime;
        /// <summary>
        /// Material used for the placement highlight.
        /// </summary>
        [SerializeField] private Material placeHighlightMat;

        [Header("Sounds")]
        [SerializeField] private SoundAsset toggleOnSound;
        [SerializeField] private SoundAsset toggleOffSound;
        [SerializeField] private SoundAsset unlockSound;
        [SerializeField] private SoundAsset limitSound;
        [SerializeField] private SoundAsset holdSound;
        [SerializeField] private SoundAsset releaseSound;
        [SerializeField] private SoundAsset cooldownLockSound;

        public float DelayTime { get { return delay; } }
        public float DurationTime { get { return duration; } }
        public float Speed { get { return speed; } }
        public float AutoUntoggleTime { get { return autoUntoggleTime; } }
        public int HandleMeshIndex { get { return handleMeshIndex; } }
        public FrobTypeFlags FrobType { get { return frobTypes; } }
        public FrobMotionFlags FrobMotion { get { return frobMotion; } }
        public HandGripFlags GripFlags { get { return gripFlags; } }
        public Material PlaceHighlightMaterial { get { return placeHighlightMat; } }

        public SoundAsset ToggleOnSound { get { return toggleOnSound; } }
        public SoundAsset ToggleOffSound { get { return toggleOffSound; } }
        public SoundAsset UnlockSound { get { return unlockSound; } }
        public SoundAsset LimitSound { get { return limitSound; } }
        public SoundAsset HoldSound { get { return holdSound; } }
        public SoundAsset ReleaseSound { get { return releaseSound; } }
        public SoundAsset CooldownLockSound { get { return cooldownLockSound; } }

        /// <summary>
        /// moveSpeed is used when moving toward the toggled position, and untoggleSpeed when
        /// returning. For example, isToggled false returns moveSpeed.
        /// </summary>
        public float GetMoveSpeed(bool isToggled)
        {
            return (isToggled == false) ? moveSpeed : untoggleSpeed;
        }
    }
}
