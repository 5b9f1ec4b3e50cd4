using UnityEngine;
using Elnevel.Levels;
using Elnevel.World.Rooms;

namespace Elnevel.Rendering
{
    [RequireComponent(typeof(OcclusionPortal))]
    public class AreaPortalWindow : MonoBehaviour
    {
        public Vector3 Position
        {
            get
            {
                if (!HasInitialized)
                {
                    return transform.position;
                }

                return tr.position;
            }
        }

        public RoomLayerFlags RoomLayerFlags { get { return roomLayerFlags; } }

        public bool CustomPortalDistance { get { return customPortalDistance; } }

        /// <summary>Portal distance squared.</summary>
        public float PortalDistanceSq { get { return portalDistance * portalDistance; } }

        /// <summary>
        /// Base fade in seconds, scaled by fadeTimeMultiplier.
        /// </summary>
        private const float fadeTime = 0.5f;
        private static int fadeBlendId = Shader.PropertyToID("_FadeBlend");

        [SerializeField]
        private MeshRenderer occluderMesh;

        [SerializeField]
        [EnumMask]
        private AreaPortalFlags startPortalFlags;

        [SerializeField]
        [EnumMask]
        private RoomLayerFlags roomLayerFlags = RoomLayerFlags.All;
        [SerializeField]
        private bool customPortalDistance;
        [SerializeField]
        private float portalDistance = -1f;

        [SerializeField]
        private bool debugMode;

        private bool isOpen;
        private bool targetOpen;
        private float fadeTimer;
        private float lastFadeValue;
        private float targetFadeValue;
        private OcclusionPortal portal;
        private Transform tr;
        private float distanceSq;
        private Material occluderMat;
        private Material fadeMat;
        private float fadeTimeMultiplier = 1f;
        private float rangeModifier = 1f;

        private bool HasInitialized { get; set; }
        private bool HasApplied { get; set; }
        private bool HasDistanceValue { get; set; }

        private AreaPortalFlags PortalFlags { get; set; }

        private void Awake()
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            if (!HasApplied)
            {
                // Only apply flags to distance-based portals if AreaPortalWindowManager has been initialized
                if (!HasPortalFlag(AreaPortalFlags.Distance) || HasDistanceValue)
                {
                    SetPortalFlags(startPortalFlags, false, true);
                    SetOcclusionOpen(isOpen, true);
                }
            }
        }

        private void Initialize()
        {
            portal = GetComponent<OcclusionPortal>();
            tr = GetComponent<Transform>();

            // Needs GameManager.StartBehaviour set up before first use; the materials are
            // per-instance copies so fade values stay local.
            LevelSetupConfig renderSetup = GameManager.StartBehaviour.levelSetupConfig;
            fadeMat = new Material(renderSetup.PortalFadeMat);
            occluderMat = new Material(renderSetup.PortalOccludeMat);
            // Plain occluder stays fully opaque.
            occluderMat.SetFloat(fadeBlendId, 1f);

            HasInitialized = true;

            // Registers once per instance, paired with removal in OnDestroy.
            GameManager.RenderManager.AddAreaPortalWindow(this);
        }

        public bool ShouldUpdate()
        {
            // Manager only needs to tick portals mid-fade.
            return HasInitialized && fadeTimer > 0f;
        }

        public void OnUpdate(float deltaTime)
        {
            // Handle fade animation - only used by distance-based portals
            // NOTE any non-distance based area portals should use synchronous updates
            // Also, their "unapply flags" period will be too small to see, so even when
            // given the ability to fade, it will just pop.
            if (fadeTimer > 0f)
            {
                fadeTimer -= deltaTime;

                // Fade end commits the open state and swaps back to the opaque occluder, hidden
                // when open.
                if (fadeTimer <= 0f)
                {
                    // Set final state
                    isOpen = targetOpen;
                    portal.open = isOpen;

                    // Hide occluder if not required for this portal
                    if (occluderMesh)
                    {
                        occluderMesh.material = occluderMat;
                        occluderMesh.enabled = HasPortalFlag(AreaPortalFlags.Plane) && !isOpen;
                    }
                }
                else
                {
                    // Update material fade state (lerps between fade value on activation, and target fade value)
                    if (occluderMesh)
                    {
                        float fadeDuration = GetFadeTime();
                        // Progress runs 0 to 1 as the timer drains; with 0.5 s and 0.2 s left the
                        // value is 60% of the way to the target.
                        float newFadeValue = fadeDuration > 0f ? Mathf.Lerp(lastFadeValue, targetFadeValue, (fadeDuration - fadeTimer) / fadeDuration) : targetFadeValue;
                        fadeMat.SetFloat(fadeBlendId, newFadeValue);
                    }
                }
            }
        }

