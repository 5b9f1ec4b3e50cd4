/*
 * Holds the player's movement tuning as an editable asset, with no behaviour beyond one lookup on
 * the climbable group. Values come in two parallel styles: the Variables classes keep private
 * serialized fields behind read-only properties, while the Settings classes expose public fields
 * that any holder of the config can assign. Several movements are described twice, for example
 * crouch in CrouchSettings and CrouchVariables, and lean, ladders and swimming likewise. These
 * copies have separate defaults and nothing here keeps them in step. The visibility shortcut
 * properties read from a mix of both styles, so a reader should check which copy a value actually
 * comes from.
 */
namespace Elnevel.Entity.Players
{
    using UnityEngine;
    using Elnevel.Entity.Weapons;
    using Elnevel.World;
    using Elnevel.Sound;
    using Elnevel.VFX;
    using Elnevel.Cameras;
    using Elnevel.Physics;

    /// <summary>
    /// The attribute adds a create-menu entry for new assets named PlayerMobility. Unity stores
    /// field values in each saved asset, so changing an initializer below affects newly created
    /// assets but not ones already saved.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerMobility", menuName = "Entity/Player/Components/Mobility")]
    public class PlayerMobilityConfig : EntityMobilityConfig
    {
        #region Base
        [Header("Controls")]
        [SerializeField] private MotionVariables motion;
        [SerializeField] private SlopeVariables slope;
        [SerializeField] private RunVariables run;
        [SerializeField] private SneakVariables sneak;
        [SerializeField] private JumpVariables jump;
        [SerializeField] private CrouchVariables crouch;
        [SerializeField] private LeanVariables lean;
        [SerializeField] private MantleVariables mantle;

        /// <summary>
        /// Each property hands out the nested object itself. Its members are getters only, so
        /// callers cannot change the tuning through it.
        /// </summary>
        public MotionVariables Motion => motion;
        public SlopeVariables Slope => slope;
        public RunVariables Run => run;
        public SneakVariables Sneak => sneak;
        public JumpVariables Jump => jump;
        public CrouchVariables Crouch => crouch;
        public LeanVariables Lean => lean;
        public MantleVariables Mantle => mantle;
        #endregion

        #region Settings
        /// <summary>
        /// Unlike the Base block, these are public fields, so any code holding this config can
        /// overwrite them directly at runtime.
        /// </summary>
        public MantleSettings mantling;
        public CrouchSettings crouching;
        public LeanSettings leaning;
        public LimpSettings limping;
        public LadderSettings ladders;
        public float ladderDismountSilentLandHeightThreshold = 5f;
        /// <summary>
        /// These two are private and serialized like the Base block, even though they sit among the
        /// public Settings fields, and are reached through Climbable and Water.
        /// </summary>
        [SerializeField] private ClimbableVariables climbable;
        [SerializeField] private WaterVariables water;
        public SlideSettings sliding;
        public SwimSettings swimming;
        public KnockbackSettings knockback;
        public MotionVisibility visibility;

        public ClimbableVariables Climbable => climbable;
        public WaterVariables Water => water;

        /// <summary>
        /// This reads CrouchVariables.VisibilityModifier, which defaults to 0, not
        /// CrouchSettings.visibilityMod, which defaults to -0.1.
        /// </summary>
        public float CrouchVisibilityModifier => crouch.VisibilityModifier;
        /// <summary>
        /// Both swim visibility values come from SwimSettings. WaterVariables has no visibility
        /// field.
        /// </summary>
        public float SwimmingVisibilityModifier => swimming.swimmingVisibilityMod;
        public float UnderwaterVisibilityModifier => swimming.underwaterVisibilityMod;

