/*
 * Drives the player's first-person camera. Each OnUpdate turns look input into pitch and yaw, from
 * free look with optional smoothing or from screen-edge scrolling, and then advances a set of
 * separate effects: step bob, landing dip, strafe tilt, jump tilt, recoil buck, screenshake and
 * FOV kick. Each effect keeps its result in its own field. LateUpdate adds those fields to the
 * rest pose, eases in lean and offsets, and applies either a lock-on or a rope-facing turn. It
 * then writes pitch and roll to tr and yaw to the player transform, and copies a combined rotation
 * to a skybox camera when one is attached. Start calls TryInitialize before it reads
 * settingsManager and viewmodelCam, which OnInitialize fills in. Public methods start effects,
 * swap or retarget cameras, and cast rays from tr along its forward axis to pick aim points and
 * surfaces.
 */
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Players;
using Elnevel.Input;
using Elnevel.Physics;
using Elnevel.Utility;
using Elnevel.World;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace Elnevel.Players
{
    /// <summary>
    /// Derives from CameraController and uses its pitch, yaw and roll accessors, FOV tween fields
    /// and position and rotation offsets; OnInitialize, OnUpdate, ApplyPosition, ApplyCameraFOV and
    /// ShouldSleep override its hooks.
    /// </summary>
    public class PlayerCameraController : CameraController
    {
        #region Accessors

        /// <summary>
        /// Supplies the climbing yaw sensitivity, the screenshake switch and the screenshake
        /// envelope curve.
        /// </summary>
        [SerializeField] private PlayerCameraConfig config;
        /// <summary>
        /// Mobility, movement and model state are read from this entity every frame, and
        /// OnInitialize caches its transform, so it must be assigned before initialization runs.
        /// </summary>
        [SerializeField] private PlayerEntity player;
        /// <summary>
        /// Camera set used by TryGetCamera, GetCamera and the render-target methods; unassigned
        /// slots make those lookups report no camera.
        /// </summary>
        public CameraSettings cameras;

        /// <summary>
        /// Camera settings
        /// </summary>
        public float lookSensitivity = 1.0f;
        /// <summary>
        /// Scales the raw look delta and also sets the smoothing step to 1/filter. With a filter of
        /// 2, one frame of input 1 moves the smoothed value halfway to 2×sensitivity, which is
        /// exactly 1×sensitivity, and later frames keep easing.
        /// </summary>
        public float lookSmoothingFilter = 1.0f;
        /// <summary>
        /// Edge-scroll speed at the screen border; at the inner edge of the scroll band the speed
        /// drops to 10% of this.
        /// </summary>
        public float scrollSensitivity = 1.0f;
        /// <summary>
        /// Multiplier applied to look sensitivity while the player movement reports leaning.
        /// </summary>
        public float leaningSensitivty = 0.5f;
        /// <summary>
        /// Overwritten from settingsManager in Start, so the inspector value only matters until
        /// then.
        /// </summary>
        public bool lookSmoothing = default;

        /// <summary>
        /// Bob settings
        /// </summary>
        public ViewBobSettings viewBob;

        /// <summary>
        /// Landing Bob status
        /// </summary>
        public LandingBobSettings landingBob;

        /// <summary>
        /// Tilt settings
        /// </summary>
        public ViewTiltSettings viewTilt;

        /// <summary>
        /// Air Tilt settings
        /// </summary>
        public AirTiltSettings airTilt;

        /// <summary>
        /// Buck settings
        /// </summary>
        public ViewBuckSettings viewBuck;

        /// <summary>
        /// FOV Kick settings
        /// </summary>
        public FOVKickSettings fovKick;

        /// <summary>
        /// Limp settings
        /// </summary>
        public LimpSettings limp;

        /// <summary>
        /// Lock-on settings
        /// </summary>
        public LockOnSettings lockOn;

        public bool IsFreeLook => isFreeLook;
        public bool LookSmoothing 
        { 
            get => lookSmoothing;
            set => lookSmoothing = value;
        }
        public bool InvertY 
        { 
            get => invertY;
            set => invertY = value;
        }
        public float LookSensitivity 
        { 
            get => lookSensitivity;
            set => lookSensitivity = value;
        }
        /// <summary>
        /// Reads the main camera's value as written by ApplyCameraFOV, which is the vertical angle
        /// rather than the horizontal setting.
        /// </summary>
        public float FieldOfView => camera.fieldOfView;
        /// <summary>
        /// Setting this reapplies the FOV at once from the user setting, the new modifier and the
        /// current kick. For example, 90 × 0.8 × (1 + 0.1) gives 79.2.
        /// </summary>
        public float FOVModifier 
        { 
            get => fovModifier;
            set 
            { 
                fovModifier = value;
                // Start copies the same setting into fovBase, and UpdateFOVKick uses fovBase for
                // the same product during a kick.
                SetCameraFOV(settingsManager.FieldOfView * fovModifier * (1.0f + fovKickAmount));
            } 
        }
        /// <summary>
        /// OnUpdate skips the bob update entirely while this is zero or below, so bobPosition keeps
        /// its last value.
        /// </summary>
        public float ViewBobAmount
        {
            get => viewBobAmount;
            set => viewBobAmount = value;
        }
        /// <summary>
        /// Scales the strafe and limp tilt; at zero or below, OnUpdate stops updating the tilt.
        /// </summary>
        public float ViewSwayAmount
        {
            get => viewSwayAmount;
            set => viewSwayAmount = value;
        }
        public Vector3 BobPosition => bobPosition;
        /// <summary>
        /// Falls back to this component's own transform while tr is not assigned.
        /// </summary>
        public Vector3 CameraForward
        {
            get
            {
                if (!tr)
                    return transform.forward;
                return tr.forward;
            }
        }
        public Vector3 CameraPosition
        {
            get
            {
                if (!tr)
                    return transform.position;
                return tr.position;
            }
        }
        public Vector3 StartLocalPosition => startLocalPosition;
        public BoxCollider Collider => col;
        /// <summary>
        /// Horizontal look input scaled by the climbing yaw sensitivity. OnUpdate resets it to zero
        /// each frame and sets it only while the player holds a rope.
        /// </summary>
        public float RopeMoveXFromMouseInput => ropeMoveXFromMouseInput;
        #endregion

        #region Fields & Properties

        private const float pi = 3.14159f;
        private const float piOver2 = 1.570796f;
        /// <summary>
        /// Rate per second at which the bob noise timer advances.
        /// </summary>
        private const float bobNoiseSpeed = 2.0f;
        private const float buckPrecision = 1.0f / 100.0f;
        /// <summary>
        /// Air speed that maps to the end of the air tilt curve: 14 gives cycle position 1.0, 0
        /// gives 0.5 and -14 gives 0.
        /// </summary>
        private const float airTiltVelocityLength = 14.0f;
        /// <summary>
        /// Fraction of the screen width and height that forms the edge-scroll band; at 1920 pixels
        /// wide the band is 96 pixels.
        /// </summary>
        private const float edgeScrollArea = 0.05f;
        /// <summary>
        /// Ray length used by FindAimTarget, FindAimSurface and FindAimSurfaceContacts.
        /// </summary>
        private const float maxAimTargetRange = 1000;
        private float bobCyclePosition = 0.5f;
        /// <summary>
        /// Strafe tilt state from 0 to 1, where 0.5 is upright and the ends map to plus or minus
        /// tiltRange.
        /// </summary>
        private float tiltCyclePosition = 0.5f;
        private float viewBobAmount = 1.0f;
        private float viewSwayAmount = 1.0f;
        private bool isFreeLook = false;
        private bool edgeScrolling = false;
        private bool hasLockOn = false;
        private bool hasOverrideCam = false;
        private bool hasSkyboxCam = false;
        private bool landBobbing = false;
        private bool bobMirrorX = false;
        private bool buckResetting = false;
        private bool checkCameraBlocking = false;
        private bool clampYaw = false;
        private bool invertY = false;
        /// <summary>
        /// False during the downward dip of a landing and true while the camera rises back.
        /// </summary>
        private bool landBobResetting;
        private bool airTiltResetting = false;
        /// <summary>
        /// Flipped on every landing; it selects the sign applied to the air tilt sample.
        /// </summary>
        private bool airTiltMirrorCycle = false;
        private bool isShaking = false;
        private bool isZoomedIn = false;
        private bool inFOVKick = false;
        private bool inFOVKickReset = false;
        private bool rotateToRope = false;
        /// <summary>
        /// Lock-on blend progress from 0 to 1, fed to Slerp in LateUpdate.
        /// </summary>
        private float lockOnTimer = 0.0f;
        /// <summary>
        /// Fractional FOV increase currently applied; 0.1 widens the view by 10%.
        /// </summary>
        private float fovKickAmount;
        private float fovKickTarget;
        private float fovKickLastTarget;
        private float fovKickDelay;
        private float fovKickFreeze;
        private float fovKickTimer;
        private float fovKickSpeed;
        private float fovKickResetSpeed;
        private float bobLastCyclePosition = 0.0f;
        private float bobInterval = 0.0f;
        private float bobNoiseTimer = 0.0f;
        /// <summary>
        /// Toggles between 0 and 0.5 on each step so the horizontal bob curve covers alternate
        /// halves.
        /// </summary>
        private float bobOffset = 0.0f;
        /// <summary>
        /// Authored viewmodel FOV captured in Start; SetViewmodelFOV scales from it.
        /// </summary>
        private float viewmodelFOV = 0.0f;
        private float startPitch = 0.0f;
        private float startYaw = 0.0f;
        private float bobModifier;
        private float buckDelay = 0.0f;
        private float buckFreeze = 0.0f;
        private float buckSpeed = 0.0f;
        private float buckResetSpeed = 0.0f;
        private float screenshakeStrength = 1.0f;
        private float landBobSpeed = 0.0f;
        private float landBobVelocity = 0.0f;
        private float landBobTimer = 0.0f;
        private float airTiltAngle = 0.0f;
        private float airTiltCyclePosition = 0.0f;
        private float airTiltResetCyclePosition = 0.0f;
        private float airTiltLastTilt = 0.0f;
        private float airTiltResetTilt = 0.0f;
        /// <summary>
        /// Velocity state that Mathf.SmoothDamp carries between frames while the strafe tilt
        /// recentres.
        /// </summary>
        private float tiltResetVelocity = 0.0f;
        /// <summary>
        /// Lean target and easing speed set by SetLeanAmount; LateUpdate eases leanPosition and
        /// leanRotation toward them.
        /// </summary>
        private float leanAmount = 0.0f;
        private float leanDistance = 0.0f;
        private float leanTilt = 0.0f;
        private float leanSpeed = 0.0f;
        private float screenshakeTime;
        private float screenshakeTimer;
        private float ropeMoveXFromMouseInput;
        private float ropeLerpTimer;
        /// <summary>
        /// Smoothed look delta kept between frames so the smoothing builds up over several frames.
        /// </summary>
        private Vector2 smoothLookInput = Vector2.zero;
        private Vector2 lastCursorPosition = Vector2.zero;
        private Vector3 startLocalPosition = Vector3.zero;
        private Vector2 bobNoiseAmount = Vector3.zero;
        private Vector3 bobPosition = Vector3.zero;
        private Vector3 buckTarget = Vector3.zero;
        private Vector3 buckAmount = Vector3.zero;
        private Vector3 lastBuckAmount = Vector3.zero;
        private Vector3 bobAmount = Vector3.zero;
        private Vector3 tiltAmount = Vector3.zero;
        private Vector3 leanDirection;
        private Vector3 leanPosition = Vector3.zero;
        private Vector3 leanRotation = Vector3.zero;
        private Vector3 lockOnForward;
        /// <summary>
        /// Holds a world point, or a local offset when lockOnTargetTr is set.
        /// </summary>
        private Vector3 lockOnTarget;
        private Vector3 forceAmount = Vector3.zero;
        private Vector3 startLocalRotation = Vector3.zero;
        private Vector3 landBobPosition = Vector3.zero;
        private Vector3 tiltRotation = Vector3.zero;
        private Vector3 airTiltRotation = Vector3.zero;
        private Vector3 screenshakePosition = Vector3.zero;
        private Vector3 screenshakeDirection = Vector3.zero;
        /// <summary>
        /// Zero after OnInitialize, so the player's local rotation equals the composed yaw plus
        /// buck.
        /// </summary>
        private Vector3 playerStartLocalRotation;
        /// <summary>
        /// Scratch values that LateUpdate rebuilds from scratch every frame, so effects never
        /// accumulate across frames.
        /// </summary>
        private Vector3 cameraPosition = Vector3.zero;
        private Vector3 cameraRotation;
        private Vector3 playerRotation;
        private Vector3 skyboxRotation;
        /// <summary>
        /// Rotation of tr when the lock-on began, used as the Slerp start; LateUpdate declares a
        /// local with the same name.
        /// </summary>
        private Quaternion lockOnRotation = default;
        /// <summary>
        /// One viewmodel per entity config, created on the first TryGetViewmodel call that has a
        /// prefab.
        /// </summary>
        private Dictionary<EntityConfig, EntityViewmodel> viewmodelDict;
        private Transform playerTr;
        /// <summary>
        /// Child helpers used only for LookAt; they sit at tr's origin so their rotation points
        /// from the camera to the target.
        /// </summary>
        private Transform lockOnTr;
        private Transform lockOnTargetTr;
        private Transform viewmodelCamTr;
        private Transform ropeLockTr;
        private Camera viewmodelCam;
        private Camera overrideCamera;
        private SkyboxCamera skyboxCam;
        /// <summary>
        /// The head radius from this listener sizes the sphere cast in GetCameraBlockHit.
        /// </summary>
        private PhysicsListener pModelHead;
        private BoxCollider col;
        private SettingsManager settingsManager;

        #endregion

        #region Overrides

        /// <summary>
        /// Caches transforms, cameras and settings, records tr's local pose as the rest pose, and
        /// creates two helper children used to aim at a lock-on target and a rope anchor.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            playerTr = player.GetComponent<Transform>();
            viewmodelCam = cameras.viewmodelCamera;
            viewmodelCamTr = viewmodelCam.transform;
            col = GetComponent<BoxCollider>();
            viewmodelDict = new Dictionary<EntityConfig, EntityViewmodel>();

            settingsManager = GameManager.SettingsManager;
            // The rest pose that LateUpdate and ApplyPosition build on; any change to tr's local
            // pose before this point becomes the new rest pose.
            startLocalPosition = tr.localPosition;
            startLocalRotation = tr.localRotation.eulerAngles;
            playerStartLocalRotation = Vector3.zero;
            lockOnTr = new GameObject("LockOnTarget").GetComponent<Transform>();
            lockOnTr.SetParent(tr);
            lockOnTr.localPosition = Vector3.zero;
            lockOnTr.localRotation = Quaternion.identity;
            ropeLockTr = new GameObject("LockOnTarget").GetComponent<Transform>();
            ropeLockTr.SetParent(tr);
            ropeLockTr.localPosition = Vector3.zero;
            ropeLockTr.localRotation = Quaternion.identity;
            // All effect flags stay on until the first OnUpdate replaces them with the flags that
            // mobility provides.
            SetCameraFXFlags(CameraFXFlags.All);
        }
        void Start()
        {
            TryInitialize();

            // The debug overlay is attached only when the mouse-debug setting is on.
            if (settingsManager.MouseDebug)
                gameObject.AddComponent<PlayerCameraControllerDebugger>();

            var skyboxCam = GameManager.RenderManager.SkyboxCamera;
            if (skyboxCam)
                SetSkyboxCamera(skyboxCam);

            pModelHead = player.Model.GetPhysicsListener(EntityModelPhysicsFlags.Head);
            lookSmoothing = settingsManager.LookSmoothing;
            lookSensitivity = settingsManager.LookSensitivity;
            invertY = settingsManager.LookInvertY;
            fovBase = settingsManager.FieldOfView;
            
            // Captured before any SetViewmodelFOV call, so later modifiers stay relative to the
            // authored value.
            viewmodelFOV = viewmodelCam.fieldOfView;
            viewBobAmount = settingsManager.ViewBobAmount;
            viewSwayAmount = settingsManager.ViewSwayAmount;
            cameras.mainCamera.allowMSAA = true;
            // FOV, look limits and look angles are applied last, after every setting above has
            // been copied.
            SetCameraFOV(fovBase);
            ResetCameraLimits();
            ResetLookRotation();
        }
        /// <summary>
        /// Converts input to pitch and yaw and then advances each enabled effect; LateUpdate
        /// applies the results afterwards.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            Vector2 lookAxis = new Vector2();
            // Cleared first so RopeMoveXFromMouseInput is nonzero only on frames spent on a rope.
            ropeMoveXFromMouseInput = 0.0f;

            if (isFreeLook)
            {
                lookAxis = InputManager.LookAxis;

                // This local shadows the field so leaning lowers sensitivity for this frame only.
                var lookSensitivity = this.lookSensitivity * (player.movement.IsLeaning ? leaningSensitivty : 1.0f);

                if (invertY)
                    lookAxis.y = -lookAxis.y;
                // Smoothing lerps toward the scaled delta by 1/filter each frame; with a filter of
                // 1 the step is 1, so the scaled delta is used directly.
                if (lookSmoothing)
                {
                    var mouseDelta = Vector2.Scale(lookAxis, new Vector2(lookSensitivity * lookSmoothingFilter, lookSensitivity * lookSmoothingFilter));
                    smoothLookInput.x = Mathf.Lerp(smoothLookInput.x, mouseDelta.x, 1.0f / lookSmoothingFilter);
                    smoothLookInput.y = Mathf.Lerp(smoothLookInput.y, mouseDelta.y, 1.0f / lookSmoothingFilter);
                    lookAxis = smoothLookInput;
                }
                else
                {
                    lookAxis = Vector2.Scale(lookAxis, new Vector2(lookSensitivity, lookSensitivity));
                }
            }
            else if (edgeScrolling)
            {
                // Free look takes priority, so edge scrolling only runs while free look is off.
                // Example at 1920 wide: the band starts at 1824, so a cursor at 1900 gives
                // strength (1900-1824)/96 ≈ 0.79 and an x value of lerp(0.1s, s, 0.79) ≈ 0.81s. A
                // cursor beyond the edge gives the full s, and outside both bands the axis stays
                // zero.
                Vector2 cursorPosition = InputManager.MousePosition;
                int screenWidth = Screen.width;
                int screenHeight = Screen.height;
                float scrollAreaX = screenWidth * edgeScrollArea;
                float scrollAreaY = screenHeight * edgeScrollArea;
                float strength = 0.0f;
                float xAxis = 0.0f;
                float yAxis = 0.0f;

                if (cursorPosition.x > (screenWidth - scrollAreaX))
                {
                    if (cursorPosition.x > screenWidth)
                    {
                        xAxis = scrollSensitivity;
                    }
                    else
                    {
                        strength = Mathf.Lerp(0.0f, 1.0f, (cursorPosition.x - (screenWidth - scrollAreaX)) / scrollAreaX);
                        xAxis = Mathf.Lerp(scrollSensitivity * 0.1f, scrollSensitivity, strength);
                    }
                }
                else if (cursorPosition.x < scrollAreaX)
                {
                    // In the left band the strength is 0 at the screen edge, giving -s, and 1 at
                    // the inner edge, giving -0.1s; a cursor past the left edge gives -s.
                    if (cursorPosition.x < 0)
                    {
                        xAxis = -scrollSensitivity;
                    }
                    else
                    {
                        strength = Mathf.Lerp(0.0f, 1.0f, cursorPosition.x / scrollAreaX);
                        xAxis = Mathf.Lerp(-scrollSensitivity, -scrollSensitivity * 0.1f, strength);
                    }
                }

                // The same banding applies vertically; a positive result raises the view because
                // OnUpdate subtracts y from pitch.
                if (cursorPosition.y > (screenHeight - scrollAreaY))
                {
                    if (cursorPosition.y > screenHeight)
                    {
                        yAxis = scrollSensitivity;
                    }
                    else
                    {
                        strength = Mathf.Lerp(0.0f, 1.0f, (cursorPosition.y - (screenHeight - scrollAreaY)) / scrollAreaY);
                        yAxis = Mathf.Lerp(scrollSensitivity * 0.1f, scrollSensitivity, strength);
                    }
                }
                else if (cursorPosition.y < scrollAreaY)
                {
                    if (cursorPosition.y < 0)
                    {
                        yAxis = -scrollSensitivity;
                    }
                    else
                    {
                        strength = Mathf.Lerp(0.0f, 1.0f, cursorPosition.y / scrollAreaY);
                        yAxis = Mathf.Lerp(-scrollSensitivity, -scrollSensitivity * 0.1f, strength);
                    }
                }

                lookAxis.x = xAxis;
                lookAxis.y = yAxis;
            }

            // On a rope only pitch follows the look input; yaw is handled by the rope turn in
            // LateUpdate.
            if (player.Mobility.HasActiveClimbable && player.Mobility.ActiveClimbable.ClimbableType == ClimbableTypeFlags.Rope)
            {
                SetCameraPitch(CameraPitch - lookAxis.y);

                // If we are on a rope, move the x axis around the ropes anchor point
                ropeMoveXFromMouseInput = lookAxis.x * config.ClimbingYawSensitivity;
            }
            else
            {
                // Positive y lowers pitch, and negative pitch looks up, so pushing the look axis
                // up raises the view.
                SetCameraYaw(CameraYaw + lookAxis.x);
                SetCameraPitch(CameraPitch - lookAxis.y);
            }

            // The same step cycle drives the bob, the tilt and the limp, so all three stay in
            // phase.
            var cyclePosition = player.Mobility.StepCyclePosition;
            var onRightStep = player.Mobility.OnLimpFoot;
            // Mobility decides each frame which effects may run; the bob and tilt blocks below
            // check these flags.
            var cameraFXFlags = player.Mobility.GetCameraFXFlags();
            SetCameraFXFlags(cameraFXFlags);

            if (viewBob.enabled && HasCameraFXFlags(CameraFXFlags.Bob) && viewBobAmount > 0)
            {
                UpdateViewBob(cyclePosition, onRightStep, deltaTime);
            }

            // Runs whenever enabled; the update does nothing until OnLandGround sets the timer.
            if (landingBob.enabled)
            {
                UpdateLandingBob(deltaTime);
            }
            if (viewTilt.enabled && HasCameraFXFlags(CameraFXFlags.Tilt) && viewSwayAmount > 0 && player.Mobility.HasFreeMovement)
            {
                // Get the move axis if we're moving
                Vector2 moveAxis = Vector2.zero;
                // Input is ignored while motion velocity is zero, so the tilt recentres when the
                // player stands still even with a strafe key held.
                if (player.Mobility.MotionVelocity.sqrMagnitude > 0)
                {
                    moveAxis = InputManager.MoveAxis;
                }

                UpdateViewTilt(moveAxis.x, cyclePosition, onRightStep, deltaTime);
            }
            // The jump tilt follows air speed while jumping and fades out through ResetAirTilt
            // otherwise.
            if (airTilt.enabled)
            {
                if (player.Mobility.IsJumping)
                {
                    UpdateAirTilt(player.Mobility.AirSpeed);
                }
                else
                {
                    ResetAirTilt();
                }
            }

            if (player.Mobility.HasActiveClimbable && player.Mobility.ActiveClimbable.ClimbableType == ClimbableTypeFlags.Rope)
            {
                rotateToRope = true;
            }
            else if (rotateToRope)
            {
                rotateToRope = false;
            }

            if (viewBuck.enabled)
            {
                UpdateViewBuck(deltaTime);
            }
            if (config.AllowScreenshake)
            {
                UpdateScreenshake(deltaTime);
            }
            if (fovKick.enabled)
            {
                UpdateFOVKick(deltaTime);
            }
        }
        /// <summary>
        /// Builds the final pose from the rest pose plus every effect's stored offset after all
        /// Updates have run. Lock-on or rope turning can then override the rotation.
        /// </summary>
        void LateUpdate()
        {
            // While paused nothing is written, so the pose stays frozen.
            if (GameManager.IsPaused)
                return;

            float deltaTime = GameManager.DeltaTime;
            cameraPosition = startLocalPosition;
            // Pitch and roll go to tr and yaw goes to the player transform; the skybox rotation is
            // set absolutely, so it gets pitch and yaw together.
            cameraRotation.x = CameraPitch;
            cameraRotation.y = 0;
            cameraRotation.z = CameraRoll;
            playerRotation.x = 0;
            playerRotation.y = CameraYaw;
            playerRotation.z = 0;
            skyboxRotation.x = CameraPitch;
            skyboxRotation.y = CameraYaw;
            skyboxRotation.z = 0;

            if (viewBob.enabled)
                cameraPosition += bobPosition;
            if (landingBob.enabled)
                cameraPosition += landBobPosition;
            if (viewTilt.enabled)
            {
                cameraRotation += tiltRotation;
                skyboxRotation += tiltRotation;
            }
            if (airTilt.enabled)
            {
                cameraRotation += airTiltRotation;
                skyboxRotation += airTiltRotation;
            }
            if (viewBuck.enabled)
            {
                // Buck x turns the player's yaw, buck y lowers pitch and buck z rolls the camera
                // the opposite way.
                cameraRotation += new Vector3(-buckAmount.y, 0, -buckAmount.z);
                playerRotation += new Vector3(0, buckAmount.x, 0);
                skyboxRotation += new Vector3(-buckAmount.y, buckAmount.x, -buckAmount.z);
            }

            // Apply screenshake last to avoid any conflicts
            if (config.AllowScreenshake)
                cameraPosition += screenshakePosition;

            // Lean eases each frame by speed×dt; at speed 10 and 60 fps about 17% of the remaining
            // gap closes per frame.
            leanRotation = Vector3.Lerp(leanRotation, new Vector3(0, 0, leanTilt), leanSpeed * deltaTime);
            leanPosition = Vector3.Lerp(leanPosition, new Vector3(leanAmount, 0, 0), leanSpeed * deltaTime);
            cameraRotation += leanRotation;
            cameraPosition += leanPosition;
            skyboxRotation += leanRotation;

            UpdateHeightModifier(deltaTime);
            positionOffset = Vector3.Lerp(positionOffset, positionOffsetTarget, positionOffsetSpeed * deltaTime);
            rotationOffset = Vector3.Lerp(rotationOffset, rotationOffsetTarget, rotationOffsetSpeed * deltaTime);

            // While a lock-on is active it replaces the composed rotation of tr, and the player
            // transform is not written.
            if (hasLockOn)
            {
                // Progress advances by speed times the curve sampled at the current progress. The
                // default curve falls from 1 to 0, so the turn starts fast and slows as it nears
                // the target.
                lockOnTimer += lockOn.speed * lockOn.curve.Evaluate(lockOnTimer) * deltaTime;
                // Smoothly rotate towards the target point
                if (lockOnTargetTr)
                    lockOnTr.LookAt(lockOnTargetTr.TransformPoint(lockOnTarget));
                else
                    lockOnTr.LookAt(lockOnTarget);

                // The blended rotation takes pitch and roll from the helper but keeps tr's current
                // world yaw.
                var lockOnRotation = Quaternion.Euler(new Vector3(lockOnTr.rotation.eulerAngles.x, tr.rotation.eulerAngles.y, lockOnTr.rotation.eulerAngles.z));
                var targetRot = Quaternion.Slerp(this.lockOnRotation, lockOnRotation, lockOnTimer);

                tr.rotation = targetRot;
                skyboxRotation = targetRot.eulerAngles;

                // When the blend completes, the resulting angles become the stored pitch and yaw
                // so normal look resumes without a jump; Euler 350 becomes pitch -10.
                if (lockOnTimer >= 1)
                {
                    var angles = tr.localRotation.eulerAngles;
                    float pitch = angles.x > 180f ? (360f - angles.x) * -1f : angles.x;
                    SetCameraPitch(pitch);

                    float yaw = playerTr.localEulerAngles.y;
                    SetCameraYaw(yaw);
                    skyboxRotation = new Vector3(CameraPitch, CameraYaw, 0);

                    hasLockOn = false;
                }
            }
            else
            {
                tr.localEulerAngles = cameraRotation + rotationOffset;
                playerTr.localEulerAngles = playerStartLocalRotation + playerRotation;
            }

            // Turns the player toward the rope anchor, reusing the lock-on speed and curve; the
            // blend restarts from zero after the player leaves the rope.
            if (rotateToRope)
            {
                ropeLerpTimer += lockOn.speed * lockOn.curve.Evaluate(ropeLerpTimer) * deltaTime;
                ropeLockTr.LookAt(player.Mobility.GetRopeAnchorPoint());

                // Only the yaw toward the anchor is used; the player's own pitch and roll are
                // kept.
                var ropeRotation = Quaternion.Euler(new Vector3(playerTr.rotation.eulerAngles.x, ropeLockTr.rotation.eulerAngles.y, playerTr.rotation.eulerAngles.z));

                if (ropeLerpTimer < 1)
                {
                    // The Slerp starts from the current rotation each frame, so the approach
                    // compounds on top of the rising timer.
                    var targetRot = Quaternion.Slerp(playerTr.rotation, ropeRotation, ropeLerpTimer);
                    playerTr.rotation = targetRot;
                }
                else
                {
                    playerTr.rotation = ropeRotation;
                }

                // Yaw is synced back so next frame's playerRotation does not pull the player away
                // from the rope.
                float yaw = playerTr.localEulerAngles.y;
                SetCameraYaw(yaw);
            }
            else
            {
                ropeLerpTimer = 0;
            }

            if (hasSkyboxCam)
            {
                // With an override camera, the skybox follows that camera's world rotation rather
                // than the composed angles.
                skyboxRotation += rotationOffset;

                if (hasOverrideCam)
                    skyboxCam.Rotation = overrideCamera.transform.rotation;
                else
                    skyboxCam.Rotation = Quaternion.Euler(skyboxRotation);
            }

            // The height modifier scales only the final y, offsets included; for example, y 1.6
            // with a modifier of 0.5 gives 0.8.
            var position = cameraPosition + positionOffset;
            tr.localPosition = new Vector3(position.x, position.y * heightModifier, position.z);

            // Runs the inherited FOV tween. For example, with fovTime 0.5 and 0.2 left, t is 0.6;
            // when the timer runs out the target is set exactly.
            if (fovTimer > 0)
            {
                fovTimer -= deltaTime;
                float currentFOV;
                if (fovTimer <= 0)
                    currentFOV = fovTarget;
                else
                    currentFOV = Mathf.Lerp(fovLast, fovTarget, (fovTime - fovTimer) / fovTime);

                SetCameraFOV(currentFOV);
            }
        }
        /// <summary>
        /// Returning false keeps the controller updating every frame.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return false;
        }
        /// <summary>
        /// Places tr from the rest pose plus bob, landing dip, lean and offset; tilt, screenshake
        /// and the height modifier are left out.
        /// </summary>
        protected override void ApplyPosition()
        {
            var basePosition = startLocalPosition;

            if (viewBob.enabled)
                basePosition += bobPosition;
            if (landingBob.enabled)
                basePosition += landBobPosition;

            basePosition += leanPosition;

            tr.localPosition = basePosition + positionOffset;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// playerTr and pModelHead are cached from the player in OnInitialize and Start, so a later
        /// call does not change those references.
        /// </summary>
        public void SetOwner(PlayerEntity player)
        {
            this.player = player;
        }
        /// <summary>
        /// Returns the override camera while one is set, otherwise the inherited camera.
        /// </summary>
        public Camera GetPrimaryCamera()
        {
            if (overrideCamera != null)
                return overrideCamera;

            return camera;
        }
        /// <summary>
        /// Returns false when the selected slot is missing or, for Skybox, when no skybox camera is
        /// attached; unknown types fall back to the main camera.
        /// </summary>
        public bool TryGetCamera(CameraTypes cameraType, out Camera camera)
        {
            switch (cameraType)
            {
                case CameraTypes.Main:
                    camera = cameras.mainCamera;
                    break;
                case CameraTypes.Viewmodel:
                    camera = cameras.viewmodelCamera;
                    break;
                case CameraTypes.Flare:
                    camera = cameras.flareCamera;
                    break;
                case CameraTypes.UI:
                    camera = cameras.uiCamera;
                    break;
                case CameraTypes.WorldUI:
                    camera = cameras.worldUICamera;
                    break;
                case CameraTypes.Skybox:
                    camera = hasSkyboxCam ? skyboxCam.Camera : null;
                    break;
                default:
                    camera = cameras.mainCamera;
                    break;
            }

            if (camera)
                return true;

            return false;
        }
        public void SetCameraParent(CameraTypes cameraType, Transform parent)
        {
            if (TryGetCamera(cameraType, out var camera))
            {
                camera.transform.SetParent(parent);
            }
        }
        /// <summary>
        /// Free look wins over edge scrolling when both are on.
        /// </summary>
        public void SetFreeLook(bool enabled)
        {
            isFreeLook = enabled;
        }
        public void SetEdgeScrolling(bool enabled)
        {
            edgeScrolling = enabled;
        }

        /// <summary>
        /// Shapes the walking bob from the step cycle. The vertical curve repeats every step, while
        /// the horizontal curve is sampled over half its length per step, so one full side-to-side
        /// swing spans two steps.
        /// </summary>
        private void UpdateViewBob(float stepCyclePosition, bool onLimpFoot, float deltaTime)
        {
            bobCyclePosition = stepCyclePosition;
            bobNoiseTimer += bobNoiseSpeed * deltaTime;

            // Perlin noise for John Carmack like randomization :)
            if (bobCyclePosition < bobLastCyclePosition)
            {
                bobNoiseAmount.x = Mathf.PerlinNoise(bobNoiseTimer, 0) * 0.25f;
                bobNoiseAmount.y = Mathf.PerlinNoise(0, bobNoiseTimer) * 0.25f;
                bobOffset = (bobOffset == 0) ? 0.5f : 0;
            }

            // With the default curve, steps with offset 0 swing toward +1 and steps with offset
            // 0.5 swing toward -1. A horizontalRange of 0.5 gives a peak of 0.05 units.
            var horizontalBob = viewBob.bobCurveX.Evaluate((bobCyclePosition * 0.5f) + bobOffset);
            horizontalBob *= viewBob.horizontalRange * 0.1f;
            var verticalBob = viewBob.bobCurveY.Evaluate(bobCyclePosition);
            verticalBob *= viewBob.verticalRange * 0.1f;

            // The limp dip is added only on the limp foot and before scaling, so viewBobAmount
            // scales it too.
            if (limp.enabled & onLimpFoot)
                verticalBob += limp.limpBobCurve.Evaluate(bobCyclePosition) * limp.limpBobRange;

            bobPosition.x = horizontalBob * viewBobAmount;
            bobPosition.y = verticalBob * viewBobAmount;

            bobLastCyclePosition = bobCyclePosition;
        }
        /// <summary>
        /// Drives the landing dip that OnLandGround starts by setting the timer to 1. The timer
        /// falls at speed×10 per second, about 0.083 s at the default 1.2, while y moves from 0 to
        /// bobAmount. Then the reset phase starts at 1 and moves y back to 0 at the reset speed.
        /// </summary>
        private void UpdateLandingBob(float deltaTime)
        {
            if (landBobTimer > 0)
            {
                if (landBobResetting)
                {
                    landBobTimer -= landingBob.resetSpeed * 10.0f * deltaTime;

                    if (landBobTimer > 0)
                    {
                        // Mathf.Lerp clamps t, so the overshoot on the last frame cannot push the
                        // dip past bobAmount.
                        landBobPosition.y = Mathf.Lerp(landingBob.bobAmount, 0, (1 - landBobTimer));
                    }
                    else
                    {
                        landBobPosition = Vector3.zero;
                    }
                }
                else
                {
                    landBobTimer -= landingBob.bobSpeed * 10.0f * deltaTime;

                    landBobPosition.y = Mathf.Lerp(0, landingBob.bobAmount, 1 - landBobTimer);

                    if (landBobTimer < 0)
                    {
                        landBobResetting = true;
                        landBobTimer = 1.0f;
                    }
                }
            }
        }
        /// <summary>
        /// Moves the strafe tilt state toward one end while |moveX| ≥ 0.25 and damps it back to 0.5
        /// otherwise. Moving outward is scaled by the tilt curve at the current distance from
        /// centre, which with the default curve slows near the extremes; moving back toward centre
        /// uses the full speed.
        /// </summary>
        private void UpdateViewTilt(float moveX, float stepCyclePosition, bool onLimpFoot, float deltaTime)
        {
            float transitionToEnd = Mathf.Abs(tiltCyclePosition - 0.5f) * 2;
            float horizontal = Mathf.Clamp(moveX, -1, 1);
            float tilt = 0.0f;

            if (Mathf.Abs(moveX) >= 0.25f)
            {
                if ((tiltCyclePosition >= 0.5f && horizontal > 0.0f) ||
                    (tiltCyclePosition <= 0.5f && horizontal < 0.0f))
                {
                    // Example: at 0.75 with full right input, the distance from centre is 0.5, the
                    // curve gives about 0.5, and at speed 4 and dt 0.016 the state rises by about
                    // 0.032.
                    tiltCyclePosition = Mathf.Clamp01(tiltCyclePosition + viewTilt.tiltCurve.Evaluate(transitionToEnd) * horizontal * viewTilt.tiltSpeed * deltaTime);
                }
                else
                {
                    tiltCyclePosition = Mathf.Clamp01(tiltCyclePosition + horizontal * viewTilt.tiltSpeed * deltaTime);
                }
            }
            else
            {
                // Recentres with SmoothDamp using a smooth time of 1/resetSpeed, which is 0.25 s
                // by default.
                tiltCyclePosition = Mathf.SmoothDamp(tiltCyclePosition, 0.5f, ref tiltResetVelocity, 1.0f / viewTilt.resetSpeed);
            }

            // State 0 gives +tiltRange and state 1 gives -tiltRange, so strafing right rolls the
            // view by a negative z angle.
            tilt = -Mathf.Lerp(-viewTilt.tiltRange, viewTilt.tiltRange, tiltCyclePosition);

            if (limp.enabled & onLimpFoot)
                tilt += limp.limpTiltCurve.Evaluate(stepCyclePosition) * limp.limpTiltRange;

            tilt *= viewSwayAmount;

            tiltRotation = new Vector3(0, 0, tilt);
        }
        /// <summary>
        /// Maps air speed onto the air tilt curve and stores the roll in airTiltRotation. For
        /// example, a speed of 7 gives 7/14×0.5+0.5 = 0.75.
        /// </summary>
        private void UpdateAirTilt(float velocity)
        {
            if (airTiltResetting)
                airTiltRotation = new Vector3(0, 0, airTiltResetTilt);

            airTiltCyclePosition = velocity / airTiltVelocityLength * 0.5f;
            airTiltCyclePosition += 0.5f;

            var cycleSample = airTilt.tiltCurve.Evaluate(airTiltCyclePosition) * 0.5f + 0.5f;
            cycleSample *= airTiltMirrorCycle ? 1.0f : -1.0f;

            airTiltAngle = Mathf.Lerp(-airTilt.tiltRange, airTilt.tiltRange, cycleSample); 
            airTiltRotation = new Vector3(0, 0, airTiltAngle);
        }
        /// <summary>
        /// Called on landing; clears the interrupt state and records the current angle as the
        /// starting point for ResetAirTilt's fade.
        /// </summary>
        private void OnAirTiltLanding()
        {
            if (airTiltCyclePosition > 0 || airTiltCyclePosition < 1)
            {
                airTiltResetting = false;
                airTiltResetCyclePosition = 0;
                airTiltLastTilt = airTiltAngle;
            }
        }
        /// <summary>
        /// Interrupts an ongoin Air Tilt routine
        /// </summary>
        public void InterruptAirTilt()
        {
            StartCoroutine(UpdateAirTiltInterrupt());
        }
        /// <summary>
        /// Returns at once if a fade is already running, so repeated calls do not stack. Progress
        /// continues from the stored reset position, which OnAirTiltLanding zeroes, and the loop
        /// stops early whenever another method clears airTiltResetting.
        /// </summary>
        private IEnumerator UpdateAirTiltInterrupt()
        {
            if (airTiltResetting)
                yield break;

            airTiltLastTilt = airTiltAngle;
            airTiltResetting = true;
            airTiltCyclePosition = 0;

            while (airTiltResetCyclePosition < 1)
            {
                if (!airTiltResetting)
                    yield break;

                airTiltResetTilt = Mathf.Lerp(airTiltLastTilt, 0, airTiltResetCyclePosition);
                // The flag is checked again after each yield because a landing during the wait
                // clears it.
                yield return null;

                if (!airTiltResetting)
                    yield break;

                airTiltResetCyclePosition += Time.deltaTime / 0.2f;
            }
        }
        /// <summary>
        /// Runs on every frame that is not a jump. While resetting, it fades from the last angle to
        /// zero over 0.25 s; Vector3.Lerp clamps, so the result stays at zero once progress passes
        /// 1. Otherwise the tilt is zeroed at once.
        /// </summary>
        private void ResetAirTilt()
        {
            if (airTiltResetting)
            {
                airTiltResetCyclePosition += Time.deltaTime / 0.25f;

                if (airTiltResetCyclePosition >= 1)
                    airTiltResetting = true;

                airTiltRotation = Vector3.Lerp(new Vector3(0, 0, airTiltLastTilt), Vector3.zero, airTiltResetCyclePosition);
            }
            else
            {
                airTiltRotation = Vector3.zero;
            }
        }
        /// <summary>
        /// Adds a visual buck to the camera position
        /// </summary>
        /// <param name="amount"></param>
        public void AddViewBuck(Vector3 amount)
        {
            AddViewBuck(amount, 0, 0, 3.5f, 5.5f);
        }
        public void AddViewBuck(ViewBuckParams buckParams)
        {
            AddViewBuck(buckParams.amount, buckParams.delayTime, buckParams.freezeTime, buckParams.speed, buckParams.resetSpeed);
        }
        public void AddViewBuck(ViewBuckConfig buckConfig)
        {
            AddViewBuck(buckConfig.Amount, buckConfig.DelayTime, buckConfig.FreezeTime, buckConfig.Speed, buckConfig.ResetSpeed);
        }
        /// <summary>
        /// Bucks add to the current target, so two quick hits stack, while the timings are replaced
        /// by the latest call. A zero amount is ignored and leaves any running buck untouched.
        /// </summary>
        public void AddViewBuck(Vector3 amount, float delayTime, float freezeTime, float speed, float resetSpeed)
        {
            if (amount == Vector3.zero)
                return;

            buckTarget += amount * viewBuck.buckStrength;
            buckDelay = delayTime;
            buckFreeze = freezeTime;
            buckSpeed = speed;
            buckResetSpeed = resetSpeed;
        }
        /// <summary>
        /// Runs in phases. During the delay nothing moves. During the freeze the target holds while
        /// the applied amount keeps approaching it. After that the target shrinks by 1/(1+reset×dt)
        /// each frame, about 8% per frame at 5.5 and 60 fps, and snaps to zero once its magnitude
        /// drops below 0.01.
        /// </summary>
        private void UpdateViewBuck(float deltaTime)
        {
            if (buckDelay > 0)
            {
                buckDelay -= deltaTime;
            }
            else
            {
                if (buckFreeze > 0)
                {
                    buckFreeze -= deltaTime;
                }
                else if (buckTarget.sqrMagnitude > 0.0001f)
                {
                    buckTarget /= 1.0f + buckResetSpeed * deltaTime;
                }
                else
                {
                    buckTarget = Vector3.zero;
                }

                // The applied buck chases the target at speed×dt per frame, so the kick eases in
                // rather than jumping.
                buckAmount = Vector3.Lerp(buckAmount, buckTarget, buckSpeed * deltaTime);
            }
        }
        public void ShakeScreen(ScreenShakeConfig screenShake)
        {
            ShakeScreen(screenShake.Direction, screenShake.Strength, screenShake.Duration);
        }
        public void ShakeScreen(ScreenShakeConfig screenShake, float strength)
        {
            // The extra strength multiplies the configured strength.
            ShakeScreen(screenShake.Direction, screenShake.Strength * strength, screenShake.Duration);
        }
        /// <summary>
        /// A new shake replaces any running one and restarts its timer.
        /// </summary>
        public void ShakeScreen(Vector3 direction, float strength, float duration)
        {
            screenshakeTimer = 0;
            screenshakeTime = duration;
            screenshakeStrength = strength;
            screenshakeDirection = direction;
            isShaking = true;
        }
        public void StopScreenShake()
        {
            screenshakeTimer = 0;
            screenshakePosition.x = 0;
            screenshakePosition.y = 0;
            screenshakePosition.z = 0;
            isShaking = false;
        }
        /// <summary>
        /// The offset is the shake direction times sin(elapsed seconds), times the config curve at
        /// the elapsed fraction, times the strength. A zero duration makes the fraction infinite or
        /// NaN, so the shake ends on its first update.
        /// </summary>
        private void UpdateScreenshake(float deltaTime)
        {
            if (isShaking)
            {
                screenshakeTimer += deltaTime;

                float timeAlpha = screenshakeTimer / screenshakeTime;
                float speed = config.ScreenshakeCurve.Evaluate(timeAlpha);
                float shake = Mathf.Sin(screenshakeTimer) * speed * screenshakeStrength;
                if (timeAlpha < 1.0f)
                {
                    screenshakePosition.x = screenshakeDirection.x * shake;
                    screenshakePosition.y = screenshakeDirection.y * shake;
                    screenshakePosition.z = screenshakeDirection.z * shake;
                }
                else
                {
                    screenshakePosition.x = 0;
                    screenshakePosition.y = 0;
                    screenshakePosition.z = 0;
                    isShaking = false;
                }
            }
        }
        /// <summary>
        /// Converts an offset from the camera's rest position, given in the player's local space,
        /// into a world point.
        /// </summary>
        public Vector3 GetLocalRelativePoint(Vector3 relativePoint)
        {
            return playerTr.TransformPoint(startLocalPosition + relativePoint);
        }
        /// <summary>
        /// Stores the lean target. The easing speed is tripled when a collision pushes the lean
        /// back in, which requires a collision, an amount under the lean distance, a nonzero tilt
        /// and a smaller magnitude than the current lean; this makes the camera retract faster than
        /// it leans out.
        /// </summary>
        public void SetLeanAmount(Vector3 direction, float amount, float tilt, float speed, bool collisionDetected)
        {
            float multiplier = 1.0f;

            leanDirection = direction;

            if (collisionDetected && amount < player.movement.LeanDistance && tilt != 0.0f && Mathf.Abs(amount) < Mathf.Abs(leanAmount))
            {
                multiplier = 3.0f;
            }

            leanAmount = amount;
            leanTilt = tilt;
            leanSpeed = speed * multiplier;
        }
        /// <summary>
        /// Sphere-casts from the camera's rest position in player space, raised by the vertical
        /// offset, along a player-local direction with the head radius plus 0.3. It ignores
        /// triggers, and when nothing is hit the returned RaycastHit has no collider.
        /// </summary>
        public RaycastHit GetCameraBlockHit(Vector3 direction, float distance, LayerMask layerMask)
        {
            var start = playerTr.TransformPoint(startLocalPosition) + Vector3.up * positionOffset.y;
            direction = playerTr.TransformDirection(direction);

            RaycastHit hit;
            var layers = layerMask;
            var radius = pModelHead.Radius + 0.3f;
            UnityEngine.Physics.SphereCast(start, radius, direction, out hit, distance, layers, QueryTriggerInteraction.Ignore);

            return hit;
        }
        /// <summary>
        /// Casts along tr's forward axis, includes trigger colliders, and fills the caller's array
        /// unsorted up to its length.
        /// </summary>
        public int FindAimTargetHit(RaycastHit[] results, float distance, LayerMask hitLayers, QueryTriggerInteraction triggerInteraction)
        {
            return UnityEngine.Physics.RaycastNonAlloc(tr.position, tr.forward, results, distance, hitLayers, QueryTriggerInteraction.Collide);
        }
        /// <summary>
        /// Picks the nearest hit, but when that hit is on the Translucent layer it keeps scanning
        /// and takes the first non-translucent hit behind it. For example, glass at 3 m and a wall
        /// at 10 m give the wall point, while glass alone gives the glass point. With no hits it
        /// returns false and target holds tr's forward direction, not a point.
        /// </summary>
        public bool FindAimTarget(LayerMask hitLayers, out Vector3 target)
        {
            try
            {
                bool hasTarget = false;
                target = tr.forward;

                // The hit count is limited by the shared buffer's length.
                int hits = UnityEngine.Physics.RaycastNonAlloc(tr.position, tr.forward, ReusableArrayHolder.RaycastHits, maxAimTargetRange, hitLayers);

                var lastHitLayers = LayerTypes.Default;
                var newHitLayers = LayerTypes.Default;

                // Only the filled prefix is sorted by distance, so the loop below can treat hits
                // nearest-first.
                Array.Sort(ReusableArrayHolder.RaycastHits, 0, hits, RaycastHitDistanceComparer.Default);

                if (hits > 0)
                {
                    for (int i = 0; i < hits; i++)
                    {
                        lastHitLayers = (LayerTypes)ReusableArrayHolder.RaycastHits[i].transform.gameObject.layer;

                        if (!hasTarget || ((newHitLayers == LayerTypes.Translucent) && (lastHitLayers != LayerTypes.Translucent)))
                        {
                            target = ReusableArrayHolder.RaycastHits[i].point;
                            newHitLayers = lastHitLayers;
                            hasTarget = true;

                            // Continue trying to detect any entities that may be behind glass
                            if (newHitLayers != LayerTypes.Translucent)
                            {
                                break;
                            }
                        }
                    }
                }

                return hasTarget;
            }
            finally
            {
                // The shared buffer is cleared in finally so no stale hits reach its next user,
                // even if the loop throws.
                Array.Clear(ReusableArrayHolder.RaycastHits, 0, ReusableArrayHolder.RaycastHits.Length);
            }
        }
        /// <summary>
        /// Applies the same nearest-or-behind-glass choice as FindAimTarget but fills
        /// surfaceContact with collider, point, normal and surface type. Trigger colliders lose the
        /// Walkable flag, and with no hit surfaceContact is left as passed in.
        /// </summary>
        public bool FindAimSurface(LayerMask hitLayers, ref SurfaceContact surfaceContact)
        {
            try
            {
                bool hasTarget = false;

                int hits = UnityEngine.Physics.RaycastNonAlloc(tr.position, tr.forward, ReusableArrayHolder.RaycastHits, maxAimTargetRange, hitLayers);

                var lastHitLayers = LayerTypes.Default;
                var newHitLayers = LayerTypes.Default;

                Array.Sort(ReusableArrayHolder.RaycastHits, 0, hits, RaycastHitDistanceComparer.Default);

                if (hits > 0)
                {
                    for (int i = 0; i < hits; i++)
                    {
                        var hit = ReusableArrayHolder.RaycastHits[i];

                        lastHitLayers = (LayerTypes)hit.transform.gameObject.layer;

                        if (!hasTarget || ((newHitLayers == LayerTypes.Translucent) && (lastHitLayers != LayerTypes.Translucent)))
                        {
                            surfaceContact.collider = hit.collider;
                            surfaceContact.point = hit.point;
                            surfaceContact.normal = hit.normal;
                            surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(hit);
                            surfaceContact.contactFlags = SurfaceContactFlags.All;

                            if (hit.collider.isTrigger)
                            {
                                surfaceContact.contactFlags &= ~SurfaceContactFlags.Walkable;
                            }

                            newHitLayers = lastHitLayers;
                            hasTarget = true;

                            // Continue trying to detect any entities that may be behind glass
                            if (newHitLayers != LayerTypes.Translucent)
                            {
                                break;
                            }
                        }
                    }
                }

                return hasTarget;
            }
            finally
            {
                Array.Clear(ReusableArrayHolder.RaycastHits, 0, ReusableArrayHolder.RaycastHits.Length);
            }
        }
        /// <summary>
        /// Lists the hits nearest-first up to and including the first hit whose layer is in
        /// blockLayers. For example, glass, enemy and wall with the enemy blocking returns 2. The
        /// output is a shared array, so entries past the returned count can hold older data and the
        /// contents change on the next call.
        /// </summary>
        public int FindAimSurfaceContacts(LayerMask hitLayers, LayerMask blockLayers, out SurfaceContact[] surfaceContacts)
        {
            try
            {
                int hits = UnityEngine.Physics.RaycastNonAlloc(tr.position, tr.forward, ReusableArrayHolder.RaycastHits, maxAimTargetRange, hitLayers);

                var lastHitLayers = LayerTypes.Default;

                Array.Sort(ReusableArrayHolder.RaycastHits, 0, hits, RaycastHitDistanceComparer.Default);

                surfaceContacts = ReusableArrayHolder.SurfaceHits;

                if (hits > 0)
                {
                    for (int i = 0; i < hits; i++)
                    {
                        var hit = ReusableArrayHolder.RaycastHits[i];

                        var hitLayer = hit.collider.gameObject.layer;

                        var surfaceHit = surfaceContacts[i];
                        surfaceHit.collider = hit.collider;
                        surfaceHit.point = hit.point;
                        surfaceHit.normal = hit.normal;
                        surfaceHit.surfaceType = SurfaceLookup.GetSurfaceType(hit);

                        surfaceHit.contactFlags = SurfaceContactFlags.All;
                        if (hit.collider.isTrigger)
                        {
                            surfaceHit.contactFlags &= ~SurfaceContactFlags.Walkable;
                        }

                        surfaceContacts[i] = surfaceHit;

                        lastHitLayers = (LayerTypes)hitLayer;

                        if (LayerHelper.Contains(blockLayers, lastHitLayers))
                        {
                            return i + 1;
                        }
                    }
                }

                return hits;
            }
            finally
            {
                Array.Clear(ReusableArrayHolder.RaycastHits, 0, ReusableArrayHolder.RaycastHits.Length);
            }
        }
        #endregion

        #region Camera Functions
        /// <summary>
        /// Converts the stored horizontal FOV to vertical for the current aspect and applies it to
        /// the main, flare and skybox cameras; the viewmodel camera is set separately through
        /// SetViewmodelFOV.
        /// </summary>
        protected override void ApplyCameraFOV()
        {
            TryInitialize();
            float verticalFOV = HorizontalToVerticalFOV(currentFOV, currentAspect);

            camera.fieldOfView = verticalFOV;

            if (TryGetCamera(CameraTypes.Flare, out var flareCamera))
            {
                flareCamera.fieldOfView = verticalFOV;
            }
            if (hasSkyboxCam)
            {
                skyboxCam.FOV = verticalFOV;
            }
        }
        /// <summary>
        /// Scales from the FOV captured in Start, so 60 with a modifier of 1.2 gives 72 and calls
        /// do not compound.
        /// </summary>
        public void SetViewmodelFOV(float modifier)
        {
            viewmodelCam.fieldOfView = viewmodelFOV * modifier;
        }
        /// <summary>
        /// The amount is divided by 10, so an amount of 1 becomes 0.1, a 10% wider view.
        /// </summary>
        public void AddFOVKick(FOVKickParams fovKick)
        {
            AddFOVKick(fovKick.amount / 10.0f, fovKick.delay, fovKick.freeze, fovKick.speed, fovKick.resetSpeed);
        }
        public void AddFOVKick(FOVKickConfig fovKick)
        {
            // A reset-only config starts the return to the base FOV and adds no kick.
            if (fovKick.ResetOnly)
            {
                ResetFOVKick(fovKick.ResetSpeed);
                return;
            }
            AddFOVKick(fovKick.Amount / 10.0f, fovKick.DelayTime, fovKick.FreezeTime, fovKick.Speed, fovKick.ResetSpeed);
        }
        /// <summary>
        /// Starts from the current kick amount so a new kick mid-way blends without a jump; a zero
        /// amount is ignored.
        /// </summary>
        public void AddFOVKick(float amount, float delay, float freeze, float speed, float resetSpeed)
        {
            if (amount == 0)
                return;

            fovKickLastTarget = fovKickAmount;
            fovKickTarget = amount;
            fovKickDelay = delay;
            fovKickFreeze = freeze;
            fovKickSpeed = speed;
            fovKickResetSpeed = resetSpeed;
            fovKickTimer = 0;
            inFOVKick = true;
            inFOVKickReset = false;
        }
        /// <summary>
        /// Fades from the current kick amount back to zero at the given speed, replacing any kick
        /// in progress.
        /// </summary>
        public void ResetFOVKick(float resetSpeed)
        {
            fovKickLastTarget = fovKickAmount;
            fovKickResetSpeed = resetSpeed;
            fovKickTimer = 0f;
            inFOVKick = false;
            inFOVKickReset = true;
        }
        /// <summary>
        /// Ramps the kick from its last value to the target over 1/speed seconds, 0.5 s at speed 2,
        /// after any delay. It then holds through the freeze and, when the reset speed is positive,
        /// fades back to zero over 1/resetSpeed seconds. With a reset speed of zero the kick stays
        /// at its target until ResetFOVKick or a new kick.
        /// </summary>
        private void UpdateFOVKick(float deltaTime)
        {
            if (inFOVKick || inFOVKickReset)
            {
                if (fovKickDelay > 0)
                {
                    fovKickDelay -= deltaTime;
                    return;
                }

                if (inFOVKick)
                {
                    fovKickTimer += deltaTime * fovKickSpeed;
                    var timeAlpha = fovKickTimer;
                    if (timeAlpha < 1.0f)
                    {
                        fovKickAmount = Mathf.Lerp(fovKickLastTarget, fovKickTarget, timeAlpha);
                    }
                    else
                    {
                        fovKickAmount = fovKickTarget;

                        if (fovKickFreeze > 0)
                        {
                            fovKickFreeze -= deltaTime;
                        }
                        else
                        {
                            inFOVKick = false;
                        }

                        // The reset begins on the same frame the freeze ends, starting from the
                        // reached amount.
                        if (fovKickResetSpeed > 0 && fovKickFreeze <= 0)
                        {
                            inFOVKickReset = true;
                            fovKickLastTarget = fovKickAmount;
                            fovKickTimer = 0;
                        }
                    }
                }
                else if (inFOVKickReset)
                {
                    fovKickTimer += deltaTime * fovKickResetSpeed;
                    var timeAlpha = fovKickTimer;
                    if (timeAlpha < 1.0f)
                    {
                        fovKickAmount = Mathf.Lerp(fovKickLastTarget, 0, timeAlpha);
                    }
                    else
                    {
                        fovKickAmount = 0;
                        inFOVKickReset = false;
                    }
                }

                // Reapplied on every active frame, including frames spent in the freeze.
                SetCameraFOV(fovBase * fovModifier * (1.0f + fovKickAmount), currentAspect);
            }
        }
        /// <summary>
        /// Uses the same mapping as TryGetCamera but returns the slot directly, which may be
        /// missing, and returns null for Skybox when no skybox camera is attached.
        /// </summary>
        public Camera GetCamera(CameraTypes cameraTypes)
        {
            switch (cameraTypes)
            {
                case CameraTypes.Main:
                    return cameras.mainCamera;
                case CameraTypes.Viewmodel:
                    return cameras.viewmodelCamera;
                case CameraTypes.Flare:
                    return cameras.flareCamera;
                case CameraTypes.UI:
                    return cameras.uiCamera;
                case CameraTypes.WorldUI:
                    return cameras.worldUICamera;
                case CameraTypes.Skybox:
                    return hasSkyboxCam ? skyboxCam.Camera : null;
                default:
                    return cameras.mainCamera;
            }
        }
        public void SetCameraRendering(CameraTypes cameraTypes, bool isRendering)
        {
            var camera = GetCamera(cameraTypes);
            if (camera)
            {
                camera.enabled = isRendering;
            }
        }
        /// <summary>
        /// Sets the camera override which will take place of the camera on this script
        /// </summary>
        /// <param name="camera"></param>
        public void SetOverrideCamera(Camera camera)
        {
            overrideCamera = camera;
            overrideCamera.enabled = true;
            hasOverrideCam = true;

            if (hasSkyboxCam)
            {
                skyboxCam.FOV = camera.fieldOfView;
            }
        }
        /// <summary>
        /// Does nothing unless an override camera is set.
        /// </summary>
        public void SetOverrideCameraFOV(float fieldOfView)
        {
            if (hasOverrideCam)
            {
                overrideCamera.fieldOfView = fieldOfView;

                if (hasSkyboxCam)
                {
                    skyboxCam.FOV = fieldOfView;
                }
            }
        }
        /// <summary>
        /// Clears the camera override and restores the original
        /// </summary>
        public void ClearOverrideCamera()
        {
            if (hasOverrideCam)
            {
                overrideCamera.enabled = false;
                overrideCamera = null;
                hasOverrideCam = false;

                if (hasSkyboxCam)
                {
                    skyboxCam.FOV = camera.fieldOfView;
                }
            }
        }
        /// <summary>
        /// Copies rotation, FOV and MSAA to the skybox camera at attach time; LateUpdate and
        /// ApplyCameraFOV keep rotation and FOV in sync afterwards.
        /// </summary>
        public void SetSkyboxCamera(SkyboxCamera skyCamera)
        {
            skyboxCam = skyCamera;
            skyboxCam.Rotation = tr.rotation;
            skyboxCam.FOV = camera.fieldOfView;
            skyboxCam.Camera.allowMSAA = cameras.mainCamera.allowMSAA;
            hasSkyboxCam = true;
        }
        public void SetCameraTarget(RenderTexture rt)
        {
            // Must keep this enabled for command lists to be properly flushed
            cameras.dummyCamera.enabled = true;

            cameras.mainCamera.targetTexture = rt;
            cameras.flareCamera.targetTexture = rt;
            cameras.viewmodelCamera.targetTexture = rt;
            cameras.uiCamera.targetTexture = rt;
            cameras.worldUICamera.targetTexture = rt;
            // Only set when a skybox camera is attached.
            if (hasSkyboxCam)
                skyboxCam.Camera.targetTexture = rt;
        }
        /// <summary>
        /// Returns every camera to screen rendering and switches the dummy camera back off.
        /// </summary>
        public void ClearCameraTargets()
        {
            cameras.dummyCamera.enabled = false;

            cameras.mainCamera.targetTexture = null;
            cameras.flareCamera.targetTexture = null;
            cameras.viewmodelCamera.targetTexture = null;
            cameras.uiCamera.targetTexture = null;
            cameras.worldUICamera.targetTexture = null;
            if (hasSkyboxCam)
                skyboxCam.Camera.targetTexture = null;
        }
        /// <summary>
        /// After this, LateUpdate, ApplyCameraFOV and the override and target methods no longer
        /// touch the skybox camera.
        /// </summary>
        public void DetachSkyboxCamera()
        {
            skyboxCam = null;
            hasSkyboxCam = false;
        }
        /// <summary>
        /// Resets look rotation to default angles
        /// </summary>
        public void ResetLookRotation()
        {
            SetCameraPitch(0);
            SetCameraYaw(playerTr.rotation.eulerAngles.y);
            SetCameraRoll(0);
        }
        /// <summary>
        /// Rotates the camera to look at a target global position
        /// </summary>
        /// <param name="target"></param>
        public void SetLockOnTarget(Vector3 target)
        {
            lockOnRotation = tr.rotation;
            lockOnForward = tr.forward;

            lockOnTarget = target;
            lockOnTimer = 0;
            hasLockOn = true;
        }
        /// <summary>
        /// Rotates the camera to look at transform offset
        /// </summary>
        /// <param name="target"></param>
        public void SetLockOnTarget(Transform target, Vector3 offset)
        {
            lockOnRotation = tr.rotation;
            lockOnForward = tr.forward;
            lockOnTargetTr = target;
            lockOnTarget = offset;
            lockOnTimer = 0;
            hasLockOn = true;
        }
        /// <summary>
        /// Cancels camera look target
        /// </summary>
        public void CancelLockOn()
        {
            lockOnTr.forward = tr.forward;
            hasLockOn = false;
        }
        /// <summary>
        /// Tries to get the viewmodel for the specified entity config
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="prefab"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public bool TryGetViewmodel(EntityBehaviour entity, EntityViewmodel prefab, out EntityViewmodel model)
        {
            if (viewmodelDict.TryGetValue(entity.Config, out model))
            {
                return true;
            }
            else if (prefab)
            {
                var position = viewmodelCamTr.position;
                var rotation = viewmodelCamTr.rotation;
                model = GameObjectGenerator.Create<EntityViewmodel>(prefab, position, rotation, viewmodelCamTr);
                viewmodelDict[entity.Config] = model;

                return true;
            }
            model = null;
            return false;
        }
        /// <summary>
        /// Handles landing ground effects
        /// </summary>
        /// <param name="fallHeight"></param>
        public void OnLandGround(float fallHeight)
        {
            landBobTimer = 1.0f;
            landBobResetting = false;
            airTiltMirrorCycle = !airTiltMirrorCycle;
            OnAirTiltLanding();
        }
        #endregion

        #region Settings

        /// <summary>
        /// dummyCamera is switched on only while the cameras render into a texture.
        /// </summary>
        [Serializable]
        public class CameraSettings
        {
            public Camera mainCamera;
            public Camera flareCamera;
            public Camera viewmodelCamera;
            public Camera worldUICamera;
            public Camera uiCamera;
            public Camera dummyCamera;
        }

        /// <summary>
        /// Both ranges are multiplied by 0.1 before use, so the defaults give peaks of 0.05 and
        /// 0.07 units.
        /// </summary>
        [Serializable]
        public class ViewBobSettings
        {
            public bool enabled = true;
            public float horizontalRange = 0.5f;
            public float verticalRange = 0.7f;
            /// <summary>
            /// Sampled over half its length per step, so the +1 and -1 keys fall on alternate
            /// steps.
            /// </summary>
            public AnimationCurve bobCurveX = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.25f, 1), new Keyframe(0.75f, -1), new Keyframe(1, 0));
            public AnimationCurve bobCurveY = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
        }

        /// <summary>
        /// A negative bobAmount dips the camera down; both speeds are multiplied by 10 per second.
        /// </summary>
        [Serializable]
        public class LandingBobSettings
        {
            public bool enabled = true;
            public float bobAmount = -0.45f;
            public float bobSpeed = 1.2f;
            public float resetSpeed = 1.2f;
        }

        /// <summary>
        /// tiltRange is the roll in degrees at either end; tiltCurve scales outward movement by
        /// distance from centre.
        /// </summary>
        [Serializable]
        public class ViewTiltSettings
        {
            public bool enabled = true;
            public float tiltRange = 1.5f;
            public float tiltSpeed = 4.0f;
            public float resetSpeed = 4.0f;
            public AnimationCurve tiltCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        }

        /// <summary>
        /// The curve is sampled at the air-speed position, where 0.5 means zero speed.
        /// </summary>
        [Serializable]
        public class AirTiltSettings
        {
            public bool enabled = true;
            public float tiltRange = 0.5f;
            public AnimationCurve tiltCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
        }

        /// <summary>
        /// Multiplies every buck amount passed to AddViewBuck.
        /// </summary>
        [Serializable]
        public class ViewBuckSettings
        {
            public bool enabled = true;
            public float buckStrength = 1.0f;
        }

        [Serializable]
        public class FOVKickSettings
        {
            public bool enabled = true;
        }

        /// <summary>
        /// Both limp terms are added only on the limp foot, sampled at the step cycle position.
        /// </summary>
        [Serializable]
        public class LimpSettings
        {
            public bool enabled = true;
            public float limpBobRange = -0.02f;
            public float limpTiltRange = 0.3f;
            public AnimationCurve limpBobCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
            public AnimationCurve limpTiltCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        }

        /// <summary>
        /// Also drives the rope-facing turn in LateUpdate.
        /// </summary>
        [Serializable]
        public class LockOnSettings
        {
            public float speed = 1.0f;
            public AnimationCurve curve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        }

        #endregion

        #region Debug

        /// <summary>
        /// Overlay added in Start when mouse debug is on. It shows raw legacy mouse axes next to
        /// the InputManager values and the camera's look limits.
        /// </summary>
        private class PlayerCameraControllerDebugger : MonoBehaviour
        {
            StringBuilder stringBuilder;
            PlayerCameraController playerCameraController;
            GUIStyle guiStyle;
            Vector2 rawLookAxis;

            void Awake()
            {
                playerCameraController = GetComponent<PlayerCameraController>();
                guiStyle = new GUIStyle() { fontSize = 24, normal = new GUIStyleState() { textColor = Color.white } };
            }
            void Update()
            {
                rawLookAxis.x = UnityEngine.Input.GetAxisRaw("Mouse X");
                rawLookAxis.y = UnityEngine.Input.GetAxisRaw("Mouse Y");
            }
            void OnGUI()
            {
                // Built once and cleared after each draw so text does not pile up across OnGUI
                // calls.
                if (stringBuilder == null)
                    stringBuilder = new StringBuilder();

                stringBuilder.AppendLine($"lookAxis: {InputManager.LookAxis}");
                stringBuilder.AppendLine($"rawLookAxis: {rawLookAxis}");
                stringBuilder.AppendLine($"cameraPitch: {playerCameraController.CameraPitch}");
                stringBuilder.AppendLine($"cameraYaw: {playerCameraController.CameraYaw}");
                stringBuilder.AppendLine($"cameraPitchMin: {playerCameraController.CameraPitchMin}");
                stringBuilder.AppendLine($"cameraPitchMax: {playerCameraController.CameraPitchMax}");
                stringBuilder.AppendLine($"cameraYawMin: {playerCameraController.CameraYawMin}");
                stringBuilder.AppendLine($"cameraYawMax: {playerCameraController.CameraYawMax}");
                stringBuilder.AppendLine($"mousePosition: {UnityEngine.Input.mousePosition}");
                stringBuilder.AppendLine($"usingGamepad: {InputManager.UsingGamepad}");
                stringBuilder.AppendLine($"controlMode: {GameManager.Player.Control.ControlMode}");
                stringBuilder.AppendLine($"inputManager: {InputManager.Instance.enabled}");

                GUI.Label(new Rect(0, 0, Screen.width, Screen.height), stringBuilder.ToString(), guiStyle);
                stringBuilder.Clear();
            }
        }

        #endregion
    }
}
