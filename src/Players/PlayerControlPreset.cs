/*
 * Asset that bundles the player control settings for one context: pause, HUD and overlays, camera
 * behaviour and which actions are allowed. It only holds data, and other code reads its fields.
 */
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Players
{
    [CreateAssetMenu(fileName = "Player Control Scheme", menuName = "Player/Control Scheme", order = 1)]
    public class PlayerControlPreset : ScriptableObject
    {
        public bool allowPause;

        [Header("HUD")]
        [EnumMask]
        public HUDFlags HUDFlags;
        [EnumMask]
        public HUDOverlayFlags allowedOverlays;

        [Header("Camera")]
        public bool freeLook;
        public bool edgeScrolling;
        public bool resetLimits;
        public float yawLimit;
        public bool cameraFX;
        public bool inheritFX;

        [Header("Control")]
        public bool movement;
        public bool interact;
        [SerializeField] private bool primaryFireInteraction;
        public bool examine;
        public bool inventory;
        public bool weapons;
        [EnumMask]
        [SerializeField]
        private PlayerControlFlags controlFlags = PlayerControlFlags.handsEmpty | PlayerControlFlags.hideWeapon;
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public float interactRangeModifier = 1f;

        public bool PrimaryFireInteraction => primaryFireInteraction;
        public PlayerControlFlags ControlFlags => controlFlags;
    }
}