        /// <summary>
        /// The Serializable attribute lets Unity store this nested class inline in the asset and
        /// show it in the inspector. The other nested classes rely on it for the same reason.
        /// </summary>
        [System.Serializable]
        public class MantleSettings
        {
            public bool enabled = true;
            /// <summary>
            /// Until a layer is chosen in the inspector this mask contains no layers.
            /// </summary>
            public LayerMask mantleLayer;
            public float grabHoldTime = 0.25f;
            public float climbSpeed = 7f;
            public float climbAcceleration = 22f;
            [Header("Animation")]
            public float climbUpSpeed = 1f;
            public float climbForwardSpeed = 0.6f;
            public float standUpSpeed = 1.5f;
            public float crouchTransitionSpeed = 10f;
            [Header("FX")]
            public SoundAsset grabSound;
            public SoundAsset liftSound;
            [Header("Ledge Detection")]
            public float castRadiusOffset = 0.1f;
            public float castUpDistance = 2f;
            public Vector3 castUpOffset = new Vector3(0f, 0.5f, 0f);
            public float castForwardDistance = 0.7f;
            public Vector3 castForwardOffset = new Vector3(0f, 1.5f, 0f);
            public float castForwardAngleMax = 70f;
            public float castDownDistance = 3f;
            public Vector3 castDownOffset = new Vector3(0f, 1.5f, 2f);
            public float landCastDistance = 0.2f;
            public Vector3 landCastOffset = new Vector3(0f, 0.1f, 0f);
            public float crouchCastDistance = 0.1f;
            [Header("Debug")]
            public bool debugMode = false;
            public bool debugLandCast;
            public bool debugCrouchCast;
        }

        [System.Serializable]
        public class CrouchSettings
        {
            public bool enabled = true;
            public float speedMod = 0.45f;
            public float accelerationMod = 0.45f;
            /// <summary>
            /// crouchHeight is +1.55 while CrouchVariables.heightOffset is -1.55. They are
            /// independent fields, so editing one leaves the other unchanged.
            /// </summary>
            public float crouchHeight = 1.55f;
            public float transitionSpeed = 5f;
            public float jumpSpeedMod = 0.4f;
            public float jumpHeightMod = 0.8f;
            public float stepFrequencyMod = 1.35f;
            public float stepVolumeMod = 0.5f;
            public float stepRangeMod = 0.5f;
            public float landVolumeMod = 0.5f;
            public float landRangeMod = 0.9f;
            /// <summary>
            /// This is one of the few negative defaults here, alongside the swim visibility values
            /// and the crouch and swim height offsets.
            /// </summary>
            public float visibilityMod = -0.1f;
            public float swayRangeModifier = 1f;
            [Header("FX")]
            public SoundAsset crouchSound;
            public SoundAsset uncrouchSound;
        }

        [System.Serializable]
        public class LeanSettings
        {
            public bool enabled = true;
            /// <summary>
            /// eavesdrop defaults to true here, while LeanVariables.allowEavesdrop has no
            /// initializer and so starts false.
            /// </summary>
            public bool eavesdrop = true;
            public float range = 10f;
            /// <summary>
            /// distance and speed share defaults with LeanVariables.tiltDistance (1.8) and
            /// tiltSpeed (8), but the two copies are not linked. range has no counterpart there.
            /// </summary>
            public float distance = 1.8f;
            public float speed = 8f;
            public LayerMask blockLayer;
        }

        [System.Serializable]
        public class LimpSettings
        {
            public bool enabled = true;
            public float shortStepSpeedMod = 0.8f;
            public float longStepSpeedMod = 1f;
            public float stepFrequency = 0.9f;
            public float jumpHeightMod = 0.7f;
            public float climbSpeedMod = 0.7f;
            /// <summary>
            /// This count is an int, unlike the float tuning around it.
            /// </summary>
            public int limpSoundCount = 5;
            public SoundAsset limpSound;
        }