        public void SetOcclusionOpen(bool open, bool instant = false)
        {
            ApplyPortalFlags(open, instant);
        }

        public void SetPortalFlags(AreaPortalFlags flags, bool apply, bool instant)
        {
            PortalFlags = flags;

            if (apply)
            {
                ApplyPortalFlags(isOpen, instant);
            }
        }

        private void ApplyPortalFlags(bool open, bool instant)
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            bool hasDistanceFlag = HasPortalFlag(AreaPortalFlags.Distance);
            bool hasPlaneFlag = HasPortalFlag(AreaPortalFlags.Plane);

            float fadeTimeToUse = GetFadeTime();
            // Zero fade time is treated as instant, which also avoids a divide by zero in
            // OnUpdate.
            if (instant || fadeTimeToUse <= 0f)
            {
                isOpen = open;

                // Skips redundant work unless this is the first application or a fade is running.
                if (!HasApplied || fadeTimer > 0f || isOpen != portal.open)
                {
                    fadeTimer = 0f;
                    portal.open = open;

                    if (occluderMesh)
                    {
                        if (hasDistanceFlag)
                        {
                            lastFadeValue = open ? 0f : 1f;
                            fadeMat.SetFloat(fadeBlendId, lastFadeValue);
                            occluderMesh.material = fadeMat;
                        }
                        else
                        {
                            occluderMesh.material = occluderMat;
                            lastFadeValue = open ? 0f : 1f;
                        }

                        // Occluder shows only for plane portals that are at least partly closed.
                        occluderMesh.enabled = hasPlaneFlag && (lastFadeValue > 0f);
                    }
                }
            }
            else if (!HasApplied || ((isOpen != open && fadeTimer <= 0f) || (targetOpen != open && fadeTimer > 0f)))
            {
                targetOpen = open;

                // When the portal starts opening, open occlusion immediately so the fade is visible
                if (targetOpen && !portal.open)
                {
                    portal.open = true;
                }

                fadeTimer = fadeTimeToUse;

                if (occluderMesh)
                {
                    // Starts from the current blend so a reversed fade continues smoothly instead
                    // of jumping.
                    lastFadeValue = fadeMat.GetFloat(fadeBlendId);
                    targetFadeValue = targetOpen ? 0f : 1f;

                    // Keep occlude material enabled during fade
                    occluderMesh.enabled = hasPlaneFlag;
                    occluderMesh.material = fadeMat;
                }
            }

            HasApplied = true;
        }

        private bool HasPortalFlag(AreaPortalFlags flags)
        {
            return (PortalFlags & flags) != 0;
        }

        public bool HasAnyRoomFlags(RoomLayerFlags roomLayerFlags)
        {
            // All on this window matches any query, even an empty one.
            return this.roomLayerFlags == RoomLayerFlags.All || (this.roomLayerFlags & roomLayerFlags) != 0;
        }

        public float GetRangeModifier()
        {
            return rangeModifier;
        }

        public void SetRangeModifier(float rangeModifier)
        {
            this.rangeModifier = rangeModifier;
        }

        public float GetFadeTime()
        {
            return fadeTime * fadeTimeMultiplier;
        }

        public void SetFadeTimeMultiplier(float value)
        {
            fadeTimeMultiplier = value;
        }

        public void ApplyViewPosition(Vector3 viewPosition, float globalPortalDistanceSq, RoomLayerFlags roomFlags)
        {
            // Do not use view position to update the area portal if the portal does not use dynamic state
            if (!HasPortalFlag(AreaPortalFlags.Distance))
            {
                return;
            }

            if (!HasInitialized)
            {
                Initialize();
            }

            bool setOpen = false;

            // Check for diff between whether both this portal and the room have alignment
            bool hasRoomFlags = HasAnyRoomFlags(roomFlags);
            if (hasRoomFlags)
            {
                // Get distance
                float distanceSq = (viewPosition - tr.position).sqrMagnitude;
                float distanceSqToUse;
                if (CustomPortalDistance)
                {
                    distanceSqToUse = PortalDistanceSq;
                }
                else
                {
                    distanceSqToUse = globalPortalDistanceSq;
                }

                // Multiply by range modifier assigned through script
                float distanceRangeModifier = GetRangeModifier();

                // Determine whether window area is passed
                // (Once open, a window could actually visible if we're standing directly in another portal)
                setOpen = distanceSq < distanceSqToUse * distanceRangeModifier;
            }
            else
            {
                // We have roomFlags, but our window does not, so we should be visible at all room flags
                setOpen = true;
            }

            SetOcclusionOpen(setOpen, false);

            // Marks that distance has driven the state at least once.
            HasDistanceValue = true;
        }

        private void OnDestroy()
        {
            GameManager.RenderManager.RemoveAreaPortalWindow(this);
        }
    }
}
