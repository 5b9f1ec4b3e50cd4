/*
 * Moves the first-person player every frame. OnUpdate ticks timers and reads input into the run,
 * sneak, jump, crouch, lean and climbable controls, then refreshes water state; UpdateMovement
 * turns the input into a velocity, adds gravity, knockback and water flow, and drives the
 * CharacterController through Move. FixedUpdate separately refreshes ground contact and slope
 * angle, which the next UpdateMovement reads to detect landings, slides and falls. Mantling is a
 * four-stage state machine that moves the player without collision, and entering or leaving water
 * swaps camera offsets, fog, HUD overlays, ambience and a swim weapon. Most state lives in private
 * timers and flags shared across these methods, so the order of the control calls in OnUpdate
 * matters. Start must run first because every resize is rebuilt from the controller dimensions it
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Serialization;

using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Input;
using Elnevel.Physics;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.VFX;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;

namespace Elnevel.Players
{
    /// <summary>
    /// Player-specific mobility layered on EntityMobility. The base class supplies the motion,
    /// ground and water flags, gravity and knockback forces and the crouch, swim and run mode
    /// setters; this class supplies input handling, the per-frame movement pipeline and the
    /// controller, hitbox and camera resizing those modes need.
    /// </summary>
    public class PlayerMobility : EntityMobility
    {
        private const bool allowMovingPlatforms = true;

        /// <summary>
        /// Each key pairs a motion sound group with an index. Footsteps, landings and slides use
        /// indexes 0, 1 and 2 of MotionGround, so those three sounds are addressed as separate
        /// channels of the entity's sound component.
        /// </summary>
        private static EntitySoundChannelKey jumpSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 0);
        private static EntitySoundChannelKey mantleSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionHead, 0);
        private static EntitySoundChannelKey stepSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionGround, 0);
        private static EntitySoundChannelKey landSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionGround, 1);
        private static EntitySoundChannelKey slideSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionGround, 2);
        private static EntitySoundChannelKey crouchSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 1);
        private static EntitySoundChannelKey limpSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 2);
        private static EntitySoundChannelKey climbSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 2);
        private static EntitySoundChannelKey waterHeadSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionHead, 1);
        private static EntitySoundChannelKey waterBodySoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 2);
        private static EntitySoundChannelKey waterSwimSoundChannel = new EntitySoundChannelKey(EntitySoundChannels.MotionBody, 0);

        private const float moveUpdateTime = 0.015f;

        private const float groundCheckDistance = 1.25f;
        /// <summary>
        /// A ground contact counts as NearGrounded when its distance below the capsule bottom is
        /// between 0 and this value (see UpdateGrounded). For example, 0.3 counts and 0.6 does not,
        /// and the -1 distance reported while hanging on a climbable never counts.
        /// </summary>
        private const float groundNearDistance = 0.5f;

        private const float stepCheckDistance = 1.5f;
        private const float stepCycleSpeedMod = 0.1f;

        /// <summary>
        /// Extra clearance added to several head checks: interrupting a rising jump, deciding
        /// whether an uncrouch is allowed, the mantle ceiling check, the final mantle stand-up test
        /// and the forced crouch after a height change.
        /// </summary>
        private const float crouchCeilingDistance = 0.25f;
        /// <summary>
        /// After leaving a climbable, climbableCatchTimer is set to this value. While it is
        /// positive, TryFindClimbable skips the airborne torso catch, so the player is not snatched
        /// straight back onto the ladder or rope they just left.
        /// </summary>
        private const float ladderCatchDelay = 0.5f;
        /// <summary>
        /// While climbableReentryTimer is positive, TryFindClimbable finds nothing at all. When the
        /// timer runs out in the air, overlapping climbables are scanned again through
        /// FindOverlapClimbables.
        /// </summary>
        private const float climbableReentryDelay = 0.5f;
        /// <summary>
        /// Minimum seconds on a climbable before the top jump-dismount path in
        /// UpdateClimbableControl may fire, so a fresh grab near the top does not throw the player
        /// off at once.
        /// </summary>
        private const float climbableDismountDelay = 0.25f;

        private const float slopeCheckRadius = 0.25f;
        private const float slopeCheckDistance = 1.0f;
        /// <summary>
        /// Offsets of the four extra slope sample rays built in Start. Each ray starts 0.2 to one
        /// side of the ground contact point (+x, -x, +z or -z) and 0.1 above it.
        /// </summary>
        private const float slopeCheckOffsetXZ = 0.2f;
        private const float slopeCheckOffsetY = 0.1f;
        /// <summary>
        /// At 85 degrees or more (and below slopeLimitMax), OnSteepSlope is true: gravity is
        /// redirected along groundSlopeDirection, the grounded branch of UpdateMovement is skipped
        /// and gravity keeps building even while touching ground.
        /// </summary>
        private const float slopeGravityAngle = 85f;
        private const float slopeOverrideAngle = 45f;
        /// <summary>
        /// Upper bound used by OnSteepSlope. Because that test is strictly below 90, a surface at
        /// exactly 90 degrees is not treated as a steep slope.
        /// </summary>
        private const float slopeLimitMax = 90f;
        private const float slopeJumpAngle = 90f;

        /// <summary>
        /// The looping slide sound starts only after sliding has lasted longer than this, so brief
        /// slope contacts stay silent.
        /// </summary>
        private const float slideSoundDelay = 0.2f;
        /// <summary>
        /// IsDelayingSlide is true while slideTimer is at most 0.1 seconds. Until then,
        /// CalculateMoveDirection and CalculateMoveVelocity keep normal ground control instead of
        /// the slide direction and speed.
        /// </summary>
        private const float noSlideTime = 0.1f;

        /// <summary>
        /// UpdateMantling breaks the mantle when any single stage has run longer than three
        /// seconds, so a stage whose exit condition is never met cannot hold the player forever.
        /// </summary>
        private const float mantleStageCancelTime = 3.0f;

        /// <summary>
        /// Knockback fades by Lerp toward zero with factor knockbackDecay times deltaTime and is
        /// snapped to zero once its length drops below 0.03. At 60 fps the factor is about 0.11, so
        /// roughly 89 percent survives each frame.
        /// </summary>
        private const float knockbackPrecision = 0.03f;
        private const float knockbackDecay = 6.5f;

        private const float physPushForce = 1.2f;
        private const float physPushVelocityMin = 0.5f;

        private const float physPushForceWater = 5.5f;
        /// <summary>
        /// Multiplier applied to the player's gravity velocity when landing on a physics object
        /// that is floating, giving it an impulse. For example, a landing velocity of (0, -8, 0)
        /// pushes the object with (0, -124, 0).
        /// </summary>
        private const float physWaterGravityForce = 15.5f;

        private const float swimDelayTime = 0.5f;
        private const float swimSurfaceHeight = 2f;
        /// <summary>
        /// Decay rate and cut-off for leftover water push, working like knockbackDecay and
        /// knockbackPrecision: the push fades by Lerp each frame and is zeroed once its length is
        /// under 0.3.
        /// </summary>
        private const float waterForceDecay = 1.5f;
        private const float waterForcePrecision = 0.3f;
        private const float waterCrossoverDelay = 0.1f;

        /// <summary>
        /// Noclip speeds in units per second; holding Sneak selects the fast one. noclipSpeed is
        /// also the factor Jump uses to turn jump height into launch velocity.
        /// </summary>
        private const float noclipSpeed = 10f;
        private const float noclipSpeedFast = 25f;
        private const float noclipAcceleration = 20f;

        /// <summary>
        /// CanJump still accepts a jump within 0.25 seconds of starting to fall, provided no jump
        /// is in progress, the jump was not interrupted and coyote time has not been disabled by
        /// releasing a mantle hold.
        /// </summary>
        private const float coyoteTime = 0.25f;
        private const float landMuteTimer = 1f;

        private const int slopeCheckCount = 4;
        /// <summary>
        /// Damage per unit of fall beyond the minimum damage height; see CalculateFallDamage for a
        /// worked number.
        /// </summary>
        private const int fallDamagePerMeter = 10;

        private const string underwaterAmbience = "ambient_underwater";
        /// <summary>
        /// Tags compared against colliders. A ledge tagged NoMantle is never mantled, and ground
        /// tagged NoSlide never makes the player slide.
        /// </summary>
        private const string noMantleKeyword = "NoMantle";
        private const string noSlideKeyword = "NoSlide";

        /// <summary>
        /// Checked only when landing: when true, the landing sound and contact effects are skipped.
        /// Ordinary footsteps do not read it.
        /// </summary>
        [SerializeField] bool silentFootsteps = false;

        [Header("Debug")]
        [SerializeField] bool debugSlopes = false;
        [SerializeField] bool debugClimb = false;

        /// <summary>
        /// Raised at the end of ApplyCrouch with the current crouch state and whether the change
        /// was instant (a transition speed of zero).
        /// </summary>
        public Action<bool, bool> OnCrouch;
        public Action OnMantleStart;
        /// <summary>
        /// Raised on every frame spent in the last mantle stage, so listeners can receive it
        /// several times for one mantle.
        /// </summary>
        public Action OnMantleEnd;

        /// <summary>
        /// Gate for OnUpdate: only with free movement does it read move input, run the six control
        /// updates and honour freezeTimer.
        /// </summary>
        bool hasFreeMovement = false;
        /// <summary>
        /// One-shot request: the next UpdateMovement zeroes input, motion and lean, and then clears
        /// this flag again.
        /// </summary>
        bool cancelMovement = false;
        bool foundSlope = false;
        bool isBlocked = false;
        bool isLimping = false;
        bool onLimpFoot = false;

        /// <summary>
        /// Jump request queued by UpdateJumpControl. It is consumed either by Jump in
        /// UpdateMovement or by the climbable jump-off in UpdateClimbableControl, which runs
        /// earlier in the same frame.
        /// </summary>
        bool doJump = false;
        /// <summary>
        /// Set when a rising jump hits a ceiling. It stops further jumps until landing, scales air
        /// speed by the interrupt modifier and lengthens the post-landing jump delay.
        /// </summary>
        bool jumpInterrupted = false;
        bool jumpingOnPlatform = false;
        bool requireJumpRelease = false;
        /// <summary>
        /// Set when a mantle hold is let go, so that fall cannot be turned into a coyote-time jump;
        /// cleared on landing.
        /// </summary>
        bool ignoreCoyoteTime = false;
        /// <summary>
        /// Latch that lets one press grab only one ledge. It is cleared when a hold begins and set
        /// again on landing or when Jump is released.
        /// </summary>
        bool allowMantle = true;
        bool doMantle = false;
        bool isHoldingMantle = false;
        /// <summary>
        /// IsFalling from the previous frame, used to spot the frame a non-jump fall begins.
        /// </summary>
        bool wasFalling = true;

        bool wasCrouching = false;
        bool mantleCrouch = false;
        bool noStandingRoom = false;
        bool isLeaning = false;
        bool isEavesdropping = false;
        bool hasExitedWater = false;
        bool waterRetainGravity = false;

        bool releaseClimbable = false;
        bool hasLanded = false;
        bool onPhysicsObject = false;

        bool isSilentLanding = false;

        float groundHeightDelta = 0f;
        float groundSlopeAngle = 0f;
        /// <summary>
        /// Controller and obstacle dimensions captured in Start. Crouch, swim and height-modifier
        /// changes rebuild from these values rather than from the current ones, so repeated changes
        /// do not compound. The obstacle height is stored doubled.
        /// </summary>
        float charControllerStartHeight = 0f;
        float charControllerStartRadius = 0f;
        float navObstacleStartHeight = 0f;

        float moveSpeed = 0f;
        float moveAcceleration = 0f;
        float moveDistance = 0f;
        float moveUpdateTimer = 0f;
        /// <summary>
        /// Step-cycle gain written by CalculateMoveVelocity as the mode's cycle speed times
        /// stepCycleSpeedMod (0.1).
        /// </summary>
        float stepCycleSpeed = 1f;
        /// <summary>
        /// Scale applied to the crouch height offset, both by CrouchHeight and by ApplyCrouch.
        /// </summary>
        float crouchHeightMod = 1f;

        float leanAmount = 0f;
        float leanDirection = 0f;
        /// <summary>
        /// mantleHoldTimer measures how long Jump is held on a grabbed ledge before the climb
        /// starts; mantleStageTimer measures time in the current mantle stage for the cancel limit.
        /// </summary>
        float mantleHoldTimer = 0f;
        float mantleTimer = 0f;
        float mantleStageTimer = 0f;
        /// <summary>
        /// mantleSpeedMod scales the mantle climb speed and is set per stage (climb up, climb
        /// forward, stand up).
        /// </summary>
        float mantleTargetHeight = 0f;
        float mantleSpeedMod = 0f;

        /// <summary>
        /// Set on landing from a jump to the bunny-hop delay or, after an interrupted jump, the
        /// interrupt delay. CanJump refuses while it is positive.
        /// </summary>
        float jumpDelayTimer = 0f;
        /// <summary>
        /// Landings from higher than this, or any landing from a jump, play landing sound and
        /// effects and notify the camera and equipment.
        /// </summary>
        float fallSoundThreshold = 1.5f;
        float lastAirSpeed = 0f;
        /// <summary>
        /// Seconds since the current fall began. It feeds coyote time and the land-damage arming
        /// rule, and is reset on landing.
        /// </summary>
        float fallTimer = 0f;
        float fallStartHeight = 0f;
        /// <summary>
        /// Total downward distance moved while falling. Upward motion never subtracts from it, and
        /// it is reset on landing, mantling, entering water, climbing or ResetVelocity.
        /// </summary>
        float fallHeight = 0f;
        float lastFallHeight = 0f;

        float runStartupTimer = 0f;
        float runDelayTimer = 0f;
        /// <summary>
        /// Counts down after a jump landing while run speed ramps back up; see GetRunSpeedModifier.
        /// </summary>
        float runTransitionTimer = 0f;

        float swimDelayTimer = 0f;
        float freezeTimer = 0f;
        float climbableCatchTimer = 0f;
        float climbableReentryTimer = 0f;
        float onClimbableTimer = 0;
        float waterCrossoverTimer = 0f;
        /// <summary>
        /// Saved and restored with the player, and initialised in Start to the configured breath
        /// time.
        /// </summary>
        float breathTimer = 0f;
        float drownDelayTimer = 0f;

        /// <summary>
        /// Set when the player pushes a physics object. While positive, ground speed and
        /// acceleration are scaled by the push modifiers.
        /// </summary>
        float pushTimer = 0f;
        float noSlideTimer = 0f;
        /// <summary>
        /// Accumulated slide time, reset only when sliding stops. It drives IsDelayingSlide and the
        /// slide sound delay.
        /// </summary>
        float slideTimer = 0f;

        /// <summary>
        /// slopeLimit mirrors the controller's slope limit so CalculateSurfaceSlopeAngle can tell
        /// cheaply whether a surface override is still in force; startSlopeLimit is the value
        /// captured in Start.
        /// </summary>
        float slopeLimit = 0f;
        float startSlopeLimit = 0f;
        /// <summary>
        /// Scale on the swim surface band checked by IsWithinSwimSurfaceHeight, settable through
        /// the entity property system.
        /// </summary>
        float swimSurfaceHeightModifier = 1f;

        float[] slopeAngles = null;

        /// <summary>
        /// Current mantle stage, 0 to 3, advanced by UpdateMantling; mantleStateFrameCount counts
        /// frames within a stage.
        /// </summary>
        int mantleState = 0;
        int mantleStateFrameCount = 0;
        /// <summary>
        /// Extra limp footstep sounds left to play, refilled from config each time limping starts.
        /// </summary>
        int limpSoundCount = 0;

        Vector2 moveInput = Vector2.zero;
        /// <summary>
        /// Sign of the first input pressed on each axis since takeoff. Reversing against it in the
        /// air reduces control through the inertia modifier. Zero means nothing has been pressed
        /// yet on that axis.
        /// </summary>
        Vector2 airAxis = Vector2.zero;
        Vector2 airControlModifier = new Vector2(1f, 1f);

        /// <summary>
        /// Downhill direction along the ground, derived in FindGroundSurface. It is a zero vector
        /// on flat ground and Vector3.down when no ground was hit.
        /// </summary>
        Vector3 groundSlopeDirection = Vector3.zero;

        /// <summary>
        /// Position before this frame's Move. It gives fall distance, step distance and the
        /// vertical delta read by MoveDeltaY and the climb cycle.
        /// </summary>
        Vector3 lastPosition = Vector3.zero;
        /// <summary>
        /// Last known positions of the platform or rope carrying the player. Their movement is
        /// subtracted from moveDistance so being carried does not advance footsteps.
        /// </summary>
        Vector3 lastMovingPlatformPos = Vector3.zero;
        Vector3 lastMovingRopePos = Vector3.zero;
        Vector3 charControllerStartCenter = Vector3.zero;
        Vector3 navObstacleStartCenter = Vector3.zero;

        Vector3 lastMantleColliderPos = Vector3.zero;
        /// <summary>
        /// Ledge point and targets stored as offsets from the mantle collider, so the climb follows
        /// a collider that moves during the mantle.
        /// </summary>
        Vector3 mantlePoint = Vector3.zero;
        Vector3 mantlePointOffset = Vector3.zero;
        Vector3 mantleTarget = Vector3.zero;
        Vector3 mantleTargetOffset = Vector3.zero;
        Vector3 mantleDirection = Vector3.zero;
        Vector3 mantleVelocity = Vector3.zero;
        /// <summary>
        /// Horizontal part of motionVelocity. It feeds stillness, motion visibility and the push
        /// force on physics objects.
        /// </summary>
        Vector3 motionVelocityXZ = Vector3.zero;

        Vector3 leanViewPosition = Vector3.zero;
        Vector3 leanViewRotation = Vector3.zero;
        Vector3 crouchViewPosition = Vector3.zero;
        /// <summary>
        /// waterPushForce is the raw flow of the active water; waterPushVelocity is what is
        /// actually added to movement and keeps decaying after the flow stops.
        /// </summary>
        Vector3 waterPushVelocity = Vector3.zero;
        Vector3 waterPushForce = Vector3.zero;
        Vector3 waterCrossoverMotion = Vector3.zero;

        Vector3 ropeViewDirection = Vector3.zero;
        /// <summary>
        /// ropeAnchorPoint is the rope position at the player's height; GetRopeAnchorPoint exposes
        /// it.
        /// </summary>
        Vector3 ropeAnchorPoint = Vector3.zero;

        /// <summary>
        /// Offsets of the extra slope sample rays, filled in Start.
        /// </summary>
        Vector3[] slopeOffsetPoints = null;

        /// <summary>
        /// Vertical intent flags (Upward, Downward) from the Jump and Crouch keys, used while
        /// swimming, climbing or in noclip.
        /// </summary>
        EntityMotionDirectionFlags inputDirectionFlags = EntityMotionDirectionFlags.None;
        /// <summary>
        /// Volume, range and type scaling built up for one footstep or landing sound and reset
        /// after each.
        /// </summary>
        EntityMotionSoundModifier soundModifier = new EntityMotionSoundModifier(1f, 0);

        RaycastHit forwardHit = new RaycastHit();
        RaycastHit slopeHit = new RaycastHit();
        RaycastHit ceilingHit = new RaycastHit();

        CharacterController charController = null;
        /// <summary>
        /// Result of the last CharacterController.Move; set to None when Move bypasses the
        /// controller.
        /// </summary>
        CollisionFlags collisionFlags = CollisionFlags.None;

        Collider mantleCol = null;
        PhysicsBehaviour mantlePhysics = null;
        /// <summary>
        /// Physics object under the ledge, kept kinematic while the mantle runs and released by
        /// BreakMantle.
        /// </summary>
        PhysicsBehaviour mantlePhysObj = null;
        PhysicsBehaviour standingPhysObj = null;

        List<Collider> aiColliderList = null;

        /// <summary>
        /// Template contact passed to SurfaceLookup.CreateContact by TryGetGroundContact.
        /// </summary>
        SurfaceContact groundContact = SurfaceContact.Empty;

        SoundBlocker eavesdropBlocker = null;
        SoundSource slideSoundSource = null;
        SoundParams stepSoundParams = new SoundParams();

        /// <summary>
        /// Door collider whose owner was told the player is leaning against it, so the lean release
        /// can notify it again.
        /// </summary>
        DoorCollider doorBlocker = null;
        /// <summary>
        /// Water volume last reported by the body or feet listener; used for flow force, fog and
        /// underwater callbacks.
        /// </summary>
        Water activeWater = null;
        Transform cameraTr = null;
        Rigidbody rb = null;

        PhysicsParenter activePlatform = null;
        PhysicsParenter activeRopeParenter = null;
        ClimbableEntity activeClimbable = null;
        ClimbableRope activeRope = null;

        PlayerEntity self;
        ActorModel model = null;
        /// <summary>
        /// Physics listeners on the model's head, body, torso, legs and feet. They report water and
        /// climbable contact and carry centre offsets for crouch, swim and mantle.
        /// </summary>
        PhysicsListener pModelHead = null;
        PhysicsListener pModelBody = null;
        PhysicsListener pModelTorso = null;
        PhysicsListener pModelLegs = null;
        PhysicsListener pModelFeet = null;
        NavMeshObstacle navObstacle = null;
        PlayerMobilityConfig playerConfig = null;
        PlayerCameraController cameraController = null;
        PlayerHitbox modelHitbox = null;
        /// <summary>
        /// Bookkeeping for the swim weapon swap: the weapon shown underwater, and the weapon and
        /// draw state to restore when surfacing.
        /// </summary>
        PlayerWeapon underwaterWeapon = null;
        PlayerWeapon lastWeapon = null;
        WeaponDrawStates lastWeaponDrawState = WeaponDrawStates.None;
        RoomListener roomListener = null;

        /// <summary>
        /// Index-aligned with config.Jump.LandDamageTriggers; entries may be null and are checked
        /// before use.
        /// </summary>
        DamageTrigger[] landDamageTriggers = null;

        /// <summary>
        /// Off by default and switched through the allowLandDamage entity property.
        /// </summary>
        bool allowLandDamage = false;

        public bool HasFreeMovement => hasFreeMovement && !IsImmobile;

        /// <summary>
        /// The getter is true if either flag is set; the setter writes both flags to the same
        /// value.
        /// </summary>
        public bool IsOnOrNearGrounded
        {
            get => HasGroundFlags(EntityMotionGroundFlags.Grounded) || HasGroundFlags(EntityMotionGroundFlags.NearGrounded);
            private set => SetGroundFlags(EntityMotionGroundFlags.Grounded | EntityMotionGroundFlags.NearGrounded, value);
        }

        public bool IsNearGrounded
        {
            get => HasGroundFlags(EntityMotionGroundFlags.NearGrounded);
            private set => SetGroundFlags(EntityMotionGroundFlags.NearGrounded, value);
        }

        public bool OnMovingPlatform => activePlatform != null;
        public bool OnMovingRope => activeRopeParenter != null;

        public bool IsSliding
        {
            get => HasMotionFlags(EntityMotionFlags.Slide);
            private set => SetMotionFlags(EntityMotionFlags.Slide, value);
        }

        /// <summary>
        /// Also true whenever slideTimer is 0, which is the case any time the player is not
        /// sliding.
        /// </summary>
        public bool IsDelayingSlide => slideTimer <= noSlideTime;

        public bool IsIdle => moveInput == Vector2.zero;

        public bool InSneakOrCrouch => IsSneaking || IsCrouching;
        public bool IsLeaning => isLeaning;
        public bool IsEavesdropping => isEavesdropping;
        public bool IsHoldingMantle => isHoldingMantle;

        public bool IsLimping => isLimping;
        /// <summary>
        /// True only on the short limping step, and never while climbing or swimming.
        /// </summary>
        public bool OnLimpFoot => ShouldLimp() && onLimpFoot && !OnClimbable && !IsSwimming;

        public bool CancelMovement
        {
            get => cancelMovement;
            set => cancelMovement = value;
        }

        public bool HasLanded => hasLanded;

        public bool InNoclip { get; set; } = false;
        public float FreezeTime { get => freezeTimer; set => freezeTimer = value; }
        public float AirSpeed => lastAirSpeed;
        public float StepCyclePosition { get => stepCyclePosition; set => stepCyclePosition = value; }

        public float Height => charController.height;
        public float CrouchHeightMod { get => crouchHeightMod; set => crouchHeightMod = value; }
        /// <summary>
        /// For example, a start height of 1.8, a crouch offset of -0.8, crouchHeightMod 1 and a
        /// height modifier of 1 give 1.0.
        /// </summary>
        public float CrouchHeight => (charControllerStartHeight + GetCrouchHeightOffset() * crouchHeightMod) * GetControllerHeightModifier();
        public float CrouchSwayMod => IsCrouching ? config.Crouch.CameraSwayRangeModifier : 1.0f;

        /// <summary>
        /// lastPosition is written before Move, so after UpdateMovement this is the vertical
        /// distance moved in the latest frame.
        /// </summary>
        public float MoveDeltaY => tr.position.y - lastPosition.y;
        public float FallHeight => fallHeight;
        public float LastFallHeight => lastFallHeight;

        public float LeanDistance => config.leaning.distance;
        public LayerMask LeanBlockLayer => config.leaning.blockLayer;
        public LayerMask RopeMoveBlockLayer => config.ladders.ropeMoveBlockLayer;
        public PhysicsParenter ActivePlatform => activePlatform;
        public ClimbableEntity ActiveClimbable => activeClimbable;
        public Collider GroundCollider => groundSurface.collider;
        public Vector3 BodyCenterPosition => tr.position + new Vector3(0.0f, charController.height * 0.5f, 0.0f);
        public SoundBlocker EavesdropBlocker => eavesdropBlocker;

        /// <summary>
        /// True only while falling, for under coyoteTime seconds, and not after a ceiling
        /// interrupted the jump.
        /// </summary>
        private bool InCoyoteTime => IsFalling && fallTimer < coyoteTime && !jumpInterrupted;
        public bool HasForwardGrabClimbable { get; private set; }
        public bool IsTouchingClimbable { get; private set; }
        private bool HasCaughtClimbable { get; set; }
        public bool HasActiveClimbable { get; private set; }
        public bool OnClimbable { get; set; }
        private bool HasUnderwaterWeapon { get; set; }

        /// <summary>
        /// Ground and slide state as of the end of the previous UpdateMovement.
        /// </summary>
        private bool WasNearGrounded
        {
            get => HasLastGroundFlags(EntityMotionGroundFlags.NearGrounded);
            set => SetLastGroundFlags(EntityMotionGroundFlags.NearGrounded, value);
        }

        private bool WasSliding
        {
            get => HasLastMotionFlags(EntityMotionFlags.Slide);
            set => SetLastMotionFlags(EntityMotionFlags.Slide, value);
        }

        /// <summary>
        /// SlopeLimit reads the controller's live value; SlopeLimitMax comes from config and is
        /// separate from the constant slopeLimitMax.
        /// </summary>
        private float SlopeLimit => charController.slopeLimit;
        private float SlopeLimitMax => config.Slope.SlopeLimitMax;

        private AmbienceManager AmbienceManager => GameManager.WorldManager.AmbienceManager;
        private DifficultySettings DifficultySettings => GameManager.DifficultySettings;
        private SettingsManager SettingsManager => GameManager.SettingsManager;
        private SoundManager SoundManager => GameManager.SoundManager;
        private WeatherManager WeatherManager => GameManager.WeatherManager;
        private InGameHUD InGameHUD => GameManager.UIManager.InGameHUD;

        /// <summary>
        /// Null when the assigned config asset is not a PlayerMobilityConfig.
        /// </summary>
        private PlayerMobilityConfig config => of as PlayerMobilityConfig;

        /// <summary>
        /// State kept across saves: crouch, immobility and remaining breath.
        /// </summary>
        public struct PlayerMobilityData
        {
            public bool crouch;
            public bool immobile;
            public float immobilityTime;
            public float breathTime;
        }

        public override object SaveData()
        {
            return new PlayerMobilityData()
            {
                crouch = IsCrouching,
                immobile = immobile,
                immobilityTime = immobilityTimer,
                breathTime = breathTimer
            };
        }

        /// <summary>
        /// Unknown data leaves the current values in place, but the camera look reset, room FX and
        /// sound room refresh still run. Crouch is reapplied instantly, with no FX, only when the
        /// saved state was crouching and CanStand passes.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            bool crouchMode = false;

            if (dataIn is PlayerMobilityData)
            {
                PlayerMobilityData data = (PlayerMobilityData)dataIn;

                crouchMode = data.crouch;
                immobile = data.immobile;
                immobilityTimer = data.immobilityTime;
                breathTimer = data.breathTime;
            }

            if (crouchMode && CanStand())
            {
                SetCrouchMode(crouchMode, 0.0f, false);
            }

            self.Camera.ResetLookRotation();

            self.Model.AllowRoomFX = true;

            if (self.Model.RoomListener)
            {
                self.Model.RoomListener.ForceUpdate();
            }

            self.Model.UpdateSoundRoom();

            GameManager.GameLoopManager.UpdateComponentPriority();
        }

        /// <summary>
        /// Caches components, then maps each config enable switch onto the allowed motion flags;
        /// swimming is always allowed. Starting with Falling set means the first ground contact
        /// goes through the landing branch of UpdateMovement, which clears it.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            self = entityBehaviour as PlayerEntity;

            rb = GetComponent<Rigidbody>();
            cameraController = self.Camera;
            cameraTr = self.mainCameraTr;
            charController = GetComponent<CharacterController>();
            navObstacle = GetComponent<NavMeshObstacle>();

            playerConfig = config;

            if (self.HasModel && self.Model.TryGetHitbox(0, out EntityHitbox hb))
            {
                modelHitbox = hb as PlayerHitbox;
            }

            SetAllowedMotionFlags(EntityMotionFlags.Slide, config.Slope.AllowSlopeSlide);
            SetAllowedMotionFlags(EntityMotionFlags.Run, config.Run.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Sneak, config.Sneak.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Jump, config.Jump.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Crouch, config.Crouch.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Lean, config.Lean.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Mantle, config.Mantle.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Climb, config.Climbable.Enabled);
            SetAllowedMotionFlags(EntityMotionFlags.Swim, true);

            SetGroundFlags(EntityMotionGroundFlags.Falling);
        }

        /// <summary>
        /// Registers three named properties with their setter and getter callbacks so other systems
        /// can read and change them by name.
        /// </summary>
        protected override void AddProperties()
        {
            base.AddProperties();

            AddProperty(new EntityProperty("allowSneak", SetAllowSneakPropertyValue, GetAllowSneakPropertyResult));
            AddProperty(new EntityProperty("allowLandDamage", SetAllowLandDamagePropertyValue, GetAllowLandDamagePropertyResult));
            AddProperty(new EntityProperty("swimSurfaceHeightModifier", SetSwimSurfaceHeightModifierPropertyValue, GetSwimSurfaceHeightModifierPropertyResult));
        }

        /// <summary>
        /// Captures the starting controller and obstacle geometry that every later crouch, swim or
        /// height-modifier change is rebuilt from.
        /// </summary>
        void Start()
        {
            startPosition = tr.position;
            startRotation = tr.rotation;
            charControllerStartHeight = charController.height;
            charControllerStartCenter = charController.center;
            charControllerStartRadius = charController.radius;
            startSlopeLimit = charController.slopeLimit;
            navObstacleStartCenter = navObstacle.center;
            navObstacleStartHeight = 2f * navObstacle.height;

            hasExitedWater = true;
            breathTimer = config.swimming.breathTime;
            isSilentLanding = true;

            // With AlwaysRun off, sneaking is the default gait and the Sneak key acts as a run key
            // (see UpdateSneakControl).
            SetSneakMode(!SettingsManager.AlwaysRun);

            slopeAngles = new float[slopeCheckCount];
            // Four sample points 0.2 to each side of the contact point on x and z, raised by 0.1,
            // used to average slope normals.
            slopeOffsetPoints = new Vector3[]
            {
                new Vector3(slopeCheckOffsetXZ, slopeCheckOffsetY, 0f),
                new Vector3(-slopeCheckOffsetXZ, slopeCheckOffsetY, 0f),
                new Vector3(0f, slopeCheckOffsetY, slopeCheckOffsetXZ),
                new Vector3(0f, slopeCheckOffsetY, -slopeCheckOffsetXZ)
            };

            PlayerModel pm = self.Model;
            pModelHead = pm.GetPhysicsListener(EntityModelPhysicsFlags.Head);
            pModelBody = pm.GetPhysicsListener(EntityModelPhysicsFlags.Body);
            pModelTorso = pm.GetPhysicsListener(EntityModelPhysicsFlags.Torso);
            pModelLegs = pm.GetPhysicsListener(EntityModelPhysicsFlags.Legs);
            pModelFeet = pm.GetPhysicsListener(EntityModelPhysicsFlags.Feet);

            // Must follow the listener lookups because it resolves the model's damage triggers by
            // the IDs in config.
            SetupLandDamage(pm);

            roomListener = pm.RoomListener;

            self.Sounds.TryGetChannelSource(slideSoundChannel, out slideSoundSource);

            stepSoundParams = default(SoundParams);
            soundModifier = new EntityMotionSoundModifier(1f, 0);

            // Spawning under a low ceiling starts the player crouched, instantly and silently.
            if (!CanStand())
            {
                SetCrouchMode(true, 0f, false);
            }
        }

        /// <summary>
        /// Timers tick every frame. While freezeTimer is running, the frame ends before water and
        /// movement update. When the timer reaches exactly 0 the frame still returns, and it
        /// resumes on the next frame.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (immobilityTimer > 0f)
            {
                immobilityTimer -= deltaTime;
            }

            if (pushTimer > 0f)
            {
                pushTimer -= deltaTime;
            }

            if (jumpDelayTimer > 0f)
            {
                jumpDelayTimer -= deltaTime;
            }

            if (hasFreeMovement)
            {
                if (freezeTimer > 0f)
                {
                    freezeTimer -= deltaTime;

                    if (freezeTimer < 0f)
                    {
                        freezeTimer = 0f;
                    }
                    else
                    {
                        return;
                    }
                }

                // Move input is refreshed only with free movement; otherwise it keeps its last
                // value, which SetFreeMovement zeroes when movement is taken away.
                moveInput = InputManager.MoveAxis;

                UpdateRunControl(deltaTime);
                UpdateSneakControl(deltaTime);
                UpdateJumpControl(deltaTime);
                UpdateCrouchControl(deltaTime);
                UpdateLeanControl(deltaTime);
                // Climbable control runs last so it sees a jump queued this frame and can turn it
                // into a jump-off before UpdateMovement would call Jump.
                UpdateClimbableControl(deltaTime);
            }

            // Water flags are refreshed before movement so the swim and wade checks in the
            // direction and velocity calculations use this frame's state.
            HandleWaterControl(deltaTime);

            UpdateMovement(deltaTime);
        }

        protected override bool ShouldSleep()
        {
            return false;
        }

        /// <summary>
        /// Ground contact is refreshed at the physics rate. hasLanded, set by UpdateMovement, stays
        /// true until the next physics step clears it.
        /// </summary>
        void FixedUpdate()
        {
            if (InNoclip)
            {
                IsGrounded = false;
                IsNearGrounded = false;

                ClearGravityForce();
            }
            else
            {
                UpdateGrounded();

                hasLanded = false;
            }
        }

        /// <summary>
        /// Per-frame movement. It builds input velocity, resolves jumps, landings, slides, falls
        /// and mantling, accumulates gravity, water push and knockback, then moves the controller
        /// and records fall and step distances. Modifier data is reset first because
        /// CalculateMoveDirection and CalculateMoveVelocity rebuild it each frame.
        /// </summary>
        void UpdateMovement(float deltaTime)
        {
            motionModifierData.Reset();

            if (cancelMovement)
            {
                moveInput = Vector2.zero;
                motionDirection = Vector3.zero;
                motionVelocity = Vector3.zero;
                airAxis = Vector2.zero;

                ClearMotionInputFlags();
                RemoveMotionFlags(EntityMotionFlags.Jump);

                cancelMovement = false;

                SetLeaning(0f);
            }

            PlayerControlModes controlMode = self.Control.ControlMode;

            // Outside first-person and journal control modes, motionVelocity keeps its previous
            // value rather than being rebuilt from input.
            if (controlMode == PlayerControlModes.FirstPerson || controlMode == PlayerControlModes.Journal)
            {
                motionDirection = CalculateMoveDirection(moveInput);
                motionVelocity = CalculateMoveVelocity(motionDirection, motionVelocity);
                motionVelocityXZ = new Vector3(motionVelocity.x, 0f, motionVelocity.z);
            }

            if (InNoclip)
            {
                fallHeight = 0f;

                knockbackForce = Vector3.zero;
                waterPushForce = Vector3.zero;
                waterPushVelocity = Vector3.zero;

                if (IsMantling)
                {
                    BreakMantle();
                }
            }
            else
            {
                // A queued jump is ignored, but kept queued, while holding or climbing a ledge, on
                // a climbable or swimming.
                if (config.Jump.Enabled && doJump && !isHoldingMantle && !IsMantling && !OnClimbable && !IsSwimming)
                {
                    Jump();
                }

                // A jump still counted as active while standing on a platform, with no gravity
                // force left, is treated like a landing.
                bool jumpPlatformExit = IsGrounded && IsJumping && OnPlatform && !HasGravityForce();
                // The grounded path: touching or near ground, not on a steep slope, not swimming,
                // and not in an ongoing platform jump.
                if ((IsGrounded || IsNearGrounded) && !OnSteepSlope() && !IsSwimming && (!jumpingOnPlatform || jumpPlatformExit))
                {
                    if (IsGrounded && !IsJumping)
                    {
                        if (noSlideTimer > 0f)
                        {
                            noSlideTimer -= deltaTime;
                            SetSliding(false, deltaTime);
                        }
                        else
                        {
                            SetSliding(config.Slope.AllowSlopeSlide && ShouldSlide(), deltaTime);
                        }
                    }

                    // A landing is detected on the first grounded frame after being airborne (or a
                    // platform jump exit), and only if the player was falling, jumping or
                    // interrupted.
                    if ((IsGrounded && !WasGrounded) || jumpPlatformExit)
                    {
                        if (IsFalling || IsJumping || jumpInterrupted)
                        {
                            if (!IsMantling)
                            {
                                // DoLandGround runs only when some fall distance was recorded, so
                                // stepping onto ground without dropping plays no landing.
                                if (fallHeight > 0f)
                                {
                                    DoLandGround(fallHeight);
                                }

                                if (!isHoldingMantle && !allowMantle)
                                {
                                    allowMantle = true;
                                }

                                if (IsJumping)
                                {
                                    RemoveMotionFlags(EntityMotionFlags.Jump);
                                    jumpingOnPlatform = false;
                                }

                                // The accumulated gravity or jump velocity must be dropped on
                                // landing, or it would keep pushing the player into the ground.
                                ClearGravityForce();

                                motionDirection.y = 0f;

                                hasLanded = true;
                                IsFalling = false;
                                jumpInterrupted = false;
                                ignoreCoyoteTime = false;

                                // Clearing the stored slide flag stops the next jump from
                                // inheriting the slope air-control restriction of an earlier
                                // slide-jump.
                                SetLastMotionFlags(EntityMotionFlags.Slide, false);
                            }
                        }
                    }

                    if (IsGrounded && !IsJumping && !OnClimbable && !IsMantling && !isHoldingMantle)
                    {
                        // Ground force is added only while standing normally, not during jumps,
                        // climbing or mantling.
                        motionVelocity += GetGroundForce();
                    }
                }
                else if (!IsGrounded || OnSteepSlope() || IsSwimming)
                {
                    if (IsSliding)
                    {
                        SetSliding(false, deltaTime);
                    }

                    if (leanDirection != 0f)
                    {
                        leanDirection = 0f;
                        SetLeaning(leanDirection);
                    }

                    // The climb step cycle is driven by the absolute vertical distance moved in
                    // the previous frame. A dead player is released from the climbable instead.
                    if (OnClimbable)
                    {
                        if (self.Health.IsAlive)
                        {
                            UpdateClimbCycle(Mathf.Abs(tr.position.y - lastPosition.y));
                        }
                        else
                        {
                            OnClimbable = false;
                            inputDirectionFlags = EntityMotionDirectionFlags.None;
                            ClearGravityForce();
                        }
                    }

                    // Climbing, swimming and riding a platform never count as falling, so no fall
                    // height builds up there.
                    if (OnClimbable || IsSwimming || OnPlatform)
                    {
                        IsFalling = false;
                        lastAirSpeed = 0f;
                        fallHeight = 0f;
                    }
                    else
                    {
                        IsFalling = true;
                        fallTimer += deltaTime;

                        hasLanded = false;
                        lastAirSpeed = charController.velocity.y;
                    }

                    if (IsJumping)
                    {
                        if (!IsNearGrounded)
                        {
                            jumpingOnPlatform = false;
                        }

                        // A rising jump whose head meets something within 0.25 loses its upward
                        // force at once and tells the camera to stop its air tilt.
                        if (!jumpInterrupted && HasGravityForce() && CheckAbove(crouchCeilingDistance))
                        {
                            jumpInterrupted = true;
                            ClearGravityForce();
                            self.Camera.InterruptAirTilt();
                        }
                    }
                }

                UpdateLandDamage();
                UpdateStepCyclePosition(moveDistance, stepCycleSpeed, moveSpeed, deltaTime);

                // On the frame a fall begins without a jump, leftover gravity is dropped so the
                // drop starts from zero vertical speed.
                if (IsFalling && !wasFalling && !IsJumping && !OnClimbable && !OnPlatform && !IsSwimming)
                {
                    ClearGravityForce();
                }
                wasFalling = IsFalling;

                // FindMovingPlatform is the left operand, so it runs every frame and keeps the
                // platform's touching state current even when the player is not near ground.
                OnPlatform = FindMovingPlatform(groundSurface.collider) && IsNearGrounded;

                if (IsMantling)
                {
                    UpdateMantling(deltaTime);
                }

                // Gravity accumulates whenever off the ground, on a steep slope or swimming,
                // except on a climbable or platform.
                if (!IsGrounded || OnSteepSlope() || IsSwimming)
                {
                    if (!OnClimbable && !OnPlatform)
                    {
                        gravityForce = ApplyGravityForce(gravityForce, deltaTime);
                    }
                }

                if (InWater)
                {
                    if (IsSliding)
                    {
                        SetSliding(false, deltaTime);
                    }

                    if (OnClimbable || IsMantling)
                    {
                        waterPushVelocity = Vector3.zero;
                    }
                    else
                    {
                        // Flow force is applied directly only while swimming; when wading, or once
                        // the flow stops, the previous push decays.
                        activeWater.TryGetFlowForce(out waterPushForce);
                        waterPushForce *= swimFlowForceModifier;

                        if (waterPushForce.sqrMagnitude > 0f && !IsWading)
                        {
                            waterPushVelocity = waterPushForce;
                        }
                        else if (waterPushVelocity.sqrMagnitude > 0f)
                        {
                            waterPushVelocity = Vector3.Lerp(waterPushVelocity, Vector3.zero, waterForceDecay * deltaTime);

                            if (waterPushVelocity.sqrMagnitude < waterForcePrecision * waterForcePrecision)
                            {
                                waterPushVelocity = Vector3.zero;
                            }
                        }
                    }
                }

                if (knockbackForce.sqrMagnitude > 0f)
                {
                    knockbackForce = Vector3.Lerp(knockbackForce, Vector3.zero, knockbackDecay * deltaTime);

                    if (knockbackForce.sqrMagnitude < knockbackPrecision * knockbackPrecision)
                    {
                        knockbackForce = Vector3.zero;
                    }
                }
            }

            WasGrounded = IsGrounded;
            WasNearGrounded = IsNearGrounded;

            lastPosition = tr.position;

            UpdateStillness(deltaTime);

            // Velocity, gravity, knockback and water push are per-second values; they are summed
            // first and then scaled by deltaTime.
            Vector3 deltaVelocity = motionVelocity;
            deltaVelocity += gravityForce;
            deltaVelocity += knockbackForce;

            if (InWater)
            {
                deltaVelocity += waterPushVelocity;
            }

            deltaVelocity *= deltaTime;

            // A pending crossover offset is applied once, then cleared.
            if (waterCrossoverMotion.sqrMagnitude > 0f)
            {
                deltaVelocity -= waterCrossoverMotion;
                waterCrossoverMotion = Vector3.zero;
            }

            // During a mantle the ledge collider's movement since last frame is added, so the
            // player rides a moving ledge.
            if (InNoclip || IsMantling)
            {
                if (IsMantling && mantleCol)
                {
                    deltaVelocity += mantleCol.transform.position - lastMantleColliderPos;
                    lastMantleColliderPos = mantleCol.transform.position;
                }
            }
            else if (deltaVelocity.magnitude > 0f && !IsSwimming)
            {
                Vector3 lastMotionVelocity = motionVelocity;
                lastMotionVelocity.y = 0f;

                isBlocked = IsCharacterBlocked(deltaVelocity, deltaVelocity.magnitude, out Vector3 direction);

                if (isBlocked)
                {
                    deltaVelocity.x = direction.x;
                    deltaVelocity.z = direction.z;
                }
            }

            Move(deltaVelocity);

            // Only downward movement adds to the fall height, so a jump's rise never counts toward
            // fall damage.
            if (IsFalling && !IsMantling)
            {
                float moveDeltaY = lastPosition.y - tr.position.y;

                if (moveDeltaY > 0f)
                {
                    fallHeight += moveDeltaY;
                }
            }

            // The carried distance of a platform or rope is subtracted so riding does not drive
            // footsteps.
            moveDistance = Vector3.Distance(lastPosition, tr.position);

            if (OnPlatform)
            {
                Vector3 deltaPos = activePlatform.transform.position - lastMovingPlatformPos;
                moveDistance -= deltaPos.magnitude;
                lastMovingPlatformPos = activePlatform.transform.position;
            }

            if (OnMovingRope)
            {
                Vector3 deltaPos = activeRopeParenter.transform.position - lastMovingRopePos;
                moveDistance -= deltaPos.magnitude;
                lastMovingRopePos = activeRopeParenter.transform.position;
            }
        }

        protected override float GetControllerBaseHeight()
        {
            return charControllerStartHeight;
        }

        protected override Vector3 GetControllerBaseCenter()
        {
            return charControllerStartCenter;
        }

        protected override float GetControllerHeight()
        {
            return charController.height;
        }

        /// <summary>
        /// Rescales controller, nav obstacle, hitbox and camera from the start values by the
        /// current height modifier; changes are instant while loading. Crouch is then reapplied at
        /// the new scale, or forced on when the standing head is now within 0.25 of a ceiling.
        /// </summary>
        protected override void ApplyControllerHeightModifier()
        {
            float heightModifier = GetControllerHeightModifier();

            float controllerBaseHeight = GetControllerBaseHeight();
            Vector3 controllerBaseCenter = GetControllerBaseCenter();
            float obstacleHeight = navObstacleStartHeight;
            Vector3 obstacleCenter = navObstacleStartCenter;

            controllerBaseHeight *= heightModifier;
            obstacleHeight *= heightModifier;

            controllerBaseCenter = new Vector3(controllerBaseCenter.x, controllerBaseCenter.y * heightModifier, controllerBaseCenter.z);
            obstacleCenter = new Vector3(obstacleCenter.x, obstacleCenter.y * heightModifier, obstacleCenter.z);

            charController.height = controllerBaseHeight;
            charController.center = controllerBaseCenter;

            navObstacle.height = obstacleHeight;
            navObstacle.center = obstacleCenter;

            float transitionSpeed = GameManager.StartBehaviour.IsLoadingState ? 0f : 1f;

            if (self.HasModel && self.Model.TryGetHitbox(0, out EntityHitbox hitbox))
            {
                hitbox.SetHeightScale(heightModifier);
            }

            cameraController.SetHeightModifier(heightModifier, transitionSpeed);

            if (IsCrouching)
            {
                ApplyCrouch(true, transitionSpeed, false);
            }
            else if (CheckAbove(crouchCeilingDistance))
            {
                SetCrouchMode(true, 0f);
            }
        }

        bool HasMotionInputFlags(EntityMotionDirectionFlags flags) => (inputDirectionFlags & flags) != 0;
        void AddMotionInputFlags(EntityMotionDirectionFlags flags) => inputDirectionFlags |= flags;
        void SetMotionInputFlags(EntityMotionDirectionFlags flags) => inputDirectionFlags = flags;
        /// <summary>
        /// Sets the flags when value is true and clears them when false.
        /// </summary>
        void SetMotionInputFlags(EntityMotionDirectionFlags flags, bool value)
        {
            if (value)
            {
                inputDirectionFlags |= flags;
            }
            else
            {
                inputDirectionFlags &= ~flags;
            }
        }
        void RemoveMotionInputFlags(EntityMotionDirectionFlags flags) => inputDirectionFlags &= ~flags;
        void ClearMotionInputFlags() => inputDirectionFlags = EntityMotionDirectionFlags.None;

        /// <summary>
        /// The controller is disabled while the transform is written so it does not treat the jump
        /// as a move, then re-enabled before transforms are synced with physics.
        /// </summary>
        public override void Teleport(Vector3 targetPosition)
        {
            charController.enabled = false;

            tr.position = targetPosition;

            charController.enabled = true;

            PhysicsManager.SetSyncTransform(true);
        }

        public override void Teleport(Vector3 targetPosition, Quaternion targetRotation)
        {
            charController.enabled = false;

            base.Teleport(targetPosition, targetRotation);

            charController.enabled = true;

            PhysicsManager.SetSyncTransform(true);
        }

        /// <summary>
        /// Motion state is cleared only on the switch from free to not free; enabling, or disabling
        /// twice, leaves it alone.
        /// </summary>
        public void SetFreeMovement(bool enabled)
        {
            bool oldFreeMovement = hasFreeMovement;

            hasFreeMovement = enabled;

            if (oldFreeMovement && !hasFreeMovement)
            {
                moveInput = Vector2.zero;
                motionDirection = Vector3.zero;
                motionVelocity = Vector3.zero;
                airAxis = Vector2.zero;
                inputDirectionFlags = EntityMotionDirectionFlags.None;
                cancelMovement = false;

                SetLeaning(0.0f);
            }
        }

        /// <summary>
        /// Camera sway and tilt apply only when on or near ground, or swimming; in the air both are
        /// off.
        /// </summary>
        public CameraFXFlags GetCameraFXFlags()
        {
            CameraFXFlags cameraFXFlags = CameraFXFlags.None;

            if (IsOnOrNearGrounded || IsSwimming)
            {
                cameraFXFlags = CameraFXFlags.Sway | CameraFXFlags.Tilt;
            }

            return cameraFXFlags;
        }

        public void CancelInput()
        {
            moveInput = Vector2.zero;
            inputDirectionFlags = EntityMotionDirectionFlags.None;
        }

        /// <summary>
        /// Noclip and mantling move the transform directly with no collision. Otherwise the
        /// controller moves and records its collision flags; if the controller is disabled nothing
        /// moves and the old flags stay.
        /// </summary>
        public void Move(Vector3 moveDelta)
        {
            if (InNoclip || IsMantling)
            {
                tr.position += moveDelta;
                collisionFlags = CollisionFlags.None;

                return;
            }

            if (charController.enabled)
            {
                collisionFlags = charController.Move(moveDelta);
            }
        }

        public override Vector3 GetMotionDirection() => motionDirection;

        public override Vector3 GetMotionVelocity() => motionVelocity;

        /// <summary>
        /// Picks one direction rule by priority: noclip or swimming (not mantling or climbing),
        /// then mantling, then climbing, then sliding, then airborne. Grounded walking falls
        /// through to the flat forward and right combination. Diagonal input is not normalised
        /// here; the speed clamp in CalculateMoveVelocity keeps it within speed.
        /// </summary>
        private Vector3 CalculateMoveDirection(Vector2 input)
        {
            Vector3 forward = tr.forward;
            Vector3 right = tr.right;
            Vector3 direction = forward * input.y + right * input.x;

            if (InNoclip || IsSwimming && !IsMantling && !OnClimbable)
            {
                // Camera forward is used so that looking up or down steers vertically when
                // swimming or in noclip.
                direction = cameraController.CameraForward * input.y + right * input.x;

                bool swimForceSurface = IsSwimming && IsWithinSwimSurfaceHeight() || InNoclip;

                // At the surface, upward steering is cut unless the head is within the surface
                // band. Otherwise the Jump key forces straight up and the Crouch key straight
                // down.
                if (!InNoclip && IsSwimmingOnSurface && direction.y > 0 && !swimForceSurface)
                {
                    direction.y = 0f;
                }
                else if (HasMotionInputFlags(EntityMotionDirectionFlags.Upward) && swimForceSurface)
                {
                    direction.y = 1f;
                }
                else if (HasMotionInputFlags(EntityMotionDirectionFlags.Downward))
                {
                    direction.y = -1f;
                }
            }
            else if (IsMantling || isHoldingMantle)
            {
                direction = mantleDirection;
            }
            else if (OnClimbable && HasActiveClimbable)
            {
                // Camera pitch at or below the threshold climbs one way along the climbable; above
                // it, the other way.
                int directionMod = cameraController.CameraPitch <= config.Climbable.PitchDirectionThreshold ? 1 : -1;
                forward = activeClimbable.GetClimbOrientation(directionMod);

                input.x -= cameraController.RopeMoveXFromMouseInput;

                // Rope horizontal input orbits the anchor. The step angle is moveSpeed times 4
                // degrees, so a speed of 2 turns 8 degrees, and the sign of the input picks the
                // direction.
                int rotationMod = (int)Mathf.Sign(input.x);

                if (activeClimbable.ClimbableType == ClimbableTypeFlags.Rope)
                {
                    charController.radius = config.Climbable.RopeControllerRadius;

                    ropeAnchorPoint = activeClimbable.Position;
                    ropeAnchorPoint.y = self.Position.y;

                    ropeViewDirection = (Vector3.Normalize(self.Position - ropeAnchorPoint));
                    right = (Quaternion.AngleAxis(moveSpeed * 4.0f * -rotationMod, Vector3.up) * ropeViewDirection + ropeAnchorPoint) - self.Position;

                    direction = forward * input.y + right * -rotationMod * -input.x;
                }
                else
                {
                    direction = forward * input.y + right * input.x;
                }
            }
            else if (IsSliding && !IsDelayingSlide)
            {
                // Slide direction is the ground normal's horizontal part projected onto the slope.
                // For normal (0, 0.8, 0.6) this gives (0, -0.48, 0.64), pointing downhill, with
                // length 0.8 before the speed clamp.
                var n = groundSurface.normal;
                var v = new Vector3(n.x, 0, n.z).normalized;
                var v2 = Vector3.ProjectOnPlane(v, n);

                bool movingAgainstSlope = IsMovingAgainstSlope(forward, slopeGravityAngle);

                direction = v2;
            }
            else if (!IsGrounded && !OnPlatform)
            {
                // The first direction pressed on each axis after takeoff is recorded; it is
                // cleared on jumping and landing.
                if (airAxis.x == 0f && input.x != 0f)
                {
                    airAxis.x = Mathf.Sign(input.x);
                }

                if (airAxis.y == 0f && input.y != 0f)
                {
                    airAxis.y = Mathf.Sign(input.y);
                }

                Vector2 airControl = Vector2.zero;
                airControl.x = GetAirControlModifier(EntityMotionDirectionFlags.Sideway) * Mathf.Abs(input.x);

                if (input.y > 0f)
                {
                    airControl.y = GetAirControlModifier(EntityMotionDirectionFlags.Forward) * Mathf.Abs(input.y);
                }
                else
                {
                    airControl.y = GetAirControlModifier(EntityMotionDirectionFlags.Backward) * Mathf.Abs(input.y);
                }

                // On a steep slope, or after jumping from a slide, input pointing more than the
                // slope limit away from downhill gets no air control. With a limit of 45 degrees,
                // pushing straight uphill is 180 degrees off, so it is cancelled.
                if (OnSteepSlope() || (IsJumping && WasSliding))
                {
                    var v = new Vector3(direction.x, 0f, direction.z).normalized;
                    var v2 = new Vector3(groundSlopeDirection.x, 0, groundSlopeDirection.z).normalized;

                    if (Vector3.Angle(v, v2) > charController.slopeLimit)
                    {
                        airControl.x = 0f;
                        airControl.y = 0f;
                    }
                }

                // Input against the recorded takeoff direction is further reduced by the inertia
                // modifier.
                if (airAxis.x != Mathf.Sign(input.x))
                {
                    airControl.x *= GetAirControlInertiaModifier();
                }

                if (airAxis.y != Mathf.Sign(input.y))
                {
                    airControl.y *= GetAirControlInertiaModifier();
                }

                if (IsCrouching)
                {
                    motionModifierData.airControl *= (Vector2)config.Crouch.JumpAirControlModifier;
                }

                airControl.x *= motionModifierData.airControl.x;
                airControl.y *= motionModifierData.airControl.y;

                direction = forward * input.y * airControl.y + right * input.x * airControl.x;
            }

            return direction;
        }

        /// <summary>
        /// Chooses speed, acceleration and step-cycle speed by mode priority, then moves the
        /// current velocity toward direction times speed. The change per call is capped at the
        /// acceleration value (per frame, not per second), and the result is clamped to speed. From
        /// rest, with target speed 4 and acceleration 1, velocity goes 1, 2, 3, 4 over four frames.
        /// </summary>
        private Vector3 CalculateMoveVelocity(Vector3 direction, Vector3 velocity)
        {
            float motionSpeed = 1.0f;
            float motionAcceleration = 1.0f;
            float cycleSpeed = 1.0f;

            if (InNoclip)
            {
                // In noclip the Sneak key doubles as the fast-move key.
                motionSpeed = InputManager.IsPressed(InputActions.Sneak) ? noclipSpeedFast : noclipSpeed;
                motionAcceleration = noclipAcceleration;
            }
            else if (IsImmobile)
            {
                motionSpeed = 0f;
                motionAcceleration = 0f;
            }
            else if (IsMantling)
            {
                motionSpeed = config.mantling.climbSpeed * mantleSpeedMod * GetClimbSpeedModifier();
                motionAcceleration = config.mantling.climbAcceleration;
            }
            else if (IsSwimming)
            {
                motionSpeed = config.Water.SwimSpeed * swimSpeedModifier;
                motionAcceleration = config.Water.SwimAcceleration;
                cycleSpeed = config.Water.SwimCycleSpeed * GetSwimCycleSpeedModifier();
            }
            else if (OnClimbable)
            {
                motionSpeed = config.ladders.climbSpeed * GetClimbSpeedModifier();
                motionAcceleration = config.ladders.climbAcceleration;
                cycleSpeed = GetClimbCycleSpeedModifier();
            }
            else if (IsJumping && !InWater)
            {
                motionSpeed = GetJumpSpeed();
                motionAcceleration = GetAirControlAcceleration();
            }
            else if (IsSliding && !IsDelayingSlide)
            {
                motionSpeed = config.Slope.SlideSpeed + GetAddedSlideSpeed();
                motionAcceleration = config.Slope.SlideAcceleration;
                cycleSpeed = 0.0f;
            }
            else
            {
                // Normal ground movement: a run or walk base, then crouch, sneak, wading, limp,
                // push, carry, equipment and mobility multipliers in turn.
                if (IsRunning)
                {
                    motionSpeed = config.Run.MotionSpeed * GetRunSpeedModifier();
                    motionAcceleration = config.Run.MotionAcceleration;
                    cycleSpeed = config.Run.StepCycleSpeed;
                }
                else
                {
                    motionSpeed = config.Motion.MotionSpeed;
                    motionAcceleration = config.Motion.MotionAcceleration;
                    cycleSpeed = config.Motion.StepCycleSpeed;
                }

                if (InSneakOrCrouch)
                {
                    if (IsCrouching)
                    {
                        motionSpeed *= config.Crouch.MotionSpeedModifier * GetCrouchSpeedModifier();
                        motionAcceleration *= config.Crouch.MotionAccelerationModifier;
                        cycleSpeed *= config.Crouch.StepCycleSpeedModifier;
                        motionModifierData.jumpHeight *= config.Crouch.JumpHeightModifier;
                    }

                    if (IsSneaking)
                    {
                        motionSpeed *= config.Sneak.MotionSpeedModifier;
                        motionAcceleration *= config.Sneak.MotionAccelerationModifier;
                        cycleSpeed *= config.Sneak.StepCycleSpeedModifier;
                    }
                }

                if (IsWading)
                {
                    motionSpeed *= config.Water.WadeSpeedModifier * wadeSpeedModifier;
                    motionAcceleration *= config.Water.WadeAccelerationModifier;
                    cycleSpeed *= config.Water.WadeCycleSpeedModifier;

                    motionModifierData = TryApplyMotionModifierMin(config.Water.MotionModifiers, motionModifierData);
                }

                if (ShouldLimp())
                {
                    motionSpeed *= onLimpFoot ? config.limping.shortStepSpeedMod : config.limping.longStepSpeedMod;
                }

                if (pushTimer > 0f)
                {
                    motionSpeed *= config.knockback.pushSpeedMod;
                    motionAcceleration *= config.knockback.pushAccelerationMod;
                }

                motionSpeed *= self.Interact.CarryMoveSpeedMod;
                motionSpeed *= self.Equipment.MoveSpeedMod;
                motionSpeed *= mobilityMod;
            }

            // Modifier data, possibly lowered by water modifiers above, scales every mode
            // including noclip and mantling.
            motionSpeed *= motionModifierData.speed;
            motionAcceleration *= motionModifierData.acceleration;

            var moveVelocity = (direction * motionSpeed) - velocity;

            if (moveVelocity.sqrMagnitude > motionAcceleration * motionAcceleration)
            {
                moveVelocity = moveVelocity.normalized * motionAcceleration;
            }

            velocity += moveVelocity;
            velocity = velocity.magnitude > motionSpeed ? Vector3.ClampMagnitude(velocity, motionSpeed) : velocity;

            this.moveSpeed = motionSpeed;
            this.moveAcceleration = motionAcceleration;
            this.stepCycleSpeed = cycleSpeed * stepCycleSpeedMod;

            return velocity;
        }

        public void ResetVelocity()
        {
            motionVelocity = Vector3.zero;

            ClearGravityForce();

            fallHeight = 0f;
        }

        /// <summary>
        /// isGrounded reflects the controller's last Move; near ground comes from the cast distance
        /// of the ground probe.
        /// </summary>
        private void UpdateGrounded()
        {
            HasGroundSurface = FindGroundSurface(out groundSurface);
            IsGrounded = charController.isGrounded;
            IsNearGrounded = HasGroundSurface && groundSurface.distance >= 0f && groundSurface.distance <= groundNearDistance;
        }

        /// <summary>
        /// Probes down with a sphere cast from one radius above the feet, falling back to a ray
        /// from the same origin. The reported distance is the cast distance minus the radius,
        /// floored at 0: a travel of 0.5 with radius 0.3 gives 0.2. While mantling no cast is made
        /// and nothing is found.
        /// </summary>
        public override bool FindGroundSurface(float distance, LayerMask groundLayer, SurfaceContactTypes contactType, SurfaceContactFlags contactFlags, out SurfaceContact contact)
        {
            bool found = false;
            bool hit = false;

            float radius = charController.radius;
            Vector3 origin = tr.position;
            Vector3 direction = tr.TransformDirection(0f, -1f, 0f);
            RaycastHit tryHit = ReusableArrayHolder.RaycastHits[0];

            contact = new SurfaceContact();
            contact.contactType = contactType;
            contact.contactFlags = contactFlags;
            contact.point = origin;
            contact.normal = new Vector3(0f, 1f, 0f);
            contact.distance = 0f;

            if (!IsMantling)
            {
                origin = tr.TransformPoint(0f, radius, 0f);
                hit = UnityEngine.Physics.SphereCast(origin, radius, direction, out tryHit, radius + distance, groundLayer, QueryTriggerInteraction.Ignore);

                if (!hit)
                {
                    hit = UnityEngine.Physics.Raycast(origin, direction, out tryHit, distance, groundLayer, QueryTriggerInteraction.Ignore);
                }

                if (hit)
                {
                    contact.Apply(tryHit);
                    contact.distance = Mathf.Max(tryHit.distance - radius, 0f);
                    found = true;
                }
                else if (OnClimbable)
                {
                    // Hanging on a climbable with nothing below still counts as found, using the
                    // climbable's surface type and a distance of -1, which UpdateGrounded never
                    // treats as near ground.
                    contact.surfaceType = activeClimbable.GetClimbableSurfaceType();
                    contact.point = origin;
                    contact.distance = -1f;
                    found = true;
                }
            }

            // Only a real hit updates groundSurface and slope data; the climbable fallback resets
            // the slope.
            if (hit)
            {
                groundSurface = contact;

                TryFindSurfaceOverride(contact, out surfaceOverride);
                CalculateSurfaceSlopeAngle(distance + radius, groundLayer, contact);

                // Two cross products give the downhill direction in the slope plane. Normal (0,
                // 0.8, 0.6) gives across (0.6, 0, 0) and downhill (0, -0.36, 0.48); an upright
                // normal gives a zero vector.
                Vector3 dirAcross = Vector3.Cross(groundSurface.normal, Vector3.down);
                groundSlopeDirection = Vector3.Cross(dirAcross, groundSurface.normal);
            }
            else
            {
                ResetSlopeData();
            }

            HasGroundSurface = found;
            return found;
        }

        /// <summary>
        /// Applies or clears any surface-override slope limit, then refines steep angles: when the
        /// centre angle is between the limit and the maximum, it averages hit normals from up to
        /// four offset rays. For example, a centre of 50 with samples 40, 44 and 48 (one missed)
        /// becomes 44. If no sample hits, the centre angle is kept.
        /// </summary>
        float CalculateSurfaceSlopeAngle(float distance, LayerMask groundLayer, SurfaceContact contact)
        {
            float angle = Vector3.Angle(contact.normal, tr.up);

            if (HasSurfaceOverride && surfaceOverride.ApplySlopeLimit)
            {
                SetSlopeLimit(surfaceOverride.SlopeLimit);
            }
            else if (!Mathf.Approximately(slopeLimit, startSlopeLimit))
            {
                ResetSlopeLimit();
            }

            if (angle >= SlopeLimit && angle <= SlopeLimitMax)
            {
                float anglePoint = 0f;
                float angleSum = 0f;

                Vector3 localDown = new Vector3(0f, -1f, 0f);
                Vector3 localUp = new Vector3(0f, 1f, 0f);
                RaycastHit localHit = ReusableArrayHolder.RaycastHits[0];

                int slopeSampleCount = 0;
                int maxSlopeCasts = Mathf.Min(playerConfig.Slope.SlopeCastCount, slopeOffsetPoints.Length);

                for (int i = 0; i < maxSlopeCasts; i++)
                {
                    Vector3 point = slopeOffsetPoints[i];

                    if (UnityEngine.Physics.Raycast(contact.point + point, localDown, out localHit, distance, groundLayer))
                    {
                        anglePoint = Vector3.Angle(localHit.normal, localUp);

                        angleSum += anglePoint;
                        slopeSampleCount++;
                    }
                }

                if (slopeSampleCount > 0)
                {
                    float newAngle = angleSum / slopeSampleCount;
                    angle = newAngle;
                }
            }

            groundSlopeAngle = angle;

            return angle;
        }

        bool OnSteepSlope()
        {
            return groundSlopeAngle >= slopeGravityAngle && groundSlopeAngle < slopeLimitMax;
        }

        /// <summary>
        /// Compares only the horizontal parts of the facing and downhill directions.
        /// </summary>
        bool IsMovingAgainstSlope(Vector3 forward, float angleMax)
        {
            Vector3 v = new Vector3(forward.x, 0, forward.z).normalized;
            Vector3 v2 = new Vector3(groundSlopeDirection.x, 0, groundSlopeDirection.z).normalized;

            float angle = Vector3.Angle(v, v2);

            return angle >= angleMax;
        }

        /// <summary>
        /// Both setters keep the cached field and the controller in step, because
        /// CalculateSurfaceSlopeAngle compares the field to decide whether a reset is needed.
        /// </summary>
        public void SetSlopeLimit(float slopeLimit)
        {
            this.slopeLimit = slopeLimit;
            charController.slopeLimit = slopeLimit;
        }

        public void ResetSlopeLimit()
        {
            this.slopeLimit = startSlopeLimit;
            charController.slopeLimit = startSlopeLimit;
        }

        private void ResetSlopeData()
        {
            groundSlopeAngle = 0f;
            groundSlopeDirection = Vector3.down;
        }

        /// <summary>
        /// Extra slide speed grows with steepness past the starting limit. At 60 degrees, with a
        /// start limit of 45 and a change rate of 0.1, it adds 1.5; gentler slopes add 0.
        /// </summary>
        public float GetAddedSlideSpeed()
        {
            return Mathf.Max(0f, groundSlopeAngle - startSlopeLimit) * config.Slope.SlopeSpeedChange;
        }

        /// <summary>
        /// Grounded crouching or sneaking always counts as still. Otherwise, on ground or in water,
        /// a horizontal speed squared of at most 0.1 (about 0.32 units per second) counts; airborne
        /// and out of water it never does.
        /// </summary>
        protected override bool IsStill()
        {
            bool still = false;

            if (IsGrounded)
            {
                if (IsCrouching || IsSneaking)
                {
                    still = true;
                }
                else if (motionVelocityXZ.sqrMagnitude <= 0.1f)
                {
                    still = true;
                }
            }
            else if (InWater)
            {
                if (motionVelocityXZ.sqrMagnitude <= 0.1f)
                {
                    still = true;
                }
            }

            return still;
        }

        /// <summary>
        /// Stillness time is reset only after moving continuously for longer than the forgiveness
        /// time, so brief movements do not reset it.
        /// </summary>
        protected override void UpdateStillness(float deltaTime)
        {
            if (IsStill())
            {
                stillnessTimer += deltaTime;
                if (stillnessForgivenessTimer > 0f)
                {
                    stillnessForgivenessTimer = 0f;
                }
            }
            else if (stillnessTimer > 0f)
            {
                stillnessForgivenessTimer += deltaTime;
                if (stillnessForgivenessTimer > config.Motion.StillnessForgivenessTime)
                {
                    stillnessTimer = 0f;
                    stillnessForgivenessTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Advances the step cycle by distance moved, capped at what maxSpeed allows this frame so
        /// outside pushes do not speed up steps. For example, 0.05 units with a gain of 0.5 adds
        /// 0.025, so a step fires every 40 frames. Subtracting 1 at each step keeps the remainder.
        /// </summary>
        protected override void UpdateStepCyclePosition(float distance, float cycleSpeed, float maxSpeed, float deltaTime)
        {
            if (distance <= 0f || IsMantling)
            {
                return;
            }

            stepCyclePosition += Mathf.Min(distance, maxSpeed * deltaTime) * cycleSpeed;

            if (stepCyclePosition >= 1f)
            {
                SurfaceTypes surfaceType = SurfaceTypes.Wood;
                bool checkSurface = false;
                SurfaceContactFXConfig surfaceContactFX = null;

                // On a climbable only the surface type is set and no footstep plays; climbing
                // sounds come from UpdateClimbCycle instead.
                if (OnClimbable)
                {
                    surfaceType = activeClimbable.GetClimbableSurfaceType();
                }
                else if (IsSwimming)
                {
                    self.Sounds.PlaySoundCue(EntitySoundCues.Motion_WaterSwim, waterSwimSoundChannel);

                    if (IsUnderwater && underwaterWeapon)
                    {
                        UpdateUnderwaterGripFlags(false);

                        if (underwaterWeapon.GripFlags != HandGripFlags.None && underwaterWeapon.TryGetViewmodel(out WeaponViewmodel weaponViewModel))
                        {
                            weaponViewModel.PlayAnimation(WeaponActions.SwimStroke);
                        }
                    }
                }
                else if (InWater)
                {
                    surfaceType = SurfaceTypes.Water;
                    checkSurface = true;
                }
                else if (IsOnOrNearGrounded && HasGroundSurface)
                {
                    surfaceType = groundSurface.surfaceType;
                    checkSurface = true;
                }

                if (checkSurface && TryGetSurfaceContactFX(SurfaceContactTypes.Footstep, surfaceType, out surfaceContactFX))
                {
                    // The range is scaled by difficulty first, then sneak and crouch modifiers are
                    // applied, and everything is reset after the sound.
                    soundModifier.SoundRange *= DifficultySettings.PlayerFootstepAudibleRange;

                    if (InSneakOrCrouch)
                    {
                        if (IsSneaking)
                        {
                            soundModifier.Apply(config.Sneak.StepSoundModifier);
                        }

                        if (IsCrouching)
                        {
                            soundModifier.Apply(config.Crouch.StepSoundModifier);
                        }
                    }

                    stepSoundParams.oneShot = true;
                    stepSoundParams.surfaceType = surfaceType;
                    stepSoundParams.volumeMod = soundModifier.SoundVolume;
                    stepSoundParams.rangeMod = soundModifier.SoundRange;
                    stepSoundParams.typeMod = soundModifier.SoundType;
                    stepSoundParams.instigator = self.gameObject;

                    CreateContactFX(surfaceContactFX, groundSurface, stepSoundChannel, stepSoundParams);

                    // The extra limp sound plays on the long step only, not while crouched, and
                    // only until limpSoundCount runs out.
                    if (isLimping && !onLimpFoot && !HasMotionFlags(EntityMotionFlags.Crouch) && limpSoundCount > 0)
                    {
                        stepSoundParams.surfaceType = SurfaceTypes.Wood;
                        stepSoundParams.typeMod = 0;

                        self.Sounds.PlaySoundCue(EntitySoundCues.Motion_FootstepLimp, limpSoundChannel, stepSoundParams);

                        limpSoundCount--;
                    }

                    soundModifier.Reset();
                }

                stepCyclePosition--;

                // While limping the foot alternates each step; crouching pins it to the long step.
                if (ShouldLimp())
                {
                    if (HasMotionFlags(EntityMotionFlags.Crouch))
                    {
                        onLimpFoot = false;
                    }
                    else
                    {
                        onLimpFoot = !onLimpFoot;
                    }
                }
            }
        }

        /// <summary>
        /// Plays landing effects and applies fall damage, then always clears the fall state. The
        /// surface, point and normal come from a fresh downward sphere cast, and a SurfaceOverride
        /// on the collider can change the surface type, damage scale and effects. This must run
        /// before UpdateMovement clears gravity, because it reads the landing velocity.
        /// </summary>
        private void DoLandGround(float height)
        {
            if (HasGroundSurface || OnPlatform)
            {
                SurfaceTypes landSurfaceType = SurfaceTypes.Wood;
                Vector3 landPoint = tr.position;
                Vector3 landNormal = Vector3.up;
                Collider landCollider = groundSurface.collider;
                float damageMod = 1f;

                VFXSystem overrideFX = null;
                SoundAsset overrideSFX = null;

                SurfaceOverride groundSurfaceOverride;

                if (InWater)
                {
                    landSurfaceType = SurfaceTypes.Water;
                }
                else if (TryGetGroundContact(1.5f, playerConfig.Physics.GroundCastLayers, SurfaceContactTypes.Footfall, out SurfaceContact contact))
                {
                    landSurfaceType = contact.surfaceType;
                    landPoint = contact.point;
                    landNormal = contact.normal;
                    landCollider = contact.collider;
                }

                if (landCollider.CompareTag("SurfaceOverride") && landCollider.TryGetComponent(out groundSurfaceOverride))
                {
                    landSurfaceType = groundSurfaceOverride.GetSurfaceType();
                    damageMod = groundSurfaceOverride.FallDamageModifier;

                    if (height > groundSurfaceOverride.OverrideTriggerHeight)
                    {
                        overrideFX = groundSurfaceOverride.OverrideFallFX;
                        overrideSFX = groundSurfaceOverride.OverrideFallSFX;

                        if (groundSurfaceOverride.ViewbuckConfig)
                        {
                            cameraController.AddViewBuck(groundSurfaceOverride.ViewbuckConfig);
                        }
                    }
                }

                if (landCollider.TryGetComponent(out PhysicsBehaviour physicsBehaviour) && physicsBehaviour.InWater)
                {
                    Vector3 landingForce = gravityForce;
                    landingForce *= physWaterGravityForce;

                    physicsBehaviour.AddForce(landingForce, ForceMode.Impulse);
                }

                // Water and hay landings never cause fall damage.
                if (height > playerConfig.Physics.FallDamageHeightMin * fallHeightMinModifier && !InWater && landSurfaceType != SurfaceTypes.Hay)
                {
                    int fallDamage = CalculateFallDamage(height, damageMod);

                    if (fallDamage > 0)
                    {
                        self.Health.TakeDamage(fallDamage, true);
                    }
                }

                if (height > fallSoundThreshold || IsJumping)
                {
                    // A pending silent landing, set in Start and by the ladder jump dismount,
                    // mutes only one landing below the threshold height; the flag is used up
                    // either way.
                    bool silentLanding = isSilentLanding && height < config.ladderDismountSilentLandHeightThreshold;
                    isSilentLanding = false;

                    if (!silentFootsteps && !silentLanding)
                    {
                        if (IsCrouching)
                        {
                            soundModifier.Apply(config.Crouch.LandSoundModifier);
                        }

                        soundModifier.SoundRange *= DifficultySettings.PlayerFootstepAudibleRange;

                        stepSoundParams.Clear();
                        stepSoundParams.oneShot = true;
                        stepSoundParams.surfaceType = landSurfaceType;
                        stepSoundParams.volumeMod = soundModifier.SoundVolume;
                        stepSoundParams.rangeMod = soundModifier.SoundRange;
                        stepSoundParams.typeMod = soundModifier.SoundType;
                        stepSoundParams.instigator = self.gameObject;

                        SurfaceContactFXTable footfallFXTable = HasFootfallFXTableOverride ? footfallFXTableOverride : playerConfig.Jump.ContactFXTable;

                        if (footfallFXTable && footfallFXTable.TryGetContactFX(landSurfaceType, out SurfaceContactFXConfig surfaceContactFX))
                        {
                            CreateContactFX(surfaceContactFX, landCollider, landPoint, landNormal, landSoundChannel, stepSoundParams, overrideFX, overrideSFX);
                        }

                        soundModifier.Reset();
                    }

                    DoLandDamage(landPoint);

                    self.Camera.OnLandGround(height);
                    self.Equipment.OnLandGround(height);
                }
            }

            // These resets run even when there was no ground or platform to land on.
            stepCyclePosition = 0f;
            climbableCatchTimer = 0f;
            lastFallHeight = height;
            fallHeight = 0f;
            fallTimer = 0f;
            airAxis.x = 0f;
            airAxis.y = 0f;

            SetGroundFlags(EntityMotionGroundFlags.Falling, false);

            // After a jump, jumping again is delayed and run speed ramps back up.
            if (IsJumping)
            {
                jumpDelayTimer = GetJumpInterruptTime();
                runTransitionTimer = config.Run.TransitionTime;
            }
        }

        /// <summary>
        /// Looks up contact effects by priority: a motion-matched contact override; the climbable
        /// table while hanging off the ground; the surface override's own table; then the
        /// effect-table override or the config table for this contact type. A surface override
        /// replaces the surface type used by the later lookups even when its own table has no
        /// entry.
        /// </summary>
        public override bool TryGetSurfaceContactFX(SurfaceContactTypes contactType, SurfaceTypes surfaceType, out SurfaceContactFXConfig surfaceContactFX)
        {
            if (HasContactOverride && ShouldPlayContactOverride(contactOverride) && contactOverride.SurfaceFX)
            {
                surfaceContactFX = contactOverride.SurfaceFX;

                return true;
            }
            else if (OnClimbable && !IsOnOrNearGrounded && config.Climbable.SurfaceContactTable && config.Climbable.SurfaceContactTable.TryGetContactFX(surfaceType, out surfaceContactFX))
            {
                return true;
            }
            else if (HasSurfaceOverride)
            {
                surfaceType = surfaceOverride.GetSurfaceType();

                if (surfaceOverride.ContactTable != null && surfaceOverride.ContactTable.TryGetContactFX(surfaceType, out surfaceContactFX))
                {
                    return true;
                }
            }

            if (HasSurfaceFXTableOverride)
            {
                if (surfaceFXTableOverride.TryGetContactFX(surfaceType, out surfaceContactFX))
                {
                    return true;
                }
            }
            else
            {
                if (playerConfig.TryGetSurfaceFXTable(contactType, out SurfaceContactFXTable surfaceFXTable) && surfaceFXTable.TryGetContactFX(surfaceType, out surfaceContactFX))
                {
                    return true;
                }
            }

            surfaceContactFX = null;

            return false;
        }

        /// <summary>
        /// Effects are placed 0.02 off the surface, facing along the normal; the decal is parented
        /// to the hit collider so it moves with it. The override sound wins over the table sound,
        /// and the chosen sound also plays on the entity's channel alongside any sound the effect
        /// plays.
        /// </summary>
        private void CreateContactFX(SurfaceContactFXConfig fx, Collider collider, Vector3 point, Vector3 normal, EntitySoundChannelKey soundChannelKey, SoundParams soundParams, VFXSystem overrideFX, SoundAsset overrideSFX)
        {
            Vector3 position = point + normal * 0.02f;
            Quaternion rotation = Quaternion.LookRotation(normal, Vector3.up);

            if (fx.contactDecal)
            {
                GameObjectGenerator.Create(fx.contactDecal, position, rotation, collider.transform);
            }

            if (overrideFX)
            {
                VFXSystem surfaceFXOverride = GameObjectGenerator.Create(overrideFX, position, rotation);

                if (overrideSFX)
                {
                    surfaceFXOverride.Play(overrideSFX, soundParams);
                }
                else if (fx.contactSound)
                {
                    surfaceFXOverride.Play(fx.contactSound, soundParams);
                }
                else
                {
                    surfaceFXOverride.Play();
                }
            }
            else if (fx.contactFX)
            {
                VFXSystem surfaceFX = GameObjectGenerator.Create(fx.contactFX, position, rotation);

                if (overrideSFX)
                {
                    surfaceFX.Play(overrideSFX, soundParams);
                }
                else if (fx.contactSound)
                {
                    surfaceFX.Play(fx.contactSound, soundParams);
                }
                else
                {
                    surfaceFX.Play();
                }
            }

            if (overrideSFX)
            {
                self.Sounds.PlaySound(overrideSFX, soundChannelKey, soundParams);
            }
            else if (fx.contactSound)
            {
                self.Sounds.PlaySound(fx.contactSound, soundChannelKey, soundParams);
            }
        }

        /// <summary>
        /// An override with no motion flags always plays; otherwise it needs at least one of its
        /// flags to match current running, crouching or sneaking.
        /// </summary>
        public override bool ShouldPlayContactOverride(SurfaceContactOverride contactOverride)
        {
            bool shouldPlay = false;

            if (contactOverride.MotionFlags != SurfaceContactMotionFlags.None)
            {
                if ((contactOverride.HasMotionFlag(SurfaceContactMotionFlags.Run) && IsRunning) ||
                    (contactOverride.HasMotionFlag(SurfaceContactMotionFlags.Crouch) && IsCrouching) ||
                    (contactOverride.HasMotionFlag(SurfaceContactMotionFlags.Sneak) && IsSneaking))
                {
                    shouldPlay = true;
                }
            }
            else
            {
                shouldPlay = true;
            }

            return shouldPlay;
        }

        /// <summary>
        /// While sliding or on a steep slope, gravity of at least 85 degrees follows the downhill
        /// direction instead of straight down.
        /// </summary>
        protected override Vector3 CalculateGravityDirection()
        {
            Vector3 forward = base.CalculateGravityDirection();

            if (IsSliding || OnSteepSlope())
            {
                if (groundSlopeAngle >= slopeGravityAngle)
                {
                    forward = groundSlopeDirection;
                }
            }

            return forward;
        }

        /// <summary>
        /// Returns zero while mantling, holding a ledge or climbing. When swimming, the force is
        /// not accelerated; its vertical part rises back toward minus terminal velocity at the
        /// transition strength per second and is capped at plus terminal velocity. Otherwise
        /// gravity, scaled by the active room, is added and clamped to terminal velocity.
        /// </summary>
        protected override Vector3 ApplyGravityForce(Vector3 force, float deltaTime)
        {
            if (IsHoldingMantle || IsMantling || OnClimbable)
            {
                force = Vector3.zero;
                return force;
            }

            Vector3 gravityDirection = CalculateGravityDirection();
            float gravityAmount = CalculateGravityStrength();
            float terminalVelocity = GetTerminalVelocity();

            if (IsSwimming)
            {
                gravityAmount *= config.Water.SwimGravityModifier;
                terminalVelocity *= config.Water.SwimTerminalVelocityModifier;

                float transitionForce = config.Water.SwimGravityTransitionStrength;

                if (force.y < -terminalVelocity)
                {
                    // Example: force.y -12, terminal 3, strength 10 and dt 0.02 give -11.8.
                    force.y += transitionForce * deltaTime;
                }
                else if (force.y > terminalVelocity)
                {
                    force.y = terminalVelocity;
                }
            }
            else
            {
                if (roomListener.ActiveRoom)
                {
                    RoomConfig roomConfig = roomListener.ActiveRoom.Config;
                    gravityAmount *= roomConfig.GravityForceMultiplier;
                    terminalVelocity *= roomConfig.GravityTerminalVelocityMultiplier;
                }

                force += gravityAmount * deltaTime * gravityDirection;
                force = ApplyTerminalVelocity(force);
            }

            return force;
        }

        /// <summary>
        /// Damage is the fall beyond the minimum height times 10 times the surface modifier,
        /// floored, then scaled and rounded by the room multiplier. A 5.5 fall with a minimum of 3
        /// and modifier 1 gives 25, and a room multiplier of 1.2 makes it 30. A modifier of zero or
        /// less means no damage.
        /// </summary>
        private int CalculateFallDamage(float fallDistance, float fallDamageMod)
        {
            int damage = 0;

            if (fallDamageMod <= 0f)
            {
                return damage;
            }

            damage = Mathf.FloorToInt((fallDistance - playerConfig.Physics.FallDamageHeightMin * fallHeightMinModifier) * fallDamagePerMeter * fallDamageMod);

            if (roomListener.ActiveRoom)
            {
                damage = Mathf.RoundToInt(damage * roomListener.ActiveRoom.Config.FallDamageMultiplier);
            }

            return damage;
        }

        /// <summary>
        /// Slides only out of water on ground strictly steeper than the controller limit and below
        /// the configured maximum, unless the ground is tagged NoSlide.
        /// </summary>
        private bool ShouldSlide()
        {
            if (InWater)
            {
                return false;
            }

            if (HasGroundSurface && groundSlopeAngle > SlopeLimit && groundSlopeAngle < SlopeLimitMax)
            {
                if (groundSurface.CompareTag(noSlideKeyword))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// While sliding on ground, slide time accumulates and the loop sound starts once it passes
        /// the delay. Stopping fades the loop. Any change of state resets the step cycle, and
        /// leaving the slide resets its timer.
        /// </summary>
        public void SetSliding(bool slide, float deltaTime)
        {
            if (slide && HasGroundSurface)
            {
                slideTimer += deltaTime;

                if (!slideSoundSource.IsPlaying && slideTimer > slideSoundDelay && TryGetSurfaceContactFX(SurfaceContactTypes.Footslide, groundSurface.surfaceType, out SurfaceContactFXConfig surfaceContactFX))
                {
                    slideSoundSource.Play(surfaceContactFX.contactSound, SoundPlayPresets.LoopOnDemand);
                }
            }
            else if (IsSliding && slideSoundSource.IsPlaying)
            {
                slideSoundSource.IsLooping = false;
                slideSoundSource.Stop(waterForcePrecision);
            }

            if (IsSliding != slide)
            {
                if (!slide)
                {
                    slideTimer = 0f;
                }

                IsSliding = slide;
                stepCyclePosition = 0f;
            }
        }

        /// <summary>
        /// Run speed returns to full once the post-landing transition timer expires; run mode is
        /// changed only when the wanted state differs.
        /// </summary>
        private void UpdateRunControl(float deltaTime)
        {
            if (IsAllowedMotion(EntityMotionFlags.Run))
            {
                if (runTransitionTimer > 0f)
                {
                    runTransitionTimer -= deltaTime;
                }
                else if (runSpeedModifier < 1f)
                {
                    runSpeedModifier = 1.0f;
                }

                bool shouldRun = ShouldRun();

                if (shouldRun != IsRunning)
                {
                    SetRunMode(shouldRun);
                }
            }
        }

        /// <summary>
        /// No input is required: running is the default when on or near ground and not sneaking,
        /// crouching, wading, carrying or holding a weapon that forbids it.
        /// </summary>
        private bool ShouldRun()
        {
            if (!IsOnOrNearGrounded)
            {
                return false;
            }

            if (InSneakOrCrouch || IsWading)
            {
                return false;
            }

            if (self.Equipment.IsWeaponDrawn && !self.Equipment.CurrentWeapon.AllowRunning)
            {
                return false;
            }

            if (self.Interact.IsCarrying)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// During the transition the modifier ramps from the start value to 1. With a transition
        /// time of 0.5, 0.25 left and a start of 0.6, the factor is 0.5 and the modifier 0.8.
        /// </summary>
        public override float GetRunSpeedModifier()
        {
            float speedModifier = runSpeedModifier;

            if (runTransitionTimer > 0f)
            {
                float factor = 1f - runTransitionTimer / config.Run.TransitionTime;
                speedModifier *= Mathf.Lerp(config.Run.TransitionSpeedModifierStart, 1f, factor);
            }

            return speedModifier;
        }

        /// <summary>
        /// Sneak state changes only on or near ground or a platform, so it is frozen in the air. In
        /// hold mode with AlwaysRun off, holding the key means not sneaking.
        /// </summary>
        private void UpdateSneakControl(float deltaTime)
        {
            if (IsAllowedMotion(EntityMotionFlags.Sneak))
            {
                bool shouldSneak = IsSneaking;

                if (IsOnOrNearGrounded || OnPlatform)
                {
                    if (SettingsManager.ToggleSneak)
                    {
                        if (InputManager.WasPressed(InputActions.Sneak))
                        {
                            shouldSneak = !shouldSneak;
                        }
                    }
                    else
                    {
                        shouldSneak = InputManager.IsPressed(InputActions.Sneak);

                        if (!SettingsManager.AlwaysRun)
                        {
                            shouldSneak = !shouldSneak;
                        }
                    }

                    if (shouldSneak != IsSneaking)
                    {
                        SetSneakMode(shouldSneak);
                    }
                }
            }
        }

        private EntityPropertyResult GetAllowSneakPropertyResult()
        {
            EntityPropertyResult propertyResult = EntityPropertyResult.Default;
            propertyResult.intValue = IsAllowedMotion(EntityMotionFlags.Sneak) ? 1 : 0;

            return propertyResult;
        }

        private void SetAllowSneakPropertyValue(EntityPropertyParams propertyParams)
        {
            SetAllowSneak(propertyParams.intValue > 0 ? true : false);
        }

        /// <summary>
        /// A press first tries to grab a ledge, so a successful grab makes CanJump refuse the same
        /// press. On a climbable a jump is queued unless the grab came from the forward check on a
        /// non-rope. Holding keeps trying to mantle in the air and feeds Upward intent. Releasing
        /// before grabHoldTime drops the ledge and jumps if possible.
        /// </summary>
        private void UpdateJumpControl(float deltaTime)
        {
            if (InputManager.WasPressed(InputActions.Jump))
            {
                if (config.Mantle.Enabled)
                {
                    TryMantle(deltaTime);
                }

                if (config.Jump.Enabled && !requireJumpRelease && !IsImmobile && ((OnClimbable && (!HasForwardGrabClimbable || activeClimbable.ClimbableType == ClimbableTypeFlags.Rope)) || (!OnClimbable && CanJump())))
                {
                    doJump = true;
                }
            }
            else if (InputManager.IsPressed(InputActions.Jump))
            {
                if (!IsMantling)
                {
                    if (InNoclip || HasActiveClimbable || IsSwimming)
                    {
                        AddMotionInputFlags(EntityMotionDirectionFlags.Upward);
                        RemoveMotionInputFlags(EntityMotionDirectionFlags.Downward);
                    }

                    if (config.Mantle.Enabled && !InNoclip)
                    {
                        if (isHoldingMantle || (!IsOnOrNearGrounded && !IsUnderwater))
                        {
                            TryMantle(deltaTime);
                        }
                    }
                }
            }
            else if (InputManager.WasReleased(InputActions.Jump))
            {
                RemoveMotionInputFlags(EntityMotionDirectionFlags.Upward);

                if (config.Mantle.Enabled && !requireJumpRelease)
                {
                    if (isHoldingMantle)
                    {
                        if (!IsMantling)
                        {
                            if (mantleHoldTimer < config.mantling.grabHoldTime)
                            {
                                BreakMantle();

                                if (CanJump())
                                {
                                    doJump = true;
                                }
                            }
                        }
                    }
                    else if (!allowMantle && !IsMantling)
                    {
                        allowMantle = true;
                    }
                }

                requireJumpRelease = false;
            }
        }

        /// <summary>
        /// Guards run from cheapest to most expensive; the ceiling check casts before the final
        /// ground, platform or coyote-time test.
        /// </summary>
        private bool CanJump()
        {
            if (!IsAllowedMotion(EntityMotionFlags.Jump))
            {
                return false;
            }

            if (IsSwimming || IsSwimmingOnSurface)
            {
                return false;
            }

            if (isHoldingMantle || IsMantling)
            {
                return false;
            }

            if (OnPlatform && jumpingOnPlatform)
            {
                return false;
            }

            if (jumpInterrupted || jumpDelayTimer > 0f)
            {
                return false;
            }

            if (self.BeastForm.InTransition)
            {
                return false;
            }

            if (CheckAbove(config.Jump.CheckHeight, config.Jump.CheckLayer))
            {
                return false;
            }

            if (IsGrounded || (IsNearGrounded && !IsJumping) || OnPlatform || (InCoyoteTime && !IsJumping && !ignoreCoyoteTime))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Launch velocity is the reverse gravity direction times jump height times noclipSpeed: a
        /// height of 1.2 on flat ground gives 12 upward. On a slide or steep slope the launch
        /// points opposite the downhill direction.
        /// </summary>
        public void Jump()
        {
            AddMotionFlags(EntityMotionFlags.Jump);
            SetLastMotionFlags(EntityMotionFlags.Slide, IsSliding);

            airAxis.x = 0f;
            airAxis.y = 0f;

            gravityForce = -CalculateGravityDirection() * GetJumpHeight() * noclipSpeed;

            slideSoundSource.Stop(waterForcePrecision);

            if (self.HasComponent(EntityComponentFlags.Sound))
            {
                self.Sounds.PlaySoundCue(EntitySoundCues.Vocal_JumpStart, EntitySoundChannels.Vocal);
                self.Sounds.PlaySoundCue(EntitySoundCues.Motion_JumpStart, jumpSoundChannel);
            }

            if (self.Equipment.TryGetCurrentWeapon(out WeaponEntity weaponEntity) && !self.BeastForm.InTransition)
            {
                weaponEntity.SetQueuedAction(WeaponActions.Jump);
            }

            doJump = false;
        }

        private float GetJumpSpeed()
        {
            float jumpSpeed = config.Jump.MotionSpeed;

            if (jumpInterrupted)
            {
                jumpSpeed *= config.Jump.InterruptMotionSpeedModifier;
            }

            return jumpSpeed;
        }

        /// <summary>
        /// A non-positive configured height is returned unscaled. Crouch and limp scaling are
        /// skipped while wading; slide and carry scaling still apply.
        /// </summary>
        private float GetJumpHeight()
        {
            float motionHeight = config.Jump.MotionHeight;

            if (motionHeight > 0f)
            {
                motionHeight *= jumpHeightModifier * motionModifierData.jumpHeight;

                if (!IsWading)
                {
                    if (IsCrouching)
                    {
                        motionHeight *= config.Crouch.JumpHeightModifier;
                    }
                    else if (ShouldLimp())
                    {
                        motionHeight *= config.limping.jumpHeightMod;
                    }
                }

                if (IsSliding)
                {
                    motionHeight *= config.Slope.JumpHeightMod;
                }

                if (self.Interact.IsCarrying)
                {
                    motionHeight *= self.Interact.CarryJumpHeightMod;
                }
            }

            return motionHeight;
        }

        private float GetJumpInterruptTime()
        {
            float interruptTime = config.Jump.BunnyHopDelayTime;

            if (jumpInterrupted)
            {
                interruptTime = config.Jump.InterruptDelayTime;
            }

            return interruptTime;
        }

        private void SetupLandDamage(EntityModel m)
        {
            PlayerMobilityConfig.LandDamageTrigger[] damageTriggerData = config.Jump.LandDamageTriggers;

            landDamageTriggers = new DamageTrigger[damageTriggerData.Length];

            for (int i = 0; i < landDamageTriggers.Length; i++)
            {
                DamageTrigger damageTrigger = m.GetDamageTrigger(damageTriggerData[i].LandDamageID);

                landDamageTriggers[i] = damageTrigger;
            }
        }

        /// <summary>
        /// Arms each land-damage trigger once the fall passes its minimum time or height, and
        /// disarms it at all other times. The continue skips the disarm on the frame it is armed.
        /// </summary>
        private void UpdateLandDamage()
        {
            if (allowLandDamage && landDamageTriggers.Length > 0)
            {
                bool isFalling = IsFalling && !IsMantling;
                PlayerMobilityConfig.LandDamageTrigger[] damageTriggerData = config.Jump.LandDamageTriggers;

                for (int i = 0; i < playerConfig.Jump.LandDamageTriggers.Length; i++)
                {
                    PlayerMobilityConfig.LandDamageTrigger triggerData = damageTriggerData[i];
                    DamageTrigger damageTrigger = landDamageTriggers[i];

                    if (damageTrigger != null)
                    {
                        if (isFalling)
                        {
                            if (fallTimer > triggerData.MinFallTime || fallHeight > triggerData.MinFallHeight)
                            {
                                if (!damageTrigger.CanDamage)
                                {
                                    damageTrigger.SetDamageable(true);

                                    continue;
                                }
                            }
                        }

                        if (damageTrigger.CanDamage)
                        {
                            damageTrigger.SetDamageable(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first trigger that dealt damage during the fall produces stomp feedback; it is
        /// then reset and the loop stops.
        /// </summary>
        private void DoLandDamage(Vector3 point)
        {
            if (allowLandDamage)
            {
                PlayerMobilityConfig.LandDamageTrigger[] damageTriggerData = config.Jump.LandDamageTriggers;

                for (int i = 0; i < playerConfig.Jump.LandDamageTriggers.Length; i++)
                {
                    PlayerMobilityConfig.LandDamageTrigger triggerData = damageTriggerData[i];

                    if (landDamageTriggers[i] != null && landDamageTriggers[i].HasDamaged)
                    {
                        if (triggerData.StompViewBuck)
                        {
                            self.Camera.AddViewBuck(triggerData.StompViewBuck);
                        }

                        if (triggerData.StompFOVKick)
                        {
                            self.Camera.AddFOVKick(triggerData.StompFOVKick);
                        }

                        if (triggerData.StompFX)
                        {
                            GameObjectGenerator.Create(triggerData.StompFX, point, Quaternion.identity).Play(self.gameObject);
                        }

                        landDamageTriggers[i].Reset();

                        break;
                    }
                }
            }
        }

        private EntityPropertyResult GetAllowLandDamagePropertyResult()
        {
            EntityPropertyResult propertyResult = Entity.EntityPropertyResult.Default;
            propertyResult.intValue = allowLandDamage ? 1 : 0;

            return propertyResult;
        }

        /// <summary>
        /// Turning the property off disarms every trigger at once, so an armed trigger cannot still
        /// deal damage.
        /// </summary>
        private void SetAllowLandDamagePropertyValue(EntityPropertyParams propertyParams)
        {
            allowLandDamage = propertyParams.intValue > 0 ? true : false;

            if (!allowLandDamage)
            {
                for (int i = 0; i < playerConfig.Jump.LandDamageTriggers.Length; i++)
                {
                    DamageTrigger damageTrigger = landDamageTriggers[i];

                    if (damageTrigger != null)
                    {
                        damageTrigger.SetDamageable(false);
                    }
                }
            }
        }

        /// <summary>
        /// On ground, hold or toggle input decides crouching. Standing up is allowed only with room
        /// for CrouchHeight plus 0.25 above; otherwise crouch is applied again. On a climbable,
        /// Crouch releases it; while swimming or in noclip, holding it means Downward.
        /// </summary>
        private void UpdateCrouchControl(float deltaTime)
        {
            if (IsAllowedMotion(EntityMotionFlags.Crouch))
            {
                bool shouldCrouch = IsCrouching;

                if (IsOnOrNearGrounded && !isHoldingMantle && !IsMantling && !OnClimbable && !IsUnderwater)
                {
                    if (SettingsManager.ToggleCrouch)
                    {
                        if (InputManager.WasPressed(InputActions.Crouch))
                        {
                            shouldCrouch = !shouldCrouch;
                        }
                    }
                    else
                    {
                        shouldCrouch = InputManager.IsPressed(InputActions.Crouch);
                    }

                    if (shouldCrouch != IsCrouching)
                    {
                        if (IsCrouching && !CheckAbove(CrouchHeight + crouchCeilingDistance))
                        {
                            SetCrouchMode(false);
                        }
                        else
                        {
                            SetCrouchMode(true);
                        }
                    }
                }
                else if (OnClimbable)
                {
                    if (InputManager.WasPressed(InputActions.Crouch))
                    {
                        releaseClimbable = true;
                    }
                }
                else
                {
                    if ((InNoclip || IsSwimming) && InputManager.IsPressed(InputActions.Crouch))
                    {
                        AddMotionInputFlags(EntityMotionDirectionFlags.Downward);
                        RemoveMotionInputFlags(EntityMotionDirectionFlags.Upward);
                    }
                    else
                    {
                        RemoveMotionInputFlags(EntityMotionDirectionFlags.Downward);
                    }
                }
            }
        }

        /// <summary>
        /// True when nothing lies above within the crouch offset plus the configured check height.
        /// </summary>
        public override bool CanStand()
        {
            return !CheckAbove(config.Crouch.HeightOffset + config.Crouch.CheckHeight, config.Crouch.CheckLayer);
        }

        protected override float GetCrouchTransitionSpeed()
        {
            return config.Crouch.TransitionSpeed;
        }

        protected override float GetCrouchHeightOffset()
        {
            return config.Crouch.HeightOffset;
        }

        /// <summary>
        /// Rebuilds the controller, obstacle and hitbox from start values at the current height
        /// modifier. The full offset goes to height and half to centres, so the bottom stays put:
        /// height 2, centre 1 and offset -0.8 give height 1.2 and centre 0.6. The camera follows
        /// the full offset, and the event is raised afterwards.
        /// </summary>
        protected override void ApplyCrouch(bool value, float speed, bool playFX)
        {
            if (!IsAllowedMotion(EntityMotionFlags.Crouch))
            {
                value = false;
            }

            float offsetY = 0f;
            float heightMod = GetControllerHeightModifier();
            float controllerBaseHeight = charControllerStartHeight * heightMod;
            float obstacleHeight = navObstacleStartHeight * heightMod;

            Vector3 modelCenter = Vector3.zero;
            Vector3 controllerBaseCenter = new Vector3(charControllerStartCenter.x, charControllerStartCenter.y * heightMod, charControllerStartCenter.z);
            Vector3 obstacleCenter = new Vector3(navObstacleStartCenter.x, navObstacleStartCenter.y * heightMod, navObstacleStartCenter.z);
            EntitySoundCue soundCue = EntitySoundCue.Empty;

            Vector3 meshOffset = Vector3.zero;

            if (value)
            {
                offsetY = GetCrouchHeightOffset() * crouchHeightMod * heightMod;

                modelCenter.y += offsetY;
                meshOffset.y += offsetY * 0.5f;

                controllerBaseHeight += offsetY;
                controllerBaseCenter.y += offsetY * 0.5f;

                obstacleHeight += offsetY;
                obstacleCenter.y += offsetY * 0.5f;

                soundCue = EntitySoundCues.Motion_Crouch;
            }
            else
            {
                soundCue = EntitySoundCues.Motion_Uncrouch;
            }

            charController.center = controllerBaseCenter;
            charController.height = controllerBaseHeight;

            navObstacle.center = obstacleCenter;
            navObstacle.height = obstacleHeight;

            pModelTorso.SetCenterOffset(modelCenter);

            if (self.HasModel && self.Model.TryGetHitbox(0, out EntityHitbox hitbox))
            {
                hitbox.SetHeightOffset(offsetY);
                hitbox.SetCenterOffset(meshOffset);
            }

            if (speed > 0f)
            {
                cameraController.SetPositionOffset(modelCenter, speed);
            }
            else
            {
                cameraController.SetPositionOffset(modelCenter);
            }

            PhysicsManager.SetSyncTransform(true);

            if (playFX)
            {
                self.Sounds.PlaySoundCue(soundCue, crouchSoundChannel);
            }

            OnCrouch?.Invoke(IsCrouching, speed == 0.0f);
        }

        /// <summary>
        /// While holding a ledge, hold time builds until grabHoldTime starts the mantle at stage 0.
        /// Otherwise a detected ledge starts a hold: gravity is cleared and cancelMovement stops
        /// input for the next movement update.
        /// </summary>
        private void TryMantle(float deltaTime)
        {
            if (IsImmobile)
            {
                return;
            }

            if (IsMantling)
            {
                return;
            }

            if (self.Interact.IsCarrying)
            {
                return;
            }

            if (!self.Equipment.CanInterruptWeapon())
            {
                return;
            }

            if (isHoldingMantle)
            {
                mantleHoldTimer += deltaTime;

                if (mantleHoldTimer >= config.mantling.grabHoldTime)
                {
                    // Crouching when the climb starts keeps the player crouched at the top;
                    // swimming never counts.
                    mantleCrouch = IsCrouching && !IsSwimming;

                    AddMotionFlags(EntityMotionFlags.Mantle);
                    isHoldingMantle = false;
                    RemoveMotionFlags(EntityMotionFlags.Jump);
                    mantleState = 0;
                }
            }
            else if (allowMantle && CheckMantle())
            {
                isHoldingMantle = true;
                mantleHoldTimer = 0f;
                allowMantle = false;

                ClearGravityForce();

                cancelMovement = true;

                self.Sounds.PlaySoundCue(EntitySoundCues.Motion_MantleGrab, mantleSoundChannel);
            }
        }

        /// <summary>
        /// Runs up to five casts, and the first failure rejects the ledge. The forward capsule
        /// finds a wall face; an upward sphere needs head room; a downward sphere from head height
        /// finds the ledge top; a capsule at ledge height needs a clear path; and a ray up from the
        /// ledge needs standing room. Motion height is crouch height whenever crouching is allowed.
        /// </summary>
        private bool CheckMantle()
        {
            float radius = charController.radius;
            float controllerHeight = charController.height;
            float motionHeight = IsAllowedMotion(EntityMotionFlags.Crouch) ? CrouchHeight : Height;
            float castDistance = 1.0f;
            Vector3 castOffset = Vector3.zero;
            Vector3 charCenter = charController.center;
            Vector3 castStart;
            Vector3 castEnd;
            RaycastHit castHit;
            LayerMask castLayer = config.mantling.mantleLayer;

            // Forward check first
            castDistance = config.mantling.castForwardDistance;
            castOffset = config.mantling.castForwardOffset;
            castStart = tr.position + charCenter + castOffset + Vector3.up * (-controllerHeight * 0.5f); // set to the bottom of the controller instead of the center
            castEnd = castStart + Vector3.up * controllerHeight;

            Collider mantleCollider;

            if (UnityEngine.Physics.CapsuleCast(castStart, castEnd, radius + config.mantling.castRadiusOffset, tr.forward, out castHit, castDistance, castLayer))
            {
                mantleCollider = castHit.collider;

                // Thrown or airborne physics entities cannot be mantled, and wall faces angled
                // more than the configured maximum from the facing direction are refused.
                if (mantleCollider.CompareTag(noMantleKeyword))
                {
                    return false;
                }

                if (ColliderExtensions.TryFindEntity(mantleCollider, out EntityBehaviour entityBehaviour) && entityBehaviour.TryGetComponent(out mantlePhysics))
                {
                    if (mantlePhysics.WasThrown || !mantlePhysics.IsGrounded)
                    {
                        return false;
                    }
                }

                float castAngle = Vector3.Angle(tr.forward, -castHit.normal);

                if (castAngle > config.mantling.castForwardAngleMax)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // Up check
            castDistance = config.mantling.castUpDistance;
            castOffset = config.mantling.castUpOffset;

            bool upClear = !PhysicsHelper.SphereCast(tr.position + charCenter + Vector3.up * (controllerHeight * 0.5f - radius), radius, Vector3.up, castDistance, castLayer);

            if (!upClear)
            {
                return false;
            }

            // Down check
            castDistance = config.mantling.castDownDistance;
            castOffset = config.mantling.castDownOffset;

            // castHit is replaced by the ledge-top hit, which the level and room checks and the
            // stored mantle point use.
            if (!UnityEngine.Physics.SphereCast(new Vector3(castHit.point.x, tr.position.y + charCenter.y + controllerHeight * 0.5f + castOffset.y, castHit.point.z), radius, Vector3.down, out castHit, castDistance, castLayer))
            {
                return false;
            }

            // Level check
            castOffset = config.mantling.landCastOffset;
            castStart = new Vector3(tr.position.x, castHit.point.y, tr.position.z) + charCenter + castOffset + Vector3.up * (-controllerHeight * 0.5f + radius);
            castEnd = castStart + Vector3.up * Mathf.Max(0f, motionHeight - (2f * radius + config.mantling.castRadiusOffset));
            castDistance = Vector3.Distance(new Vector3(tr.position.x, castHit.point.y, tr.position.z), castHit.point) + config.mantling.landCastDistance;

            if (UnityEngine.Physics.CapsuleCast(castStart, castEnd, radius, tr.forward, castDistance, castLayer))
            {
                return false;
            }

            // Crouch check
            Vector3 rayStart = castHit.point;

            castDistance = pModelBody.HeightBase - motionHeight;
            castDistance += config.mantling.crouchCastDistance;

            if (UnityEngine.Physics.Raycast(rayStart, Vector3.up, castDistance, (int)config.mantling.mantleLayer))
            {
                return false;
            }

            // The point is stored relative to the collider so UpdateMantling can follow it if it
            // moves.
            mantleCol = mantleCollider;
            mantlePoint = castHit.point;
            mantlePointOffset = mantlePoint - mantleCol.transform.position;

            return true;
        }

        /// <summary>
        /// Drives the mantle state machine. Stage 0 disables the model's physics, freezes a physics
        /// ledge and aims one body radius above the ledge. Stage 1 rises until the camera passes
        /// that height; stage 2 moves forward until within 0.1 or the camera ray meets the ledge;
        /// stage 3 lifts until the feet clear the ledge. Any stage over the time limit breaks the
        /// mantle.
        /// </summary>
        private void UpdateMantling(float deltaTime)
        {
            if (mantleCol == null)
            {
                BreakMantle();

                return;
            }

            GameObject mantleColliderObj = mantleCol.gameObject;

            if (mantleColliderObj.TryFindEntity(out EntityBehaviour entityBehaviour))
            {
                mantleColliderObj = entityBehaviour.gameObject;
            }

            if (mantleColliderObj.TryGetComponent(out PhysicsBehaviour physicsBehaviour))
            {
                if (physicsBehaviour.IsCarried)
                {
                    BreakMantle();

                    return;
                }

                // The cooldown is restarted every frame of the mantle while the ledge is a physics
                // object.
                physicsBehaviour.StartMantleCarryCooldown();
            }

            float modelRadius = pModelBody.Radius;
            float modelHeight = pModelBody.Height;
            Vector3 modelCenter = tr.position + pModelBody.LocalCenter;

            Vector3 whipOrigin;
            Vector3 cameraPosition = cameraTr.position;

            mantleTimer += deltaTime;
            mantleStageTimer += deltaTime;

            switch (mantleState)
            {
                case 0:
                    self.Model.SetPhysicsCollidable(false);
                    self.Model.ClearPhysicsTracking(PhysicsTrackFlags.Set);
                    self.Model.ClearTerritory();
                    self.Model.ClearVisibilityVolumes();

                    OnPhysicsDisabled?.Invoke(gameObject);

                    IsGrounded = false;
                    WasGrounded = false;

                    if (mantleCol.TryGetComponent(out PhysicsBehaviour physicsObject))
                    {
                        mantlePhysObj = physicsObject;
                        mantlePhysObj.SetKinematic(true);
                    }

                    mantleTarget = new Vector3(tr.position.x, mantlePoint.y + pModelBody.Radius, tr.position.z);
                    mantleTargetOffset = mantleTarget - mantleCol.transform.position;
                    mantleSpeedMod = config.mantling.climbUpSpeed;

                    mantleState++;
                    mantleStageTimer = 0f;
                    mantleStateFrameCount = 0;

                    OnMantleStart?.Invoke();
                    lastMantleColliderPos = mantleCol.transform.position;

                    break;
                case 1:
                    mantleTarget = mantleCol.transform.position + mantleTargetOffset;
                    mantlePoint = mantleCol.transform.position + mantlePointOffset;
                    mantleDirection = (mantleTarget - tr.position).normalized;

                    if (cameraPosition.y >= mantleTarget.y)
                    {
                        mantleTarget = mantlePoint + new Vector3(tr.forward.x, 0f, tr.forward.z) * pModelBody.Radius;
                        mantleTargetOffset = mantleTarget - mantleCol.transform.position;
                        mantleSpeedMod = config.mantling.climbForwardSpeed;
                        mantleStageTimer = 0f;
                        mantleState++;
                        mantleStateFrameCount = 0;

                        pModelBody.ClearClimbableTouch();
                    }
                    else
                    {
                        whipOrigin = tr.position;

                        float whipCheckHeight = CrouchHeight + crouchCeilingDistance;

                        // A ceiling within crouch height above the feet during the rise breaks the
                        // mantle.
                        if (UnityEngine.Physics.Raycast(whipOrigin, Vector3.up, whipCheckHeight, (int)config.mantling.mantleLayer))
                        {
                            BreakMantle();

                            return;
                        }
                    }

                    break;
                case 2:
                    mantleTarget = mantleCol.transform.position + mantleTargetOffset;
                    mantlePoint = mantleCol.transform.position + mantlePointOffset;
                    Vector3 climbPosition = new Vector3(tr.position.x, mantleTarget.y, tr.position.z);

                    mantleDirection = (mantleTarget - climbPosition).normalized;

                    float dist = Vector3.Distance(climbPosition, mantleTarget);

                    if (dist < 0.1f || UnityEngine.Physics.Raycast(cameraPosition, mantleDirection, modelRadius + 0.1f, (int)config.mantling.mantleLayer))
                    {
                        Vector3 mantleHangPoint = new Vector3(tr.position.x, mantlePoint.y, tr.position.z);
                        Vector3 mantleEndPoint = mantleHangPoint + Vector3.up * modelHeight;

                        self.Sounds.PlaySoundCue(EntitySoundCues.Motion_MantleLift, mantleSoundChannel);

                        mantleTarget = mantleHangPoint;
                        mantleTargetOffset = mantleHangPoint - mantleCol.transform.position;
                        mantleStageTimer = 0f;
                        mantleSpeedMod = config.mantling.standUpSpeed;
                        mantleState++;
                        mantleStateFrameCount = 0;
                    }
                    else
                    {
                        mantleStateFrameCount++;
                    }

                    break;
                case 3:
                    mantlePoint = mantleCol.transform.position + mantlePointOffset;
                    mantleDirection = Vector3.up;

                    // On the first frame of the last stage, crouch is chosen once: kept from the
                    // start, or forced when a standing controller would not fit above the ledge.
                    if (mantleStateFrameCount == 0)
                    {
                        float controllerHeightModifier = GetControllerHeightModifier();
                        float controllerBaseHeight = charControllerStartHeight * controllerHeightModifier;
                        bool shouldCrouch = mantleCrouch || CheckAbove(mantlePoint + new Vector3(0.0f, charController.skinWidth, 0.0f), controllerBaseHeight + crouchCeilingDistance);

                        SetCrouchMode(shouldCrouch, config.mantling.crouchTransitionSpeed);
                    }

                    if (tr.position.y > mantlePoint.y + charController.skinWidth)
                    {
                        BreakMantle();
                    }
                    else
                    {
                        mantleStateFrameCount++;
                    }

                    OnMantleEnd?.Invoke();

                    break;
            }

            if (mantleStageTimer > mantleStageCancelTime)
            {
                BreakMantle();
            }
        }

        /// <summary>
        /// A running mantle restores physics, unfreezes the ledge object and clears fall height so
        /// finishing is not a landing; the step cycle is primed at 0.75 so the first step sound
        /// comes early. A mere hold is dropped with re-grabbing and coyote jumps disabled until
        /// landing or release.
        /// </summary>
        private void BreakMantle()
        {
            if (IsMantling)
            {
                RemoveMotionFlags(EntityMotionFlags.Mantle);

                if (mantlePhysObj)
                {
                    mantlePhysObj.SetKinematic(false);
                    mantlePhysObj = null;
                }

                mantleCol = null;
                mantleDirection = Vector3.zero;
                mantleTimer = 0f;
                mantleStageTimer = 0f;
                mantleStateFrameCount = 0;
                stepCyclePosition = 0.75f;
                fallHeight = 0f;

                self.Model.SetPhysicsCollidable(true);
                RemoveMotionFlags(EntityMotionFlags.Jump);

                mantleCrouch = false;
            }
            else if (isHoldingMantle)
            {
                isHoldingMantle = false;
                mantleHoldTimer = 0f;
                allowMantle = false;
                ignoreCoyoteTime = true;
            }
        }

        public bool TryGetActivePlatform(out PhysicsParenter platform)
        {
            if (activePlatform)
            {
                platform = activePlatform;

                return true;
            }

            platform = null;

            return false;
        }

        /// <summary>
        /// Finds a parenter for a Platform-layer collider on itself, a parent or its rigidbody, or
        /// for a physics object that is riding one. Switching platforms untouches the old one;
        /// finding nothing releases the current one.
        /// </summary>
        public bool FindMovingPlatform(Collider collider)
        {
            bool found = false;

            if (collider != null)
            {
                PhysicsParenter physicsParenter = null;

                if (LayerHelper.IsLayer(collider.gameObject, LayerTypes.Platform) &&
                (collider.TryGetComponent(out physicsParenter) || ColliderExtensions.TryGetComponentInParent(collider, out physicsParenter) || (collider.attachedRigidbody != null && collider.attachedRigidbody.TryGetComponent(out physicsParenter))))
                {
                    found = true;
                }
                else if (collider.TryGetComponent(out PhysicsBehaviour physicsBehaviour) || ColliderExtensions.TryGetComponentInParent(collider, out physicsBehaviour))
                {
                    if (physicsBehaviour.OnMovingObject && physicsBehaviour.ActivePhysicsParenter)
                    {
                        found = true;
                        physicsParenter = physicsBehaviour.ActivePhysicsParenter;
                    }
                }

                if (found)
                {
                    if (activePlatform && physicsParenter != activePlatform)
                    {
                        activePlatform.SetPlayerTouching(self, false);
                        lastMovingPlatformPos = activePlatform.transform.position;
                    }

                    physicsParenter.SetPlayerTouching(self, true);
                    activePlatform = physicsParenter;
                }
            }

            if (!found && activePlatform)
            {
                activePlatform.SetPlayerTouching(self, false);
                activePlatform = null;
            }

            return found;
        }

        private bool ShouldLimp()
        {
            if (isLimping)
            {
                return true;
            }

            if (self.Interact.IsCarrying && self.Interact.CarryLimp)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starting to limp refills the limp sound count; stopping keeps it as is.
        /// </summary>
        public void SetLimping(bool limping)
        {
            if (!isLimping && limping)
            {
                limpSoundCount = config.limping.limpSoundCount;
            }

            isLimping = limping;
        }

        /// <summary>
        /// Left takes precedence when both lean keys are held; left is +1 and right is -1.
        /// </summary>
        private void UpdateLeanControl(float deltaTime)
        {
            if (IsAllowedMotion(EntityMotionFlags.Lean) && CanLean())
            {
                if (InputManager.IsPressed(InputActions.LeanLeft))
                {
                    leanDirection = 1f;
                }
                else if (InputManager.IsPressed(InputActions.LeanRight))
                {
                    leanDirection = -1f;
                }
                else
                {
                    leanDirection = 0f;
                }

                SetLeaning(leanDirection);
            }
        }

        private bool CanLean()
        {
            if (!IsOnOrNearGrounded || IsSwimming || OnClimbable || isHoldingMantle || IsMantling)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A lean ray from the camera shortens the lean to any blocking hit. Tilt is Lerp(-tilt,
        /// tilt, axis), and Lerp clamps the axis, so -1 gives -tilt and +1 gives +tilt. A blocking
        /// door owner or eavesdrop-capable sound blocker is recorded; leaving the lean clears it.
        /// Either change triggers a sound propagation update.
        /// </summary>
        public void SetLeaning(float axis)
        {
            float targetY = 0f;
            float targetX = 0f;
            float tilt = config.Lean.TiltAngle;
            float distance = config.Lean.TiltDistance;
            float speed = config.Lean.TiltSpeed;
            Vector3 direction = Vector3.zero;

            bool eavesdropChange = false;
            bool forceResetCameraRotation = isLeaning;
            bool leanBlocked = false;
            bool canEavesdrop = config.Lean.AllowEavesdrop;

            if (axis != 0f)
            {
                direction = (axis < 0f ? Vector3.right : -Vector3.right);
                RaycastHit leanHit = cameraController.GetCameraBlockHit(direction, distance, LeanBlockLayer);

                if (leanHit.collider)
                {
                    distance = leanHit.distance;
                    leanBlocked = true;
                }

                targetX = distance * direction.x;
                targetY = Mathf.Lerp(-tilt, tilt, axis);

                if (canEavesdrop)
                {
                    if (leanHit.collider)
                    {
                        if (leanHit.collider.TryGetComponent(out doorBlocker) && doorBlocker.Owner)
                        {
                            doorBlocker.Owner.SetLeaning(self.gameObject, this);
                            eavesdropChange = true;
                        }
                        else if (TryFindSoundBlocker(leanHit.collider, out SoundBlocker soundBlocker))
                        {
                            eavesdropBlocker = soundBlocker;
                            eavesdropChange = true;
                            isEavesdropping = true;
                        }
                    }
                }
            }
            else if (forceResetCameraRotation)
            {
                if (canEavesdrop)
                {
                    if (eavesdropBlocker)
                    {
                        eavesdropBlocker = null;
                        eavesdropChange = true;
                        isEavesdropping = false;
                    }
                }

                if (doorBlocker && doorBlocker.Owner)
                {
                    doorBlocker.Owner.SetLeaning(self.gameObject, false);
                    doorBlocker = null;
                    eavesdropChange = true;
                }
            }

            cameraController.SetLeanAmount(direction, targetX, targetY, speed, leanBlocked);

            if (axis == 0f)
            {
                isLeaning = false;
            }
            else
            {
                isLeaning = true;
            }

            if (eavesdropChange)
            {
                SoundManager.UpdatePropagation();
            }
        }

        /// <summary>
        /// Breakable entities supply their blocker directly; other entities must carry a
        /// SoundBlocker component. Only blockers that allow eavesdropping count.
        /// </summary>
        private bool TryFindSoundBlocker(Collider collider, out SoundBlocker soundBlocker)
        {
            if (ColliderExtensions.TryFindEntity(collider, out EntityBehaviour entityBehaviour))
            {
                soundBlocker = null;

                if (entityBehaviour is BreakableEntity breakable)
                {
                    soundBlocker = breakable.SoundBlocker;
                }
                else
                {
                    soundBlocker = entityBehaviour.GetComponent<SoundBlocker>();
                }

                if (soundBlocker && soundBlocker.canEavesdrop)
                {
                    return true;
                }
            }

            soundBlocker = null;

            return false;
        }

        /// <summary>
        /// Ticks the climbable timers, refreshes the active climbable, then either decides whether
        /// to let go or whether to grab. Letting go happens on deactivation, jump, crouch release,
        /// a top jump dismount, pulling back while grounded, or pushing forward on ground while
        /// facing away from a ladder. A jump-off counts as a jump only when airborne.
        /// </summary>
        private void UpdateClimbableControl(float deltaTime)
        {
            if (climbableCatchTimer > 0f)
            {
                climbableCatchTimer -= deltaTime;
            }

            if (climbableReentryTimer > 0f)
            {
                climbableReentryTimer -= deltaTime;

                if (climbableReentryTimer <= 0f && !IsGrounded)
                {
                    FindOverlapClimbables();
                }
            }

            if (TryFindClimbable(out ClimbableEntity climbable))
            {
                SetActiveClimbable(climbable);
            }
            else if (HasActiveClimbable)
            {
                ClearActiveClimbable();
            }

            if (OnClimbable)
            {
                bool reset = false;
                bool doJumpOff = false;
                onClimbableTimer += deltaTime;

                if (HasActiveClimbable)
                {
                    int pitchDirMod = cameraController.CameraPitch <= config.Climbable.PitchDirectionThreshold ? 1 : -1;
                    // Positive when the input climbs toward the climbable's top for the current
                    // pitch direction.
                    float climbDirMod = activeClimbable.GetClimbOrientation(pitchDirMod).y * moveInput.y;
                    bool isRope = activeClimbable.ClimbableType == ClimbableTypeFlags.Rope;

                    if (!activeClimbable.gameObject.activeInHierarchy)
                    {
                        reset = true;
                    }
                    else if (doJump || releaseClimbable)
                    {
                        if (isRope)
                        {
                            activeRope.ApplyCollisionIgnoreTime();

                            if (doJump)
                            {
                                // Jumping off a rope pushes it backward relative to the player's
                                // facing.
                                activeRope.AddForceAtPosition(self.position, -self.Transform.forward);
                            }
                        }

                        if (doJump)
                        {
                            doJumpOff = true;
                            doJump = false;
                        }

                        releaseClimbable = false;
                        reset = true;

                        climbableCatchTimer = ladderCatchDelay;
                        climbableReentryTimer = climbableReentryDelay;
                    }
                    else if (!HasForwardGrabClimbable && climbDirMod > 0f && !pModelLegs.OnClimbable && !isRope && onClimbableTimer > climbableDismountDelay && activeClimbable.IsAJumpDismount)
                    {
                        reset = true;
                        isSilentLanding = true;
                        doJumpOff = true;

                        climbableCatchTimer = ladderCatchDelay;
                        climbableReentryTimer = climbableReentryDelay;
                    }
                    else
                    {
                        bool climbDismount = false;

                        if (HasForwardGrabClimbable)
                        {
                            if (moveInput.y < 0f)
                            {
                                climbDismount = true;
                            }
                        }
                        else
                        {
                            climbDismount = moveInput.y < 0f;
                        }

                        if (IsOnOrNearGrounded && climbDismount)
                        {
                            reset = true;
                            climbableReentryTimer = climbableReentryDelay;
                        }

                        if (!reset && activeClimbable.ClimbableType == ClimbableTypeFlags.Ladder && moveInput.y > 0f && (IsNearGrounded || IsGrounded || IsUnderwater))
                        {
                            Vector3 cameraForward = cameraController.CameraForward;
                            Vector3 climbDir = activeClimbable.Position - cameraController.CameraPosition;
                            cameraForward.y = 0f;
                            climbDir.y = 0f;

                            // The horizontal camera direction pointing away from the ladder means
                            // the player is walking off it.
                            if (Vector3.Dot(cameraForward, climbDir) < 0f)
                            {
                                reset = true;
                                stepCyclePosition = 0.25f;
                            }
                        }
                    }
                }
                else
                {
                    reset = true;
                }

                if (reset)
                {
                    if (!IsSwimming)
                    {
                        SetMotionFlags(EntityMotionFlags.Jump, !IsGrounded && doJumpOff);

                        SetCrouchMode(false);

                        // Leaving by jump uses the configured exit gravity; any other exit starts
                        // with no vertical force.
                        gravityForce = -CalculateGravityDirection() * (IsJumping ? config.ladders.exitGravity : 0f);
                    }

                    inputDirectionFlags = EntityMotionDirectionFlags.None;
                    activeRope = null;
                    OnClimbable = false;
                    onClimbableTimer = 0;

                    pModelBody.ClearClimbableTouch();
                    pModelTorso.ClearClimbableTouch();
                    pModelLegs.ClearClimbableTouch();

                    charController.radius = charControllerStartRadius;

                    return;
                }
            }
            else
            {
                bool grabbable = false;

                if (HasForwardGrabClimbable)
                {
                    grabbable = true;
                }
                else if (HasCaughtClimbable)
                {
                    airAxis.x = 0f;
                    airAxis.y = 0f;
                    grabbable = true;
                }

                if (grabbable)
                {
                    if (IsCrouching && !IsSwimming)
                    {
                        SetCrouchMode(false);
                    }

                    stepCyclePosition = 0f;

                    ClearGravityForce();

                    OnClimbable = true;

                    if (activeClimbable.ClimbableType == ClimbableTypeFlags.Rope && IsJumping)
                    {
                        // Landing on a rope mid-jump gives it a small random swing of up to 0.25
                        // on x and z.
                        Vector3 swingForce = new Vector3(UnityEngine.Random.Range(0f, 0.25f), 0f, UnityEngine.Random.Range(0f, 0.25f));

                        activeRope.AddForceAtPosition(self.position, swingForce);
                    }
                }
            }
        }

        private void FindOverlapClimbables()
        {
            pModelBody.FindOverlapClimbables();
            pModelTorso.FindOverlapClimbables();
            pModelLegs.FindOverlapClimbables();
        }

        /// <summary>
        /// Checks by priority: a forward grab from the camera, body contact while already climbing,
        /// then an airborne torso catch after the catch delay. Carrying, mantling, leaning, noclip
        /// or a running reentry delay find nothing and clear all three flags.
        /// </summary>
        private bool TryFindClimbable(out ClimbableEntity climbable)
        {
            bool found = false;

            HasForwardGrabClimbable = false;
            IsTouchingClimbable = false;
            HasCaughtClimbable = false;

            if (climbableReentryTimer > 0f || self.Interact.IsCarrying || IsMantling || IsLeaning || InNoclip)
            {
                climbable = null;

                return false;
            }

            if (TryGetForwardGrabClimbable(out ClimbableEntity climbableResult))
            {
                HasForwardGrabClimbable = true;
                climbable = climbableResult;
                found = true;
            }
            else if (OnClimbable && pModelBody.TryGetActiveClimbable(out climbableResult))
            {
                climbable = climbableResult;
                found = true;
                IsTouchingClimbable = true;
            }
            else if (!HasForwardGrabClimbable && !IsTouchingClimbable && climbableCatchTimer <= 0f && !IsOnOrNearGrounded && pModelTorso.TryGetActiveClimbable(out climbableResult))
            {
                climbable = climbableResult;
                found = true;
                HasCaughtClimbable = true;
            }
            else
            {
                climbable = null;
            }

            return found;
        }

        /// <summary>
        /// The first climbable collider in the buffer filled by the sphere cast wins.
        /// </summary>
        private bool TryGetForwardGrabClimbable(out ClimbableEntity climbable)
        {
            Vector3 cameraPosition = cameraController.CameraPosition;
            Vector3 cameraForward = cameraController.CameraForward;
            float grabCheckRange = config.Climbable.GrabCheckRange;
            float grabCheckWidth = config.Climbable.GrabCheckWidth;
            LayerMask climbLayer = config.Climbable.GrabCheckLayer;

            int hitCount = UnityEngine.Physics.SphereCastNonAlloc(cameraPosition, grabCheckWidth, cameraForward, ReusableArrayHolder.RaycastHits, grabCheckRange, climbLayer, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = ReusableArrayHolder.RaycastHits[i];

                if (TryFindClimbable(hit.collider, out climbable))
                {
                    return true;
                }
            }

            climbable = null;

            return false;
        }

        private bool TryFindClimbable(Collider collider, out ClimbableEntity climbable)
        {
            if (collider.TryGetComponent(out ClimbableCollider climbableCollider) && climbableCollider.HasOwner)
            {
                climbable = climbableCollider.Owner;

                return true;
            }

            climbable = null;

            return false;
        }

        /// <summary>
        /// Ropes also register a physics parenter so the rope's own movement is excluded from step
        /// distance.
        /// </summary>
        private void SetActiveClimbable(ClimbableEntity climbable)
        {
            activeClimbable = climbable;

            if (activeClimbable.ClimbableType == ClimbableTypeFlags.Rope)
            {
                activeRope = climbable as ClimbableRope;

                if (activeRope.TryGetPhysicParenter(out PhysicsParenter physicsParenter))
                {
                    activeRopeParenter = physicsParenter;
                    activeRopeParenter.SetPlayerTouching(self, true);
                    lastMovingRopePos = activeRopeParenter.transform.position;
                }
            }

            HasActiveClimbable = true;
        }

        private void ClearActiveClimbable()
        {
            activeClimbable = null;
            activeRope = null;
            HasActiveClimbable = false;

            if (activeRopeParenter)
            {
                activeRopeParenter.SetPlayerTouching(self, false);
                activeRopeParenter = null;
            }
        }

        private float GetClimbCycleSpeedModifier()
        {
            return config.Climbable.GetStepCycleSpeedModifier(activeClimbable.ClimbableType);
        }

        /// <summary>
        /// The cycle advances by vertical distance times step frequency. At 1 or more it nudges a
        /// rope and plays the climb sound, then resets to 0 rather than keeping the remainder.
        /// </summary>
        private void UpdateClimbCycle(float distance)
        {
            stepCyclePosition += distance * config.ladders.stepFrequency;

            if (stepCyclePosition >= 1f)
            {
                if (activeRope)
                {
                    Vector3 ropeSwingForce = new Vector3(UnityEngine.Random.Range(0f, 0.25f), 0f, UnityEngine.Random.Range(0f, 0.25f));
                    activeRope.AddForceAtPosition(self.position, ropeSwingForce);
                }

                if (OnClimbable)
                {
                    SurfaceTypes surfaceType = activeClimbable.GetClimbableSurfaceType();

                    float volumeMod = config.ladders.stepVolumeMod;
                    float rangeMod = config.ladders.stepRangeMod;

                    stepSoundParams = SoundParams.Default;
                    stepSoundParams.surfaceType = surfaceType;
                    stepSoundParams.volumeMod = volumeMod;
                    stepSoundParams.rangeMod = rangeMod;

                    if (config.ladders.climbFXTable && config.ladders.climbFXTable.TryGetContactFX(surfaceType, out SurfaceContactFXConfig surfaceFX))
                    {
                        self.Sounds.PlaySound(surfaceFX.contactSound, climbSoundChannel, stepSoundParams);
                    }
                }

                stepCyclePosition = 0f;
            }
        }

        /// <summary>
        /// Public forced release; also blocks catching the climbable again for the catch delay.
        /// </summary>
        public void ReleaseClimbable()
        {
            if (!IsSwimming)
            {
                SetCrouchMode(false);
            }

            inputDirectionFlags = EntityMotionDirectionFlags.None;
            activeRope = null;
            HasCaughtClimbable = false;
            OnClimbable = false;
            onClimbableTimer = 0f;

            ClearActiveClimbable();

            pModelBody.ClearClimbableTouch();
            pModelTorso.ClearClimbableTouch();
            pModelLegs.ClearClimbableTouch();

            climbableCatchTimer = ladderCatchDelay;
        }

        public Vector3 GetRopeAnchorPoint() => ropeAnchorPoint;

        /// <summary>
        /// Rebuilds water flags each frame from the listeners: Touch from body or feet, Underwater
        /// from the head, Swim from the torso, Wade from the feet while grounded or jumping. Swim
        /// and wade need the player alive and not climbing or mantling. Only changes trigger enter
        /// and exit sounds, swim mode and underwater callbacks.
        /// </summary>
        private void HandleWaterControl(float deltaTime)
        {
            EntityMobilityWaterFlags lastWaterFlags = waterFlags;
            waterFlags = EntityMobilityWaterFlags.None;

            if ((pModelBody.InWater && pModelBody.TryGetActiveWater(out activeWater)) ||
                (pModelFeet.InWater && pModelFeet.TryGetActiveWater(out activeWater)))
            {
                waterFlags |= EntityMobilityWaterFlags.Touch;

                if (pModelHead.InWater && pModelHead.TryGetActiveWater(out Water underwaterWater))
                {
                    waterFlags |= EntityMobilityWaterFlags.Underwater;
                }
                else
                {
                    underwaterWater = activeWater;
                }

                if (self.Health.IsAlive)
                {
                    if (pModelTorso.InWater)
                    {
                        if (!IsMantling && !OnClimbable)
                        {
                            waterFlags |= EntityMobilityWaterFlags.Swim;
                        }
                    }
                    else if (pModelFeet.InWater && (IsGrounded || IsJumping) && !OnClimbable && !IsMantling)
                    {
                        waterFlags |= EntityMobilityWaterFlags.Wade;
                    }
                }
            }

            if (waterFlags != lastWaterFlags)
            {
                if (HasWaterFlags(EntityMobilityWaterFlags.Touch))
                {
                    if ((lastWaterFlags & EntityMobilityWaterFlags.Touch) == EntityMobilityWaterFlags.None && self.HasComponent(EntityComponentFlags.Sound))
                    {
                        self.Sounds.PlaySoundCue(EntitySoundCues.Motion_WaterBodyEnter, waterBodySoundChannel);
                    }

                    if (HasWaterFlags(EntityMobilityWaterFlags.Underwater) && (lastWaterFlags & EntityMobilityWaterFlags.Underwater) == EntityMobilityWaterFlags.None)
                    {
                        OnEnterUnderwater(activeWater);
                    }
                }
                else
                {
                    if ((lastWaterFlags & EntityMobilityWaterFlags.Touch) != EntityMobilityWaterFlags.None && self.HasComponent(EntityComponentFlags.Sound))
                    {
                        self.Sounds.PlaySoundCue(EntitySoundCues.Motion_WaterBodyExit, waterBodySoundChannel);
                    }
                }

                if (HasWaterFlags(EntityMobilityWaterFlags.Swim))
                {
                    if (!HasMotionFlags(EntityMotionFlags.Swim))
                    {
                        SetSwimMode(true);
                    }
                }
                else
                {
                    if (HasMotionFlags(EntityMotionFlags.Swim))
                    {
                        SetSwimMode(false);
                    }
                }

                if (!HasWaterFlags(EntityMobilityWaterFlags.Underwater) && (lastWaterFlags & EntityMobilityWaterFlags.Underwater) != EntityMobilityWaterFlags.None)
                {
                    OnExitUnderwater(activeWater);
                }
            }
        }

        protected override float GetSwimControllerHeightOffset()
        {
            return config.Water.SwimControllerHeightOffset;
        }

        /// <summary>
        /// Rebuilds the controller and obstacle from the unscaled start values and adds the swim
        /// offset, full to heights and half to centres. With value false the base shapes are
        /// restored. The camera, torso and hitbox follow the same offset.
        /// </summary>
        protected override void ApplySwim(bool value)
        {
            float offsetY = 0.0f;
            float controllerBaseHeight = charControllerStartHeight;
            float obstacleHeight = navObstacleStartHeight;

            Vector3 controllerBaseCenter = charControllerStartCenter;
            Vector3 obstacleCenter = navObstacleStartCenter;
            Vector3 centerBase = modelHitbox.CenterBase;
            Vector3 sizeBase = modelHitbox.SizeBase;
            Vector3 tPosition = tr.position;
            Vector3 meshOffset = Vector3.zero;

            if (value)
            {
                offsetY = GetSwimControllerHeightOffset();

                meshOffset.y += offsetY;

                controllerBaseHeight += offsetY;
                controllerBaseCenter.y += offsetY * 0.5f;

                obstacleHeight += offsetY;
                obstacleCenter.y += offsetY * 0.5f;

                centerBase.y += offsetY * 0.5f;
                sizeBase.y += offsetY;

            }

            charController.center = controllerBaseCenter;
            charController.height = controllerBaseHeight;

            navObstacle.center = obstacleCenter;
            navObstacle.height = obstacleHeight;

            float transitionSpeed = GetSwimTransitionSpeed();

            if (transitionSpeed > 0f)
            {
                cameraController.SetPositionOffset(meshOffset, transitionSpeed);
            }
            else
            {
                cameraController.SetPositionOffset(meshOffset);
            }

            pModelTorso.SetCenterOffset(meshOffset);

            modelHitbox.SetCenterOffset(new Vector3(0f, meshOffset.y * 0.5f, 0f));
            modelHitbox.SetSizeOffset(0f, offsetY, 0f);
        }

        /// <summary>
        /// Casts down from the head over the camera's height above the feet plus the configured
        /// margin.
        /// </summary>
        private bool IsSwimmingNearFloor()
        {
            Vector3 castOrigin = pModelHead.Position;
            Vector3 cameraPosition = cameraController.CameraPosition;
            Vector3 castDir = new Vector3(0f, -1f, 0f);
            float castDist = cameraController.CameraPosition.y - tr.position.y + config.Water.SwimExitFloorCheckHeight;
            LayerMask castLayer = playerConfig.Physics.GroundCastLayers;

            return CastDirection(castOrigin, castDir, castDist, castLayer, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// True with the head in water, or when a downward cast from the head centre meets water,
        /// triggers included, within the surface height times its modifier; always false when not
        /// swimming.
        /// </summary>
        private bool IsWithinSwimSurfaceHeight()
        {
            if (IsSwimming)
            {
                if (pModelHead.InWater)
                {
                    return true;
                }

                Vector3 castOrigin = pModelHead.Center;
                Vector3 castDir = new Vector3(0f, -1f, 0f);
                LayerMask castLayer = LayerHelper.Water;
                float castDist = config.Water.SwimSurfaceHeight * swimSurfaceHeightModifier;

                return CastDirection(castOrigin, castDir, castDist, castLayer, QueryTriggerInteraction.Collide);
            }

            return false;
        }

        /// <summary>
        /// Hands left free by a carried viewmodel object are used for strokes; otherwise both
        /// hands.
        /// </summary>
        private HandGripFlags GetSwimGripFlags()
        {
            HandGripFlags gripFlags = HandGripFlags.Both;

            if (self.Interact.HasCarryViewmodel)
            {
                gripFlags = self.Interact.CarryGripFlags.GetOppositeFlags();
            }

            return gripFlags;
        }

        /// <summary>
        /// Underwater with a swim weapon, a stroke with no free hand or with one free hand slows
        /// the cycle by its modifier; two hands leave it at 1.
        /// </summary>
        private float GetSwimCycleSpeedModifier()
        {
            float modifier = 1f;

            if (IsUnderwater && HasUnderwaterWeapon)
            {
                HandGripFlags gripFlags = underwaterWeapon.GripFlags;

                if (gripFlags != HandGripFlags.Both)
                {
                    if (gripFlags == HandGripFlags.None)
                    {
                        modifier *= config.Water.SwimNoHandCycleSpeedModifier;
                    }
                    else if ((gripFlags & HandGripFlags.RightHand) != HandGripFlags.None || (gripFlags & HandGripFlags.LeftHand) != HandGripFlags.None)
                    {
                        modifier *= config.Water.SwimOneHandCycleSpeedModifier;
                    }
                }
            }

            return modifier;
        }

        protected override float GetSwimTransitionSpeed()
        {
            return config.Water.SwimTransitionSpeed;
        }

        /// <summary>
        /// Switches sky, fog, overlay tint and soundscape to the water's config, moves the camera
        /// and head probe to the underwater offsets, shows the swim weapon and notifies model, HUD,
        /// health, ambience and sound. In beast form fog density is divided by the beast config's:
        /// 0.08 over 2 gives 0.04.
        /// </summary>
        private void OnEnterUnderwater(Water water)
        {
            if (water.Config)
            {
                WeatherManager.SetSkyColor(water.Config.SkyColor);

                FogPreset fogPreset = water.Config.FogPreset;

                if (self.BeastForm.TryGetBeastFormWater(out WaterConfig beastFormWaterConfig))
                {
                    fogPreset.density /= beastFormWaterConfig.FogPreset.density;
                }

                WeatherManager.SetFog(fogPreset, 0f);

                if (InGameHUD.TryGetOverlay(HUDOverlayFlags.Underwater, out ScreenElement overlay))
                {
                    overlay.SetColor(water.Config.UnderwaterColor);
                }

                if (water.Config)
                {
                    AmbienceManager.SetOverrideSoundscape(water.Config.Soundscape);
                }
            }

            WeatherManager.SetSkyboxFogSphere(true);

            stepCyclePosition = 0f;

            Vector3 currentOffset = cameraController.PositionOffset;
            float transitionSpeed = GetSwimTransitionSpeed();

            // While a transition is running, the offset is added to the target rather than the
            // current position so offsets do not stack mid-blend.
            if (transitionSpeed > 0f)
            {
                currentOffset = cameraController.PositionOffsetTarget;
            }

            Vector3 targetOffset = currentOffset;
            targetOffset += config.Water.SurfaceCrossoverCameraPositionOffset;
            targetOffset.y -= pModelHead.Radius;

            cameraController.SetPositionOffset(targetOffset, transitionSpeed);
            pModelHead.SetCenterOffset(config.Water.SurfaceCrossoverHeadPhysicsOffset);

            ShowUnderwaterWeapon();

            if (self.Model)
            {
                self.Model.IsUnderwater = true;
            }

            InGameHUD.ShowOverlays(HUDOverlayFlags.Underwater);

            self.Health.OnEnterUnderwater(water);

            self.Sounds.PlaySoundCue(EntitySoundCues.Motion_WaterHeadEnter, waterHeadSoundChannel);

            AmbienceManager.SetUnderwater(true);

            SoundManager.UpdatePropagation();
        }

        /// <summary>
        /// Restores the room's weather when it defines any, otherwise default sky and fog, and
        /// reverses every camera, head, weapon, HUD and audio change made on entry.
        /// </summary>
        private void OnExitUnderwater(Water water)
        {
            if (roomListener.TryGetActiveRoom(out Room activeRoom) && activeRoom.Config.WeatherConfigurationCount > 0)
            {
                WeatherManager.SetWeatherConfig(activeRoom.Config);
            }
            else
            {
                WeatherManager.ResetSkyColor();
                WeatherManager.ResetFog();
            }

            WeatherManager.SetSkyboxFogSphere(false);

            InGameHUD.HideOverlays(HUDOverlayFlags.Underwater);

            Vector3 currentOffset = cameraController.PositionOffset;
            float transitionSpeed = GetSwimTransitionSpeed();

            if (transitionSpeed > 0f)
            {
                currentOffset = cameraController.PositionOffsetTarget;
            }

            Vector3 targetOffset = currentOffset;
            targetOffset -= config.Water.SurfaceCrossoverCameraPositionOffset;
            targetOffset.y += pModelHead.Radius;

            cameraController.SetPositionOffset(targetOffset, transitionSpeed);
            pModelHead.ClearCenterOffset();
            HideUnderwaterWeapon();

            if (self.Model)
            {
                self.Model.IsUnderwater = false;
            }

            self.Health.OnExitUnderwater(water);

            self.Sounds.PlaySoundCue(EntitySoundCues.Motion_WaterHeadExit, waterHeadSoundChannel);

            AmbienceManager.ClearOverrideTrack();
            AmbienceManager.ClearOverrideSoundscape();
            AmbienceManager.SetUnderwater(false);

            SoundManager.UpdatePropagation();
        }

        /// <summary>
        /// Uses the current weapon if it needs beast form and allows water, unless a viewmodel
        /// carry blocks it. Otherwise it finds or creates the configured swim weapon. The drawn
        /// weapon and its state are remembered before the swim weapon is selected and drawn.
        /// </summary>
        public void ShowUnderwaterWeapon()
        {
            if (self.Health.IsAlive)
            {
                PlayerWeapon weapon = self.Equipment.CurrentWeapon;

                if (weapon && weapon.Config.RequireBeastform && weapon.Config.AllowUnderwater)
                {
                    if (self.Interact.IsCarrying && self.Interact.CarryAttachType == PlayerAttachmentTypes.Viewmodel)
                    {
                        HasUnderwaterWeapon = false;

                        return;
                    }

                    HasUnderwaterWeapon = true;
                    underwaterWeapon = weapon;
                }
                else if (!HasUnderwaterWeapon && playerConfig.Water.UnderwaterWeapon)
                {
                    if (self.Equipment.TryFindWeaponType(playerConfig.Water.UnderwaterWeapon, false, true, true, out PlayerWeapon weaponInstance) || self.Equipment.TryGetWeaponInstance(playerConfig.Water.UnderwaterWeapon, true, true, true, out weaponInstance))
                    {
                        underwaterWeapon = weaponInstance;

                        if (playerConfig.Water.UnderwaterWeapon.ItemType)
                        {
                            self.Equipment.SetItemTypeAsFound(playerConfig.Water.UnderwaterWeapon.ItemType);
                        }

                        HasUnderwaterWeapon = true;
                    }
                }

                if (HasUnderwaterWeapon)
                {
                    lastWeaponDrawState = WeaponDrawStates.None;

                    if (self.Equipment.IsWeaponDrawn)
                    {
                        lastWeapon = self.Equipment.CurrentWeapon;

                        if (lastWeapon && lastWeapon.HasBloodSplatter)
                        {
                            lastWeapon.ClearWeaponBloodSplatter();
                        }

                        lastWeaponDrawState = lastWeapon.DrawnState;
                    }

                    self.Equipment.ApplySelectWeapon(underwaterWeapon);
                    underwaterWeapon.SetShowFlags(WeaponShowFlags.Show);
                    underwaterWeapon.SetDrawnState(WeaponDrawStates.Drawn);
                    UpdateUnderwaterGripFlags(true);

                    if (underwaterWeapon.TryGetViewmodel(out WeaponViewmodel weaponViewModel))
                    {
                        weaponViewModel.SetSwimBool(true);

                        if (underwaterWeapon.GripFlags != HandGripFlags.None)
                        {
                            weaponViewModel.PlayAnimation(WeaponActions.SwimStroke);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forgets a beast-only swim weapon, drops a remembered beast-only weapon when out of beast
        /// form, then redraws the remembered weapon in its saved state or clears the selection.
        /// Inspect is restricted only during that redraw.
        /// </summary>
        public void HideUnderwaterWeapon()
        {
            if (HasUnderwaterWeapon)
            {
                underwaterWeapon.ResetGripFlags();

                if (underwaterWeapon.Config.RequireBeastform)
                {
                    HasUnderwaterWeapon = false;
                    underwaterWeapon = null;
                }

                if (lastWeapon && lastWeapon.Config.RequireBeastform && !self.BeastForm.InBeastForm)
                {
                    lastWeapon = null;
                }

                if (lastWeapon == null)
                {
                    self.Equipment.ClearSelectedWeapon();
                }
                else
                {
                    self.Equipment.ApplySelectWeapon(lastWeapon);
                    lastWeapon.RestrictInspect = true;
                    self.Equipment.SetWeaponDrawn(lastWeaponDrawState, false);
                    lastWeapon.RestrictInspect = false;
                }
            }
        }

        /// <summary>
        /// Same forgetting rules as HideUnderwaterWeapon without changing the selection; the
        /// remembered weapon is dropped whenever it is beast-only.
        /// </summary>
        public void ResetUnderwaterWeapon(bool show)
        {
            if (HasUnderwaterWeapon)
            {
                underwaterWeapon.ResetGripFlags();

                if (underwaterWeapon.Config.RequireBeastform)
                {
                    HasUnderwaterWeapon = false;
                    underwaterWeapon = null;
                }

                if (lastWeapon && lastWeapon.Config.RequireBeastform)
                {
                    lastWeapon = null;
                }
            }

            if (show)
            {
                ShowUnderwaterWeapon();
            }
        }

        /// <summary>
        /// With a config given, the active water's fog density is divided by that config's density;
        /// fades use a speed of 1.
        /// </summary>
        public void ResetUnderwaterFog(WaterConfig waterConfig = null)
        {
            if (waterConfig)
            {
                FogPreset fogPreset = activeWater.Config.FogPreset;
                fogPreset.density /= waterConfig.FogPreset.density;
                WeatherManager.SetFog(fogPreset, 1f);
            }
            else if (activeWater.Config)
            {
                WeatherManager.SetFog(activeWater.Config.FogPreset, 1f);
            }
        }

        private void UpdateUnderwaterGripFlags(bool forceUpdate)
        {
            HandGripFlags gripFlags = GetSwimGripFlags();

            if (forceUpdate || (HasUnderwaterWeapon && underwaterWeapon.GripFlags != gripFlags))
            {
                underwaterWeapon.SetGripFlags(gripFlags);
                underwaterWeapon.ApplyGripFlags();
            }
        }

        /// <summary>
        /// Returns true only when there is active water with a config.
        /// </summary>
        public bool TryGetActiveWaterConfig(out WaterConfig waterConfig)
        {
            waterConfig = null;

            if (activeWater)
            {
                waterConfig = activeWater.Config;
            }

            return waterConfig;
        }

        EntityPropertyResult GetSwimSurfaceHeightModifierPropertyResult()
        {
            EntityPropertyResult propertyResult = Entity.EntityPropertyResult.Default;
            propertyResult.floatValue = swimSurfaceHeightModifier;

            return propertyResult;
        }

        public void SetSwimSurfaceHeightModifier(float value)
        {
            swimSurfaceHeightModifier = value;
        }

        private void SetSwimSurfaceHeightModifierPropertyValue(EntityPropertyParams propertyParams)
        {
            SetSwimSurfaceHeightModifier(propertyParams.ApplyFloat(swimSurfaceHeightModifier));
        }

        private float GetHeightFromGround(Vector3 point)
        {
            float heightFromGround = 0f;

            if (IsGrounded && HasGroundSurface)
            {
                heightFromGround = point.y - groundSurface.point.y;
            }

            return heightFromGround;
        }

        /// <summary>
        /// Ray from one radius above the feet, reaching the given distance below them.
        /// </summary>
        private bool TryFindGround(float distance, LayerMask layer, out RaycastHit groundHit)
        {
            float radius = charController.radius;
            float innerDistance = radius + distance;
            Vector3 origin = tr.TransformPoint(new Vector3(0, radius, 0));
            Vector3 direction = Vector3.down;

            bool hit = UnityEngine.Physics.Raycast(origin, direction, out groundHit, innerDistance, layer, QueryTriggerInteraction.Ignore);

            return hit;
        }

        /// <summary>
        /// Sphere cast over the same span as TryFindGround, turning a hit into a contact of the
        /// requested type.
        /// </summary>
        private bool TryGetGroundContact(float distance, LayerMask layer, SurfaceContactTypes contactType, out SurfaceContact contact)
        {
            float radius = charController.radius;
            float innerDistance = radius + distance;
            Vector3 origin = tr.TransformPoint(new Vector3(0, radius, 0));
            Vector3 direction = Vector3.down;
            RaycastHit raycastHit = ReusableArrayHolder.RaycastHits[0];

            if (UnityEngine.Physics.SphereCast(origin, radius, direction, out raycastHit, innerDistance, layer, QueryTriggerInteraction.Ignore))
            {
                contact = SurfaceLookup.CreateContact(groundContact, contactType, raycastHit);

                return true;
            }

            contact = SurfaceContact.Empty;

            return false;
        }

        private SurfaceContact FindGroundSurface(float distance, LayerMask hitLayer)
        {
            SurfaceContact contact = new SurfaceContact();
            Vector3 origin = tr.TransformPoint(new Vector3(0, charController.radius, 0));
            Vector3 direction = Vector3.down;

            float innerDistance = charController.radius + distance;

            RaycastHit raycastHit;
            Ray ray = new Ray(origin, direction);

            if (UnityEngine.Physics.SphereCast(ray, charController.radius, out raycastHit, innerDistance, hitLayer, QueryTriggerInteraction.Ignore))
            {
                contact = SurfaceLookup.CreateContact(raycastHit, SurfaceContactTypes.Footstep);
            }

            return contact;
        }

        public bool IsGroundSurface(GameObject obj)
        {
            return groundSurface.collider && groundSurface.collider.gameObject == obj;
        }

        /// <summary>
        /// True when something on the ground layers lies within 3 units straight ahead at foot
        /// height.
        /// </summary>
        private bool IsNearLedge()
        {
            if (UnityEngine.Physics.Raycast(tr.position, tr.forward, 3f, GetGroundLayers(), QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skipped entirely when no AI exists. A capsule is swept along the horizontal move; hits
        /// at distance zero, which overlap at the start, are ignored. The first AI with mobility
        /// that does not bypass blocking deflects the move along its surface: (1, 0, 1) against
        /// normal (-1, 0, 0) becomes (0, 0, 1).
        /// </summary>
        private bool IsCharacterBlocked(Vector3 direction, float distance, out Vector3 newDirection)
        {
            newDirection = direction;

            if (GameManager.AIManager.AICount <= 0)
            {
                return false;
            }

            float radius = charController.radius;
            Vector3 capsuleBottom = tr.position;
            capsuleBottom.y += radius;
            Vector3 capsuleTop = capsuleBottom + Vector3.up * (charController.height - radius);
            Vector3 capsuleDirection = new Vector3(direction.x, 0f, direction.z).normalized;
            int hitCount = UnityEngine.Physics.CapsuleCastNonAlloc(capsuleBottom, capsuleTop, radius, capsuleDirection, ReusableArrayHolder.RaycastHits, distance, config.blockLayer);

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = ReusableArrayHolder.RaycastHits[i];

                if (hit.distance <= float.Epsilon)
                {
                    continue;
                }

                if (hit.collider.TryFindEntity(out EntityBehaviour entityBehaviour) && entityBehaviour is AIEntity entity && entity.HasComponent(AIComponentFlags.Mobility) && !entity.Mobility.BypassPlayerBlocking)
                {
                    newDirection = Vector3.ProjectOnPlane(newDirection, hit.normal);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Disabling collision also disables the nav obstacle and tells listeners physics is off.
        /// </summary>
        public void SetCollisionMode(bool canCollide)
        {
            charController.enabled = canCollide;
            navObstacle.enabled = canCollide;

            if (!canCollide)
            {
                OnPhysicsDisabled?.Invoke(gameObject);
            }
        }

        /// <summary>
        /// Called by Unity during CharacterController.Move. Pushes non-kinematic physics entities
        /// on the push layer, skipping noclip, mantling, slow movement, the ground and carried
        /// objects. The force is the direction to the object plus horizontal velocity, times the
        /// push force, clamped to the maximum, and pushTimer then slows the player.
        /// </summary>
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            if (InNoclip)
            {
                return;
            }

            if (isHoldingMantle || IsMantling)
            {
                return;
            }

            if (motionVelocity.sqrMagnitude < config.knockback.pushForceVelocityMin * config.knockback.pushForceVelocityMin)
            {
                return;
            }

            if (HasGroundSurface && groundSurface.collider == hit.collider)
            {
                return;
            }

            if (self.Interact.HasCarryObject(hit.collider.gameObject))
            {
                return;
            }

            GameObject hitObj = hit.collider.gameObject;

            if (LayerHelper.Contains(config.pushLayer, hitObj) && hitObj.TryFindEntity(out EntityBehaviour entityBehaviour) && entityBehaviour.PhysicsBehaviour)
            {
                PhysicsBehaviour physicsBehaviour = entityBehaviour.PhysicsBehaviour;

                if (physicsBehaviour.IsKinematic)
                {
                    return;
                }

                Vector3 forceDir = (physicsBehaviour.Position - tr.position).normalized;
                Vector3 force = Vector3.one;

                force = (forceDir + motionVelocityXZ) * config.knockback.pushForce;

                if (!physicsBehaviour.InWater)
                {
                    forceDir.y = 0f;
                }

                force = Vector3.ClampMagnitude(force, config.knockback.pushForceMax);

                physicsBehaviour.AddPush(force);

                pushTimer = config.knockback.pushTime;
            }
        }

        /// <summary>
        /// Crouching counts only out of water; underwater takes precedence over swimming, and
        /// wading gives 0.
        /// </summary>
        public float GetExposedVisibility()
        {
            float visibilityMod = 0f;

            if (InWater)
            {
                if (IsUnderwater)
                {
                    visibilityMod = config.UnderwaterVisibilityModifier;
                }
                else if (IsSwimming)
                {
                    visibilityMod = config.SwimmingVisibilityModifier;
                }
            }
            else if (IsCrouching)
            {
                visibilityMod = config.CrouchVisibilityModifier;
            }

            return visibilityMod;
        }

        /// <summary>
        /// Squared horizontal speed is compared with the thresholds, so a speed of 3 is checked as
        /// 9. Sneaking or crouching gives 0.
        /// </summary>
        public float GetMotionVisibility()
        {
            if (InSneakOrCrouch)
            {
                return 0f;
            }

            float visibility = 0f;

            float velocityMagXZ = motionVelocityXZ.sqrMagnitude;

            if (velocityMagXZ > 0)
            {
                if (velocityMagXZ > config.visibility.motionHighThreshold)
                {
                    visibility += config.visibility.motionHighMod;
                }
                else if (velocityMagXZ > config.visibility.motionLowThreshold)
                {
                    visibility += config.visibility.motionLowMod;
                }
            }

            return visibility;
        }

        /// <summary>
        /// Picking up a viewmodel carry underwater removes a beast-only swim weapon, or otherwise
        /// moves its strokes to the free hand.
        /// </summary>
        public void OnPickupCarry(PlayerAttachmentTypes carryType, HandGripFlags carryGripFlags, PhysicsBehaviour physicsBehaviour)
        {
            if (carryType == PlayerAttachmentTypes.Viewmodel && IsUnderwater && HasUnderwaterWeapon)
            {
                if (underwaterWeapon.RequireBeastform)
                {
                    ResetUnderwaterWeapon(false);
                }
                else
                {
                    HandGripFlags gripFlags = carryGripFlags.GetOppositeFlags();

                    underwaterWeapon.SetGripFlags(gripFlags);
                    underwaterWeapon.ApplyGripFlags();
                }
            }
        }

        /// <summary>
        /// Dropping a viewmodel carry underwater restores two-hand strokes, or shows the swim
        /// weapon if none was out and clears any forced holster.
        /// </summary>
        public void OnDropCarry(PlayerAttachmentTypes carryType)
        {
            if (carryType == PlayerAttachmentTypes.Viewmodel && IsUnderwater)
            {
                if (HasUnderwaterWeapon)
                {
                    HandGripFlags gripFlags = HandGripFlags.Both;

                    underwaterWeapon.SetGripFlags(gripFlags);
                    underwaterWeapon.ApplyGripFlags();
                }
                else
                {
                    ShowUnderwaterWeapon();

                    if (self.Equipment)
                    {
                        self.Equipment.ClearForceHolster();
                    }
                }
            }
        }
    }
}