        [System.Serializable]
        public class LadderSettings
        {
            public bool enabled = true;
            public float climbSpeed = 4.5f;
            public float climbAcceleration = 5.5f;
            public float grabDistance = 1f;
            /// <summary>
            /// The default of 15 matches ClimbableVariables.pitchDirectionThreshold. Both fields
            /// exist, and each is edited on its own.
            /// </summary>
            public float directionPitchThreshold = 15f;
            public float exitGravity = 22f;
            public LayerMask ladderLayer;
            public LayerMask ropeMoveBlockLayer;
            /// <summary>
            /// This has no initializer, so input is not inverted unless ticked.
            /// </summary>
            public bool invertRopeXInput;
            public float stepFrequency = 0.4f;
            public float stepVolumeMod = 0.6f;
            public float stepRangeMod = 0.6f;
            /// <summary>
            /// climbingControllerRadius defaults to 0.25, whereas
            /// ClimbableVariables.ropeControllerRadius has no initializer and starts at 0.
            /// </summary>
            public float climbingControllerRadius = 0.25f;
            public SurfaceContactFXTable climbFXTable;
        }

        [System.Serializable]
        public class SlideSettings
        {
            public bool enabled = true;
            /// <summary>
            /// These defaults of 18 and 20 equal SlopeVariables.slideSpeed and slideAcceleration,
            /// but the values are stored separately.
            /// </summary>
            public float speed = 18f;
            public float acceleration = 20f;
            public SurfaceContactFXTable slideFXTable;
        }

        [System.Serializable]
        public class SwimSettings
        {
            public float moveSpeed = 2.5f;
            public float moveAcceleration = 7.5f;
            /// <summary>
            /// gravityStrengthMod, terminalVelocityMod and surfaceCrossoverForce have no
            /// initializer, so a new asset starts them at 0.
            /// </summary>
            public float gravityStrengthMod;
            public float terminalVelocityMod;
            public float strokeFrequency = 2.8f;
            public float crouchHeightMod = 0.3f;
            /// <summary>
            /// gravitySurfaceHeight is -0.5, while WaterVariables.swimSurfaceHeight is +0.5. They
            /// are distinct fields with opposite signs.
            /// </summary>
            public float gravitySurfaceHeight = -0.5f;
            public float gravityResetSpeed = 5.5f;
            public float exitGravity = 17f;
            public float surfaceCrossoverMove = 0.2f;
            public float surfaceCrossoverForce;
            public float surfacePushdownForce = 25f;
            public float surfaceBuoyancyDepth = -2.5f;
            public float waterForceMod = 0.07f;
            public float swimmingVisibilityMod = -0.1f;
            public float underwaterVisibilityMod = -0.5f;
            /// <summary>
            /// This weapon reference is separate from WaterVariables.UnderwaterWeapon, and both may
            /// be set or left null independently.
            /// </summary>
            public PlayerWeaponConfig underwaterDisplayWeapon;
            [Header("Breath")]
            public bool infiniteBreath;
            public float breathTime = 30f;
            /// <summary>
            /// Range only constrains the inspector slider to 0–1. A value assigned from code to
            /// this public field is not clamped.
            /// </summary>
            [Range(0, 1)]
            public float breathGaspThreshold = 0.7f;
            /// <summary>
            /// Damage is an int, while drownDelayTime is in the same float units as the other times
            /// here.
            /// </summary>
            public int drownDamage = 15;
            public float drownDelayTime = 2f;
            [Header("FX")]
            public SoundAsset breathGaspSound;
            public SoundAsset strokeSound;
            public SoundAsset waterEnterSound;
            public SoundAsset waterExitSound;
        }

        [System.Serializable]
        public class KnockbackSettings
        {
            public float pushTime = 0.1f;
            public float pushForce = 1f;
            public float pushForceMax = 2.5f;
            public float pushForceVelocityMin = 0.05f;
            public float pushSpeedMod = 0.6f;
            public float pushAccelerationMod = 0.6f;
        }

        [System.Serializable]
        public class MotionVisibility
        {
            /// <summary>
            /// The defaults keep the low threshold (5) below the high one (8) and the low modifier
            /// (0.05) below the high one (0.15).
            /// </summary>
            public float motionLowThreshold = 5f;
            public float motionHighThreshold = 8f;
            public float motionLowMod = 0.05f;
            public float motionHighMod = 0.15f;
        }
        #endregion

        #region Detail Variables
        [System.Serializable]
        public class MotionVariables
        {
            /// <summary>
            /// These values are read-only outside the class, so only the inspector or the stored
            /// asset data can change them.
            /// </summary>
            [SerializeField] private float motionSpeed = 6f;
            [SerializeField] private float motionAcceleration = 22f;
            [SerializeField] private float stepCycleSpeed = 1f;
            [SerializeField] private float stillnessForgivenessTime = 1f;

            public float MotionSpeed => motionSpeed;
            public float MotionAcceleration => motionAcceleration;
            public float StepCycleSpeed => stepCycleSpeed;
            public float StillnessForgivenessTime => stillnessForgivenessTime;
        }
        
        [System.Serializable]
        public class SlopeVariables
        {
            /// <summary>
            /// The Range attribute keeps inspector edits within 0–180. The default is 90.
            /// </summary>
            [SerializeField, Range(0, 180)] private float slopeLimitMax = 90f;
            [SerializeField] private int slopeCastCount = 4;
            [Header("Slide")]
            [SerializeField] private bool allowSlopeSlide = false;
            [SerializeField] private float slideSpeed = 18f;
            [SerializeField] private float slopeSpeedChange = 1f;
            [SerializeField] private float slideAcceleration = 20f;
            [SerializeField] private float jumpHeightMod = 0.2f;

            public float SlopeLimitMax => slopeLimitMax;
            public int SlopeCastCount => slopeCastCount;
            public bool AllowSlopeSlide => allowSlopeSlide;
            public float SlideSpeed => slideSpeed;
            public float SlopeSpeedChange => slopeSpeedChange;
            public float SlideAcceleration => slideAcceleration;
            public float JumpHeightMod => jumpHeightMod;
        }

        [System.Serializable]
        public class RunVariables
        {
            [SerializeField] private bool enabled = true;
            [SerializeField] private float transitionTime = 1.5f;
            [SerializeField] private float transitionSpeedModifierStart = 1f;
            [SerializeField] private float motionSpeed = 8f;
            [SerializeField] private float motionAcceleration = 22f;
            [SerializeField] private float stepCycleSpeed = 1f;
            /// <summary>
            /// Each initializer builds its own EntityMotionSoundModifier, so this modifier and
            /// those in other classes start with separate values.
            /// </summary>
            [SerializeField] private EntityMotionSoundModifier stepSoundModifier = new EntityMotionSoundModifier(1f, 0);

            public bool Enabled => enabled;
            public float TransitionTime => transitionTime;
            public float TransitionSpeedModifierStart => transitionSpeedModifierStart;
            public float MotionSpeed => motionSpeed;
            public float MotionAcceleration => motionAcceleration;
            public float StepCycleSpeed => stepCycleSpeed;
            public EntityMotionSoundModifier StepSoundModifier => stepSoundModifier;
        }

        [System.Serializable]
        public class SneakVariables
        {
            [SerializeField] private bool enabled = true;
            [SerializeField] private float motionSpeedModifier = 0.66f;
            [SerializeField] private float motionAccelerationModifier = 0.63f;
            [SerializeField] private float stepCycleSpeedModifier = 1f;
            [SerializeField] private EntityMotionSoundModifier stepSoundModifier = new EntityMotionSoundModifier(1f, 0);
            [SerializeField] private EntityMotionSoundModifier landSoundModifier = new EntityMotionSoundModifier(1f, 0);

            public bool Enabled => enabled;
            public float MotionSpeedModifier => motionSpeedModifier;
            public float MotionAccelerationModifier => motionAccelerationModifier;
            public float StepCycleSpeedModifier => stepCycleSpeedModifier;
            public EntityMotionSoundModifier StepSoundModifier => stepSoundModifier;
            public EntityMotionSoundModifier LandSoundModifier => landSoundModifier;
        }

        [System.Serializable]
        public class JumpVariables
        {
            [SerializeField] private bool enabled = true;
            [SerializeField] private float motionSpeed = 8.5f;
            [SerializeField] private float motionHeight = 1.55f;
            [SerializeField] private float checkHeight = 1f;
            [SerializeField] private LayerMask checkLayer;
            [SerializeField] private float interruptDelayTime = 0.3f;
            [SerializeField] private float interruptMotionSpeedModifier = 0.5f;
            [SerializeField] private float bunnyHopDelayTime = 0.15f;
            [SerializeField] private float runDelayTime = 3f;
            [SerializeField] private SurfaceContactFXTable contactFXTable;
            /// <summary>
            /// This array has no initializer and is filled only from the asset, so a config may
            /// have no entries at all.
            /// </summary>
            [SerializeField] private LandDamageTrigger[] landDamageTriggers;

            public bool Enabled => enabled;
            public float MotionSpeed => motionSpeed;
            public float MotionHeight => motionHeight;
            public float CheckHeight => checkHeight;
            public LayerMask CheckLayer => checkLayer;
            public float InterruptDelayTime => interruptDelayTime;
            public float InterruptMotionSpeedModifier => interruptMotionSpeedModifier;
            public float BunnyHopDelayTime => bunnyHopDelayTime;
            public float RunDelayTime => runDelayTime;
            public SurfaceContactFXTable ContactFXTable => contactFXTable;
            public LandDamageTrigger[] LandDamageTriggers => landDamageTriggers;
        }

        [System.Serializable]
        public class LandDamageTrigger
        {
            [SerializeField] private string id;
            [SerializeField] private float minFallTime = 1f;
            [SerializeField] private float minFallHeight = 3f;
            [SerializeField] private ViewBuckConfig stompViewBuck;
            [SerializeField] private FOVKickConfig stompFOVKick;
            [SerializeField] private VFXSystem stompFX;

            public string LandDamageID => id;
            public float MinFallTime => minFallTime;
            public float MinFallHeight => minFallHeight;
            public ViewBuckConfig StompViewBuck => stompViewBuck;
            public FOVKickConfig StompFOVKick => stompFOVKick;
            public VFXSystem StompFX => stompFX;
        }

        [System.Serializable]
        public class CrouchVariables
        {
            [SerializeField] private bool enabled = true;
            /// <summary>
            /// The offset is negative by default (-1.55), the same magnitude as
            /// CrouchSettings.crouchHeight but opposite in sign.
            /// </summary>
            [SerializeField] private float heightOffset = -1.55f;
            [SerializeField] private float checkHeight = 0.25f;
            [SerializeField] private LayerMask checkLayer;
            [SerializeField] private float transitionSpeed = 5f;
            [SerializeField] private float motionSpeedModifier = 0.45f;
            [SerializeField] private float motionAccelerationModifier = 0.45f;
            [SerializeField] private float stepCycleSpeedModifier = 1.35f;
            [SerializeField] private float jumpHeightModifier = 0.8f;
            /// <summary>
            /// The value is stored as a Vector2, but JumpAirControlModifier returns a Vector3.
            /// Unity's implicit conversion sets z to 0, so the default (1, 1) is read as (1, 1, 0).
            /// </summary>
            [SerializeField] private Vector2 jumpAirControlModifier = new Vector2(1f, 1f);
            [SerializeField] private EntityMotionSoundModifier stepSoundModifier = new EntityMotionSoundModifier(1f, 0);
            [SerializeField] private EntityMotionSoundModifier landSoundModifier = new EntityMotionSoundModifier(1f, 0);
            [SerializeField] private float cameraSwayRangeModifier = 1f;
            /// <summary>
            /// This value, defaulting to 0, is what the outer CrouchVisibilityModifier property
            /// returns.
            /// </summary>
            [SerializeField] private float visibilityModifier = 0f;

            public bool Enabled => enabled;
            public float HeightOffset => heightOffset;
            public float CheckHeight => checkHeight;
            public LayerMask CheckLayer => checkLayer;
            public float TransitionSpeed => transitionSpeed;
            public float MotionSpeedModifier => motionSpeedModifier;
            public float MotionAccelerationModifier => motionAccelerationModifier;
            public float StepCycleSpeedModifier => stepCycleSpeedModifier;
            public float JumpHeightModifier => jumpHeightModifier;
            public Vector3 JumpAirControlModifier => jumpAirControlModifier;
            public EntityMotionSoundModifier StepSoundModifier => stepSoundModifier;
            public EntityMotionSoundModifier LandSoundModifier => landSoundModifier;
            public float CameraSwayRangeModifier => cameraSwayRangeModifier;
            public float VisibilityModifier => visibilityModifier;
        }

        [System.Serializable]
        public class LeanVariables
        {
            [SerializeField] private bool enabled = true;
            [SerializeField] private float tiltAngle = 10f;
            [SerializeField] private float tiltDistance = 1.8f;
            [SerializeField] private float tiltSpeed = 8f;
            [SerializeField] private float motionSpeedModifier = 1f;
            [SerializeField] private float checkRadius = 0.5f;
            [SerializeField] private float checkDistance = 0.5f;
            [SerializeField] private LayerMask checkLayer;
            /// <summary>
            /// This has no initializer, so eavesdropping is off here unless enabled in the asset.
            /// </summary>
            [SerializeField] private bool allowEavesdrop;

            public bool Enabled => enabled;
            public float TiltAngle => tiltAngle;
            public float TiltDistance => tiltDistance;
            public float TiltSpeed => tiltSpeed;
            public float MotionSpeedModifier => motionSpeedModifier;
            public float CheckRadius => checkRadius;
            public float CheckDistance => checkDistance;
            public LayerMask CheckLayer => checkLayer;
            public bool AllowEavesdrop => allowEavesdrop;
        }

        [System.Serializable]
        public class MantleVariables
        {
            /// <summary>
            /// Only an on/off switch lives here. All mantle tuning is in MantleSettings.
            /// </summary>
            [SerializeField] private bool enabled = true;

            public bool Enabled => enabled;
        }

        [System.Serializable]
        public class ClimbableVariables
        {
            [SerializeField] private bool enabled = true;
            [SerializeField] private SurfaceContactFXTable surfaceContactTable;
            [SerializeField] private float grabCheckRange = 1f;
            [SerializeField] private float grabCheckWidth = 0.5f;
            [SerializeField] private LayerMask grabCheckLayer;
            [SerializeField] private float pitchDirectionThreshold = 15f;
            [SerializeField] private float ladderStepFrequencyMod = 1f;
            [SerializeField] private float ropeStepFrequencyMod = 1f;
            /// <summary>
            /// This has no initializer, so a new asset starts with a radius of 0.
            /// </summary>
            [SerializeField] private float ropeControllerRadius;

            public bool Enabled => enabled;
            public SurfaceContactFXTable SurfaceContactTable => surfaceContactTable;
            public float GrabCheckRange => grabCheckRange;
            public float GrabCheckWidth => grabCheckWidth;
            public LayerMask GrabCheckLayer => grabCheckLayer;
            public float PitchDirectionThreshold => pitchDirectionThreshold;
            public float RopeControllerRadius => ropeControllerRadius;
            public float LadderStepFrequencyMod => ladderStepFrequencyMod;
            public float RopeStepFrequencyMod => ropeStepFrequencyMod;

            /// <summary>
            /// Matches exact enum values only. Ladder returns ladderStepFrequencyMod and Rope
            /// returns ropeStepFrequencyMod. Any other value, including one combining both, returns
            /// 1f, which with the default mods of 1 means no change for any type.
            /// </summary>
            public float GetStepCycleSpeedModifier(ClimbableTypeFlags climbableType)
            {
                switch (climbableType)
                {
                    case ClimbableTypeFlags.Ladder:
                        return ladderStepFrequencyMod;
                    case ClimbableTypeFlags.Rope:
                        return ropeStepFrequencyMod;
                    default:
                        return 1f;
                }
            }
        }
        
        [System.Serializable]
        public class WaterVariables
        {
            [Header("Swim")]
            [SerializeField] private float swimSpeed = 3.5f;
            [SerializeField] private float swimAcceleration = 7.5f;
            /// <summary>
            /// Neither of these has an initializer, so both start at 0 in a new asset.
            /// </summary>
            [SerializeField] private float swimGravityModifier;
            [SerializeField] private float swimGravityTransitionStrength;
            [SerializeField] private float swimTransitionSpeed = 5f;
            [SerializeField] private float swimCycleSpeed = 1f;
            /// <summary>
            /// The default curve runs from time 0 to 1 with value 1 at both ends, so it evaluates
            /// to 1 across that span until edited.
            /// </summary>
            [SerializeField] private AnimationCurve swimCycleSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            [SerializeField] private float swimNoHandSpeedModifier = 1f;
            [SerializeField] private float swimNoHandCycleSpeedModifier = 1f;
            [SerializeField] private float swimOneHandSpeedModifier = 1f;
            [SerializeField] private float swimOneHandCycleSpeedModifier = 1f;
            /// <summary>
            /// This shares the -1.55 default with CrouchVariables.heightOffset but is an
            /// independent field.
            /// </summary>
            [SerializeField] private float swimControllerHeightOffset = -1.55f;
            [SerializeField] private float swimSurfaceHeight = 0.5f;
            [SerializeField] private float swimFlowForceModifier = 1f;
            [SerializeField] private float swimTerminalVelocityModifier = 1f;
            [SerializeField] private float swimExitFloorCheckHeight = 1f;
            /// <summary>
            /// Filled only from the asset, so the array may hold no modifiers.
            /// </summary>
            [SerializeField] private EntityMotionModifier[] motionModifiers;

            [Header("Wade")]
            [SerializeField] private float wadeSpeedModifier = 1f;
            [SerializeField] private float wadeAccelerationModifier = 1f;
            [SerializeField] private float wadeCycleSpeedModifier = 1f;
            [Header("Dive")]
            [SerializeField] private PlayerWeaponConfig underwaterWeapon;
            /// <summary>
            /// Both offsets have no initializer and start as zero vectors.
            /// </summary>
            [SerializeField] private Vector3 surfaceCrossoverCameraPositionOffset;
            [SerializeField] private Vector3 surfaceCrossoverHeadPhysicsOffset;

            public float SwimSpeed => swimSpeed;
            public float SwimAcceleration => swimAcceleration;
            public float SwimTransitionSpeed => swimTransitionSpeed;
            public float SwimCycleSpeed => swimCycleSpeed;
            public AnimationCurve SwimCycleSpeedCurve => swimCycleSpeedCurve;
            public float SwimNoHandSpeedModifier => swimNoHandSpeedModifier;
            public float SwimNoHandCycleSpeedModifier => swimNoHandCycleSpeedModifier;
            public float SwimOneHandSpeedModifier => swimOneHandSpeedModifier;
            public float SwimOneHandCycleSpeedModifier => swimOneHandCycleSpeedModifier;
            public float SwimControllerHeightOffset => swimControllerHeightOffset;
            public float SwimSurfaceHeight => swimSurfaceHeight;
            public float SwimFlowForceModifier => swimFlowForceModifier;
            public float SwimGravityModifier => swimGravityModifier;
            public float SwimTerminalVelocityModifier => swimTerminalVelocityModifier;
            public float SwimGravityTransitionStrength => swimGravityTransitionStrength;
            public float SwimExitFloorCheckHeight => swimExitFloorCheckHeight;
            public float WadeSpeedModifier => wadeSpeedModifier;
            public float WadeAccelerationModifier => wadeAccelerationModifier;
            public float WadeCycleSpeedModifier => wadeCycleSpeedModifier;
            public Vector3 SurfaceCrossoverCameraPositionOffset => surfaceCrossoverCameraPositionOffset;
            public Vector3 SurfaceCrossoverHeadPhysicsOffset => surfaceCrossoverHeadPhysicsOffset;
            public PlayerWeaponConfig UnderwaterWeapon => underwaterWeapon;
            public EntityMotionModifier[] MotionModifiers => motionModifiers;
        }
        #endregion
    }
}
