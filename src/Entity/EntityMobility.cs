/*
 * Tracks an entity's movement state. This covers motion flags (crouch, run, swim and so on),
 * ground and water flags, speed and height multipliers, gravity and knockback forces, and surface
 * effect overrides. The multipliers can be changed either through public setters or through named
 * entity properties registered in AddProperties, and those property setters route back through the
 * same public methods. Many hooks, such as ApplyCrouch, ApplySwim, OnUpdateMobility and the
 * controller height getters, are empty virtual methods here, so actual movement comes from derived
 * types that override them. A timed change to the mobility multiplier is advanced by OnUpdate, and
 * it keeps the component from sleeping until the change ends. Position, rotation and immobility
 * are saved and restored through the ISaveComponent members; registration happens at
 * initialization and removal happens before destruction.
 */
using System;
using Elnevel.AI;
using Elnevel.Entity.Sound;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;


namespace Elnevel.Entity
{
[Serializable]
public class EntityMobility : EntityComponent, ISaveComponent
{
   /// <summary>
   /// Identifier returned by GetComponentId; the ids that follow are the keys AddProperties
   /// registers each named property under, for both getting and setting.
   /// </summary>
   static PropertyName componentId = "component_mobility";
   static PropertyName immobilityPropertyId = "immobility";
   static PropertyName immobilityTimePropertyId = "immobilityTime";
   static PropertyName restrictCrouchPropertyId = "restrictCrouch";
   static PropertyName controllerHeightModifierPropertyId = "controllerHeightModifier";
   static PropertyName runSpeedModifierPropertyId = "runSpeedModifier";
   static PropertyName crouchSpeedModifierPropertyId = "crouchSpeedModifier";
   static PropertyName climbSpeedModifierPropertyId = "climbSpeedModifier";
   static PropertyName surfaceFXTableOverridePropertyId = "surfaceFXTableOverride";
   static PropertyName footfallFXTableOverridePropertyId = "footfallFXTableOverride";
   static PropertyName jumpHeightModifierPropertyId = "jumpHeightModifier";
   static PropertyName fallHeightModifierPropertyId = "fallHeightModifier";
   static PropertyName swimSpeedModifierPropertyId = "swimSpeedModifier";
   static PropertyName swimFlowForcePropertyId = "swimFlowForceModifier";
   static PropertyName wadeSpeedModifierPropertyId = "wadeSpeedModifier";
   
   /// <summary>
   /// Serialized configuration. Target size, knockback, gravity, terminal velocity, air control and
   /// ground cast settings are all read from it, so it must be assigned before any of those members
   /// run.
   /// </summary>
   [SerializeField] protected EntityMobilityConfig of;

   /// <summary>
   /// Permanent immobility switch. IsImmobile is true while this is set or while immobilityTimer is
   /// above zero, so both must be cleared for the entity to move.
   /// </summary>
   protected bool immobile;
   /// <summary>
   /// Current mobility multiplier. While a timed change runs, OnUpdate lerps it from
   /// lastMobilityMod toward targetMobilityMod.
   /// </summary>
   protected float mobilityMod = 1;
   protected float lastMobilityMod;
   protected float targetMobilityMod;
   protected float motionSpeedMod = 1;
   protected float controllerHeightModifier = 1;
   protected float stepCyclePosition = 0.5f;
   protected float jumpHeightModifier = 1;
   /// <summary>
   /// Backing value for the fall height modifier property and for Get/Set/ResetFallHeightModifier.
   /// </summary>
   protected float fallHeightMinModifier = 1;
   protected float climbSpeedModifier = 1;
   protected float crouchSpeedModifier = 1;
   protected float runSpeedModifier = 1;
   protected float faceTrackMod = 1;
   protected float fallDamageMod = 1;
   protected float swimSpeedModifier = 1;
   protected float swimFlowForceModifier = 1;
   protected float wadeSpeedModifier = 1;
   
   const float groundCheckDistance = 3.5f;
   const float groundCheckOffset = 1.5f;
   /// <summary>
   /// Squared threshold for ShouldSave. 2.25 is 1.5 squared, so a non-player entity is saved only
   /// once it sits at least 1.5 units from its position at initialization.
   /// </summary>
   const float saveDistanceDeltaSq = 2.25f;
   const float knockbackForceMin = 0.025f;

   /// <summary>
   /// Countdown for a timed mobility change, paired with the total length it started with; (total -
   /// remaining) / total gives the blend fraction.
   /// </summary>
   float mobilityChangeTimer;
   float mobilityChangeTime;
   protected float immobilityTimer;
   protected float stillnessTimer;
   protected float stillnessForgivenessTimer;
   protected Vector3 gravityForce;
   protected Vector3 motionDirection;
   protected Vector3 motionVelocity;
   protected Vector3 knockbackForce;
   protected Vector3 startPosition;
   protected Quaternion startRotation;
   /// <summary>
   /// Ground, motion and water states are bit sets. The Last copies hold the previous state so that
   /// changes between updates can be detected.
   /// </summary>
   protected EntityMotionGroundFlags groundFlags;
   protected EntityMotionGroundFlags lastGroundFlags;
   protected SurfaceContact groundSurface;
   protected SurfaceOverride surfaceOverride;
   protected SurfaceContactOverride contactOverride;
   protected SurfaceContactFXTable surfaceFXTableOverride;
   protected SurfaceContactFXTable footfallFXTableOverride;
   protected EntityMotionModifierData motionModifierData;
   protected EntityMotionFlags allowMotionFlags;
   protected EntityMotionFlags motionFlags;
   protected EntityMotionFlags lastMotionFlags;
   protected EntityMobilityWaterFlags waterFlags;
   
   const string loadId = "mobility";
   /// <summary>
   /// Snapshot written by SaveData and read by LoadData. Rotation is kept as Euler angles and
   /// turned back into a quaternion on load.
   /// </summary>
   [Serializable]
   struct StateData
   {
      public Vector3 position;
      public Vector3 rotation;
      public bool immobility;
      public float immobilityTime;
   }
   
   public bool CanMove => !IsImmobile;
   /// <summary>
   /// True while the permanent switch is set or while any immobility time remains; a timer at zero
   /// or below does not immobilize on its own.
   /// </summary>
   public bool IsImmobile => immobile || immobilityTimer > 0;
   public float ImmobilizeTime
   {
      get => immobilityTimer;
      set => immobilityTimer = value;
   }
   public float MotionSpeedMod
   {
      get => motionSpeedMod;
      set => motionSpeedMod = value;
   }
   public float FaceTrackMod => faceTrackMod;
   public float Height => 0;
   public AITargetSize TargetSize => of.targetSize;
   /// <summary>
   /// These ground properties are views over single bits of groundFlags, and their protected
   /// setters set or clear only that bit.
   /// </summary>
   public bool IsGrounded { get => HasGroundFlags(EntityMotionGroundFlags.Grounded); protected set => SetGroundFlags(EntityMotionGroundFlags.Grounded, value); }
   public bool HasGroundSurface {get; protected set;}
   public bool OnPlatform { get => HasGroundFlags(EntityMotionGroundFlags.Platform); protected set => SetGroundFlags(EntityMotionGroundFlags.Platform, value); }
   public bool IsFalling { get => HasGroundFlags(EntityMotionGroundFlags.Falling); protected set => SetGroundFlags(EntityMotionGroundFlags.Falling, value); }
   public bool HasContactOverride {get; private set;}
   protected bool HasMotionModifiers { get; set; }
   protected int MotionModifierCount { get; set; }
   
   public bool IsCrouching => HasMotionFlags(EntityMotionFlags.Crouch);
   public bool IsRunning => HasMotionFlags(EntityMotionFlags.Run);
   public bool IsSneaking => HasMotionFlags(EntityMotionFlags.Sneak);
   public bool IsJumping => HasMotionFlags(EntityMotionFlags.Jump);
   public bool IsMantling => HasMotionFlags(EntityMotionFlags.Mantle);
   public bool IsClimbing => HasMotionFlags(EntityMotionFlags.Climb);
   public bool IsFlying => HasMotionFlags(EntityMotionFlags.Fly);
   public bool InWater => HasWaterFlags(EntityMobilityWaterFlags.Touch);
   public bool IsWading => HasWaterFlags(EntityMobilityWaterFlags.Wade);
   public bool IsSwimming => HasMotionFlags(EntityMotionFlags.Swim);
   public bool IsSwimmingOnSurface => IsSwimming && !IsUnderwater;
   public bool IsUnderwater => HasWaterFlags(EntityMobilityWaterFlags.Underwater);

   protected bool HasSurfaceOverride { get; set; }
   protected bool HasSurfaceFXTableOverride {get; set;}
   protected bool HasFootfallFXTableOverride {get; set;}

   protected bool WasGrounded
   {
      get { return HasLastGroundFlags(EntityMotionGroundFlags.Grounded); }
      set { SetLastGroundFlags(EntityMotionGroundFlags.Grounded, value); }
   }
   public float StillnessTime => stillnessTimer;
   public Vector3 MotionDirection => motionDirection;
   public Vector3 MotionVelocity => motionVelocity;
   protected PhysicsManager PhysicsManager => GameManager.PhysicsManager;
   public UnityEvent<GameObject> OnPhysicsDisabled;

   public string LoadID => loadId;
   /// <summary>
   /// Players are always saved. Other entities are saved only after moving far enough from their
   /// starting position, so a rotation change alone does not trigger a save.
   /// </summary>
   public virtual bool ShouldSave => Vector3.SqrMagnitude(tr.position - startPosition) >= saveDistanceDeltaSq || entityBehaviour is PlayerEntity;
    static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
    public SaveVersion SaveVersion => saveVersion;
    public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;
   
   public virtual object SaveData()
   {
      // Captures the current transform and both immobility values; the struct is boxed into the
      // returned object.
      return new StateData
      {
         position = tr.position,
         rotation = tr.rotation.eulerAngles,
         immobility = immobile,
         immobilityTime = immobilityTimer
      };
   }

   public virtual void LoadData(object dataIn)
   {
      // Data of any other type is ignored, which leaves the transform and immobility unchanged.
      if (dataIn is StateData data)
      {
         tr.SetPositionAndRotation(data.position, Quaternion.Euler(data.rotation));
         immobile = data.immobility;
         immobilityTimer = data.immobilityTime;

         // Wake is called only when a countdown was restored; a zero or negative time leaves the
         // sleep state as it is.
         if (immobilityTimer > 0)
         {
            Wake();
         }
      }
   }

   public override PropertyName GetComponentId()
   {
      return componentId;
   }
   
   protected override void OnEntityInitialize()
   {
      // Clears any cached ground contact and records the spawn pose that ShouldSave compares
      // against. The modifier data is then created, and the entity is registered so that this
      // component is included in saves.
      groundSurface = default;
      startPosition = tr.position;
      startRotation = tr.rotation;
      motionModifierData = new EntityMotionModifierData(1);
      SaveLoadManager.AddSaveComponent(entityBehaviour, this);
   }

   protected override void AddProperties()
   {
      // Each property pairs a setter with a getter. Switch-like properties travel in intValue,
      // where any positive value means on, and multipliers travel in floatValue.
      AddProperty(new EntityProperty(immobilityPropertyId, SetImmobilityPropertyValue, GetImmobilityPropertyResult));
      AddProperty(new EntityProperty(immobilityTimePropertyId, SetImmobilityTimePropertyValue, GetImmobilityTimePropertyResult));
      AddProperty(new EntityProperty(restrictCrouchPropertyId, SetRestrictCrouchPropertyValue, GetRestrictCrouchPropertyResult));
      AddProperty(new EntityProperty(controllerHeightModifierPropertyId, SetControllerHeightModifierPropertyValue, GetControllerHeightModifierPropertyResult));
      AddProperty(new EntityProperty(runSpeedModifierPropertyId, SetRunSpeedModifierPropertyValue, GetRunSpeedModifierPropertyResult));
      AddProperty(new EntityProperty(crouchSpeedModifierPropertyId, SetCrouchSpeedModifierPropertyValue, GetCrouchSpeedModifierPropertyResult));
      AddProperty(new EntityProperty(climbSpeedModifierPropertyId, SetClimbSpeedModifierPropertyValue, GetClimbSpeedModifierPropertyResult));
      AddProperty(new EntityProperty(surfaceFXTableOverridePropertyId, SetSurfaceFXTableOverridePropertyValue, GetSurfaceFXTableOverridePropertyResult));
      AddProperty(new EntityProperty(footfallFXTableOverridePropertyId, SetFootfallFXTableOverridePropertyValue, GetFootfallFXTableOverridePropertyResult));
      AddProperty(new EntityProperty(jumpHeightModifierPropertyId, SetJumpHeightModifierPropertyValue, GetJumpHeightModifierPropertyResult));
      AddProperty(new EntityProperty(fallHeightModifierPropertyId, SetFallHeightModifierPropertyValue, GetFallHeightModifierPropertyResult));
      AddProperty(new EntityProperty(swimSpeedModifierPropertyId, SetSwimSpeedModifierPropertyValue, GetSwimSpeedModifierPropertyResult));
      AddProperty(new EntityProperty(swimFlowForcePropertyId, SetSwimFlowForceModifierPropertyValue, GetSwimFlowForceModifierPropertyResult));
      AddProperty(new EntityProperty(wadeSpeedModifierPropertyId, SetWadeSpeedModifierPropertyValue, GetWadeSpeedModifierPropertyResult));
   }

   protected override void OnUpdate(float deltaTime)
   {
      // The snapshot is taken at the start of each update, so code running later in the frame can
      // compare motionFlags against HasLastMotionFlags to spot transitions.
      lastMotionFlags = motionFlags;

      // Example: a change from 1 to 0.5 over 2 seconds. After 0.5 s the timer is 1.5, so frac = (2
      // - 1.5) / 2 = 0.25 and mobilityMod = 0.875. On the last step the timer can drop below zero
      // and push frac above 1, but Mathf.Lerp clamps its fraction, so the value lands exactly on
      // the target.
      if (mobilityChangeTimer > 0)
      {
         mobilityChangeTimer -= deltaTime;
         float frac = (mobilityChangeTime - mobilityChangeTimer) / mobilityChangeTime;
         mobilityMod = Mathf.Lerp(lastMobilityMod, targetMobilityMod, frac);
         OnUpdateMobility();
      }
   }

   protected override bool ShouldSleep()
   {
      // The component stays awake while a mobility change is running, because only OnUpdate
      // advances it.
      if (mobilityChangeTimer > 0)
      {
         return false;
      }
      
      return true;
   }

   /// <summary>
   /// Base controller sizes are zero here and derived types supply real values. CheckAbove adds
   /// GetControllerHeight to its ray length, so in the base it measures from the origin.
   /// </summary>
   protected virtual float GetControllerBaseHeight()
   {
      return 0;
   }

   protected virtual Vector3 GetControllerBaseCenter()
   {
      return Vector3.zero;
   }

   protected virtual float GetControllerHeight()
   {
      return 0;
   }

   public float GetControllerHeightModifier()
   {
      return controllerHeightModifier;
   }

   /// <summary>
   /// Stores the multiplier and immediately hands it to ApplyControllerHeightModifier. That method
   /// is empty here, so the resize only happens in types that override it.
   /// </summary>
   public void SetControllerHeightModifier(float value)
   {
      controllerHeightModifier = value;
      ApplyControllerHeightModifier();
   }

   public void ResetControllerHeightModifier()
   {
      controllerHeightModifier = 1;
      ApplyControllerHeightModifier();
   }

   protected virtual void ApplyControllerHeightModifier()
   {
      
   }

   EntityPropertyResult GetControllerHeightModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = controllerHeightModifier;
      return result;
   }

   /// <summary>
   /// ApplyFloat is given the current value and its result becomes the new one. The result goes
   /// through the public setter, so the controller height is re-applied as well.
   /// </summary>
   void SetControllerHeightModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetControllerHeightModifier(propertyParams.ApplyFloat(controllerHeightModifier));
   }

   /// <summary>
   /// Moves the transform only; rotation and any stored velocity or forces are left as they are.
   /// </summary>
   public virtual void Teleport(Vector3 targetPosition)
   {
      tr.position = targetPosition;
   }
   
   public virtual void Teleport(Vector3 targetPosition, Quaternion targetRotation)
   {
      tr.SetPositionAndRotation(targetPosition, targetRotation);
   }

   /// <summary>
   /// Instant change. A change time of zero sets the multiplier at once and cancels any running
   /// blend.
   /// </summary>
   public void SetMobilityModifier(float modifier)
   {
      SetMobilityModifier(modifier, 0);
   }

   /// <summary>
   /// True if any of the given bits is allowed, not all of them. For example, asking about Crouch
   /// and Sneak together is true when only Sneak is allowed. Passing no bits returns false.
   /// </summary>
   public bool IsAllowedMotion(EntityMotionFlags flags)
   {
      return (allowMotionFlags & flags) > 0;
   }

   public void SetAllowedMotionFlags(EntityMotionFlags flags, bool value)
   {
      if (value)
      {
         allowMotionFlags |= flags;
      }
      else
      {
         allowMotionFlags &= ~flags;
      }
   }

   /// <summary>
   /// Same any-bit rule as IsAllowedMotion: with Run set and Crouch clear, HasMotionFlags(Crouch |
   /// Run) returns true.
   /// </summary>
   public bool HasMotionFlags(EntityMotionFlags flags)
   {
      return (motionFlags & flags) > 0;
   }

   /// <summary>
   /// Replaces the whole flag set, unlike the protected overload and Add/Remove, which change only
   /// the given bits.
   /// </summary>
   public void SetMotionFlags(EntityMotionFlags flags)
   {
      motionFlags = flags;
   }
   
   protected void SetMotionFlags(EntityMotionFlags flags, bool value)
   {
      if (value)
      {
         motionFlags |= flags;
      }
      else
      {
         motionFlags &= ~flags;
      }
   }

   public void AddMotionFlags(EntityMotionFlags flags)
   {
      motionFlags |= flags;
   }

   public void RemoveMotionFlags(EntityMotionFlags flags)
   {
      motionFlags &= ~flags;
   }

   public void ClearMotionFlags()
   {
      motionFlags = EntityMotionFlags.None;
   }
   
   protected bool HasLastMotionFlags(EntityMotionFlags flags)
   {
      return (lastMotionFlags & flags) > 0;
   }

   /// <summary>
   /// Overwriting the last flags changes what the next comparison against the current flags sees,
   /// until OnUpdate snapshots them again.
   /// </summary>
   public void SetLastMotionFlags(EntityMotionFlags flags)
   {
      lastMotionFlags = flags;
   }   

   protected void SetLastMotionFlags(EntityMotionFlags flags, bool value)
   {
      if (value)
      {
         lastMotionFlags |= flags;
      }
      else
      {
         lastMotionFlags &= ~flags;
      }
   }

   public void ClearLastMotionFlags()
   {
      lastMotionFlags = EntityMotionFlags.None;
   }

   /// <summary>
   /// The comparison is an exact float match against the current value, not against a pending
   /// target. Example: while blending toward 0.5 and currently at 0.8, a new call with 0.5 restarts
   /// the blend from 0.8 over the new change time.
   /// </summary>
   public void SetMobilityModifier(float modifier, float changeTime)
   {
      if (mobilityMod == modifier)
      {
         return;
      }
      
      lastMobilityMod = mobilityMod;

      // A positive change time starts a blend that OnUpdate finishes. Otherwise the value is
      // applied at once and OnUpdateMobility runs immediately.
      if (changeTime > 0)
      {
         targetMobilityMod = modifier;
         mobilityChangeTime = changeTime;
         mobilityChangeTimer = changeTime;
         Wake();
      }
      else
      {
         mobilityMod = modifier;
         mobilityChangeTimer = 0;
         OnUpdateMobility();
      }
   }

   protected virtual void OnUpdateMobility()
   {
      
   }

   protected virtual void UpdateStepCyclePosition(float distance, float cycleSpeed, float maxSpeed, float deltaTime)
   {
      
   }

   /// <summary>
   /// Returns the unsigned angle in degrees between the facing direction and the point, from 0 when
   /// straight ahead to 180 when directly behind. Height difference also counts, since the vector
   /// is not flattened.
   /// </summary>
   public float GetFaceAngle(Vector3 point)
   {
      Vector3 dir = point - tr.position;
      return Vector3.Angle(tr.forward, dir);
   }
   
   public float GetFaceDirAngle(Vector3 direction)
   {
      return Vector3.Angle(tr.forward, direction);
   }

   public void SetFaceTrackModifier(float modifier)
   {
      faceTrackMod = modifier;
   }

   protected virtual Vector3 GetOriginPosition()
   {
      return tr.position;
   }

   /// <summary>
   /// Also overwrites the cached motionDirection that the MotionDirection property returns.
   /// </summary>
   public virtual Vector3 GetMotionDirection()
   {
      motionDirection = tr.forward;
      return motionDirection;
   }

   public virtual Vector3 GetMotionVelocity()
   {
      return motionVelocity;
   }

   public void ClearMotionVelocity()
   {
      motionVelocity = Vector3.zero;
   }

   /// <summary>
   /// A modifier applies if it names motion flags and any of them is set, or if it names physics
   /// track flags and the listener on its bone reports any of them. A modifier with neither kind of
   /// flag never applies.
   /// </summary>
   protected virtual bool ShouldApplyMotionModifier(EntityMotionModifier modifier)
   {
      if (modifier.MotionFlags > 0 && HasMotionFlags(modifier.MotionFlags))
      {
         return true;
      }

      // The model check comes first, so an entity without a model skips the bone lookup.
      if (modifier.PhysicsTrackFlags > 0 && entityBehaviour.HasModel &&
          entityBehaviour.Model.TryGetPhysicsListener(modifier.PhysicsBone, out PhysicsListener listener) &&
          listener.HasPhysicsFlags(modifier.PhysicsTrackFlags))
      {
         return true;
      }
      
      return false;
   }

   protected EntityMotionModifierData TryApplyMotionModifierMin(EntityMotionModifier modifier, EntityMotionModifierData modifierData)
   {
      if (ShouldApplyMotionModifier(modifier))
      {
         modifierData.ApplyModifierMin(modifier);
      }

      return modifierData;
   }

   /// <summary>
   /// Folds each applicable modifier into the data in array order. The data is passed back and
   /// reassigned each time, so callers must use the returned value. An empty array returns the
   /// input unchanged.
   /// </summary>
   protected EntityMotionModifierData TryApplyMotionModifierMin(EntityMotionModifier[] modifiers, EntityMotionModifierData modifierData)
   {
      int modifierCount = modifiers.Length;

      if (modifierCount > 0)
      {
         for (int i = 0; i < modifierCount; i++)
         {
            modifierData = TryApplyMotionModifierMin(modifiers[i], modifierData);
         }
      }

      return modifierData;
   }

   protected EntityMotionModifierData TryApplyMotionModifierMax(EntityMotionModifier modifier, EntityMotionModifierData modifierData)
   {
      if (ShouldApplyMotionModifier(modifier))
      {
         modifierData.ApplyModifierMax(modifier);
      }

      return modifierData;
   }

   /// <summary>
   /// Same folding as the Min overload, except that each applicable modifier is combined through
   /// ApplyModifierMax.
   /// </summary>
   protected EntityMotionModifierData TryApplyMotionModifierMax(EntityMotionModifier[] modifiers, EntityMotionModifierData modifierData)
   {
      int modifierCount = modifiers.Length;

      if (modifierCount > 0)
      {
         for (int i = 0; i < modifierCount; i++)
         {
            modifierData = TryApplyMotionModifierMax(modifiers[i], modifierData);
         }
      }

      return modifierData;  
   }

   /// <summary>
   /// Immobile entities ignore knockback, as do configs with a knockback strength of zero or less.
   /// Example: strength 2 and force (0, 0, 3) adds (0, 0, 6). If the accumulated force then exceeds
   /// KnockbackForceMax, it is scaled back to that length with its direction kept.
   /// </summary>
   public virtual void AddKnockbackForce(Vector3 force)
   {
      if (IsImmobile)
      {
         return;
      }

      if (of.Physics.KnockbackStrength > 0)
      {
         force *= of.Physics.KnockbackStrength;
         knockbackForce += force;
         knockbackForce = Vector3.ClampMagnitude(knockbackForce, of.Physics.KnockbackForceMax);
      }
   }

   /// <summary>
   /// Both overloads turn direction and strength into a single vector and reuse the scaling and
   /// clamping above.
   /// </summary>
   public virtual void AddKnockbackForce(PhysicsForceConfig forceConfig)
   {
      AddKnockbackForce(forceConfig.Direction * forceConfig.Strength);
   }

   public virtual void AddKnockbackForce(PhysicsForceParams forceParams)
   {
      AddKnockbackForce(forceParams.direction * forceParams.strength);
   }

   public LayerMask GetGroundLayers()
   {
      return of.Physics.GroundCastLayers;
   }

   /// <summary>
   /// Pushes along the current gravity direction at the configured ground force strength, with no
   /// delta time factor.
   /// </summary>
   protected Vector3 GetGroundForce()
   {
      return CalculateGravityDirection() * of.Physics.GroundForceStrength;
   }

   /// <summary>
   /// Any-bit test, like the motion flag checks.
   /// </summary>
   public bool HasGroundFlags(EntityMotionGroundFlags flags)
   {
      return (groundFlags & flags) > 0;
   }

   protected bool HasLastGroundFlags(EntityMotionGroundFlags flags)
   {
      return (lastGroundFlags & flags) > 0;
   }

   protected void AddGroundFlags(EntityMotionGroundFlags flags)
   {
      groundFlags |= flags;
   }

   /// <summary>
   /// Replaces all ground flags; the bool overload and Add/Remove touch only the given bits.
   /// </summary>
   protected void SetGroundFlags(EntityMotionGroundFlags flags)
   {
      groundFlags = flags;
   }

   protected void SetGroundFlags(EntityMotionGroundFlags flags, bool value)
   {
      if (value)
      {
         groundFlags |= flags;
      }
      else
      {
         groundFlags &= ~flags;
      }
   }

   public void RemoveGroundFlags(EntityMotionGroundFlags flags)
   {
      groundFlags &= ~flags;
   }

   protected void SetLastGroundFlags(EntityMotionGroundFlags flags, bool value)
   {
      if (value)
      {
         lastGroundFlags |= flags;
      }
      else
      {
         lastGroundFlags &= ~flags;
      }
   }

   /// <summary>
   /// Uses the configured cast distance and layers, marking the contact as a footstep with every
   /// contact flag.
   /// </summary>
   public virtual bool FindGroundSurface(out SurfaceContact contact)
   {
      return FindGroundSurface(of.Physics.GroundCastDistance, of.Physics.GroundCastLayers, SurfaceContactTypes.Footstep, SurfaceContactFlags.All, out contact);
   }
   
   public virtual bool FindGroundSurface(float distance, LayerMask groundLayer, SurfaceContactTypes contactType, SurfaceContactFlags contactFlags, out SurfaceContact contact)
   {
      // The ray starts 1.5 units above the origin in world Y but travels along the entity's down
      // vector. For an upright entity it therefore reaches distance minus 1.5 below the origin; a
      // cast distance of 2 reaches 0.5 below the feet. Trigger colliders are included.
      bool found = false;
      Vector3 position = GetOriginPosition();
      Vector3 groundDir = -tr.up;
      
      // push the check upwards a little for inclines to work better
      position.y = position.y + groundCheckOffset;
      // On a miss, the out contact still holds the last surface found and HasGroundSurface becomes
      // false, so callers must check the return value rather than the contact.
      contact = groundSurface;
      RaycastHit hit = ReusableArrayHolder.RaycastHits[0];

      if (UnityEngine.Physics.Raycast(position, groundDir, out hit, distance, groundLayer, QueryTriggerInteraction.Collide))
      {
         contact.collider = hit.collider;
         contact.point = hit.point;
         contact.normal = hit.normal;
         contact.triangleIndex = hit.triangleIndex;
         contact.contactType = contactType;
         contact.contactFlags = contactFlags;
         contact.surfaceType = SurfaceLookup.GetSurfaceType(hit);
         // Caches the hit so that later misses fall back to it.
         groundSurface = contact;
         found = true;
      }
      
      HasGroundSurface = found;
      return found;
   }

   /// <summary>
   /// Needs both the tag and the component on the contact's collider. The result comes back through
   /// the out parameter, and HasSurfaceOverride mirrors whether it was found.
   /// </summary>
   protected bool TryFindSurfaceOverride(SurfaceContact surfaceContact, out SurfaceOverride surfaceOverride)
   {
      bool found = false;
      Collider c = surfaceContact.collider;

      if (c.CompareTag("SurfaceOverride") && c.TryGetComponent(out surfaceOverride))
      {
         found = true;
      }
      else
      {
         surfaceOverride = null;
      }

      HasSurfaceOverride = found;
      return found;
   }

   /// <summary>
   /// Passing null behaves like ClearSurfaceOverride.
   /// </summary>
   public void SetSurfaceOverride(SurfaceOverride surfaceOverride)
   {
      this.surfaceOverride = surfaceOverride;
      HasSurfaceOverride = surfaceOverride != null;
   }

   public void ClearSurfaceOverride()
   {
      surfaceOverride = null;
      HasSurfaceOverride = false;
   }

   public void SetContactOverride(SurfaceContactOverride contactOverride)
   {
      this.contactOverride = contactOverride;
      HasContactOverride = contactOverride != null;
   }

   public virtual bool ShouldPlayContactOverride(SurfaceContactOverride contactOverride)
   {
      return true;
   }

   /// <summary>
   /// Only the flag is cleared and the stored reference remains, so readers must check
   /// HasContactOverride before using it.
   /// </summary>
   public void ClearContactOverride()
   {
      HasContactOverride = false;
   }

   public void SetSurfaceFXTableOverride(SurfaceContactFXTable surfaceFXTable)
   {
      surfaceFXTableOverride = surfaceFXTable;
      HasSurfaceFXTableOverride = surfaceFXTable != null;
   }

   public void ClearSurfaceFXTableOverride()
   {
      surfaceFXTableOverride = null;
      HasSurfaceFXTableOverride = false;
   }

   /// <summary>
   /// Reports only whether an override is set, as 1 or 0, not which table it is.
   /// </summary>
   EntityPropertyResult GetSurfaceFXTableOverridePropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.intValue = HasSurfaceFXTableOverride ? 1 : 0;
      return result;
   }

   void SetSurfaceFXTableOverridePropertyValue(EntityPropertyParams propertyParams)
   {
      // A positive intValue sets the override only if objectValue is a SurfaceContactFXTable; with
      // no object or another type, nothing changes and any previous override stays. Zero or
      // negative clears it.
      if (propertyParams.intValue > 0)
      {
         if (propertyParams.objectValue)
         {
            if (propertyParams.objectValue as SurfaceContactFXTable is {} fxTable)
            {
               SetSurfaceFXTableOverride(fxTable);
            }
         }
      }
      else
      {
         ClearSurfaceFXTableOverride();
      }
   }

   public void SetFootfallFXTableOverride(SurfaceContactFXTable footfallFXTable)
   {
      footfallFXTableOverride = footfallFXTable;
      HasFootfallFXTableOverride = footfallFXTable != null;
   }

   public void ClearFootfallFXTableOverride()
   {
      footfallFXTableOverride = null;
      HasFootfallFXTableOverride = false;
   }

   EntityPropertyResult GetFootfallFXTableOverridePropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.intValue = HasFootfallFXTableOverride ? 1 : 0;
      return result;
   }

   /// <summary>
   /// Same rules as the surface FX table property: positive with a matching table sets it, positive
   /// otherwise leaves it unchanged, and zero or below clears it.
   /// </summary>
   void SetFootfallFXTableOverridePropertyValue(EntityPropertyParams propertyParams)
   {
      if (propertyParams.intValue > 0)
      {
         if (propertyParams.objectValue)
         {
            if (propertyParams.objectValue as SurfaceContactFXTable is {} fxTable)
            {
               SetFootfallFXTableOverride(fxTable);
            }
         }
      }
      else
      {
         ClearFootfallFXTableOverride();
      }
   }
   
   /// <summary>
   /// The base version finds nothing; derived types supply the lookup.
   /// </summary>
   public virtual bool TryGetSurfaceContactFX(SurfaceContactTypes contactType, SurfaceTypes surfaceType, out SurfaceContactFXConfig surfaceContactFX)
   {
      surfaceContactFX = null;
      return false;
   }

   public virtual void PlayContactFX(SurfaceContactTypes contactType)
   {
      
   }

   public virtual void PlayContactFX(SurfaceContactTypes contactType, Transform parent)
   {
      
   }

   /// <summary>
   /// Takes collider, point and normal from the contact and parents the effect under the
   /// generator's dynamic transform.
   /// </summary>
   protected void CreateContactFX(SurfaceContactFXConfig fx, SurfaceContact contact, 
      EntitySoundChannelKey soundChannelKey, SoundParams soundParams)
   {
      CreateContactFX(fx, contact.collider, contact.point, contact.normal, GameObjectGenerator.DynamicTransform, soundChannelKey, soundParams);
   }

   protected void CreateContactFX(SurfaceContactFXConfig fx, Collider collider, Vector3 point, Vector3 normal, Transform parent, 
      EntitySoundChannelKey soundChannelKey, SoundParams soundParams)
   {
      // push the contact point out a little bit to fix any z-fighting issues on contact decals
      Vector3 contactPosition = point + (normal * 0.02f);
      Vector3 up = new(0, 1, 0);
      // Decal and effect face along the surface normal, using world up as the reference.
      Quaternion lookRot = Quaternion.LookRotation(normal, up);
      
      if (fx.contactDecal)
      {
         // The decal is parented to the hit collider's transform so that it moves with the
         // surface; the particle effect goes under the given parent instead.
         GameObjectGenerator.Create(fx.contactDecal, contactPosition, lookRot, collider.transform, true);
      }
      
      if (fx.contactFX)
      {
         VFXSystem vfx = GameObjectGenerator.Create<VFXSystem>(fx.contactFX, contactPosition, lookRot, parent, true);
      
         // When the config has a sound, it is handed to the VFX system together with the sound
         // parameters; otherwise the effect plays without one.
         if (fx.contactSound)
         {
            vfx.Play(fx.contactSound, soundParams);
         }
         else
         {
            vfx.Play();
         }
      }
      
      // The same sound is also played through the entity's sound component on the given channel,
      // when the entity has one.
      if (fx.contactSound && entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
      {
         sound.PlaySound(fx.contactSound, soundChannelKey, soundParams);
      }
   }

   /// <summary>
   /// True for any non-zero gravity force. float.Epsilon is the smallest positive float, so in
   /// practice only a zero vector reads as no force.
   /// </summary>
   public bool HasGravityForce()
   {
      return gravityForce.sqrMagnitude >= float.Epsilon;
   }

   protected virtual float GetTerminalVelocity()
   {
      return of.Physics.TerminalVelocity;
   }

   protected virtual Vector3 CalculateGravityDirection()
   {
      return PhysicsManager.GravityDirection;
   }

   protected virtual float CalculateGravityStrength()
   {
      return of.Physics.GravityStrength;
   }

   /// <summary>
   /// Gravity for one step only: direction times strength times delta time, with no terminal
   /// velocity limit. Example: strength 20 and a step of 0.02 give a change of 0.4 along the
   /// gravity direction.
   /// </summary>
   protected virtual Vector3 CalculateGravityForce(float deltaTime)
   {
      Vector3 gravityDir = CalculateGravityDirection();
      float gravityMag = CalculateGravityStrength();
      return gravityDir * (gravityMag * deltaTime);
   }

   /// <summary>
   /// Adds one step of gravity to the passed force and then limits the result with
   /// ApplyTerminalVelocity, so repeated calls accelerate only up to that limit.
   /// </summary>
   protected virtual Vector3 ApplyGravityForce(Vector3 force, float deltaTime)
   {
      Vector3 gravityDir = CalculateGravityDirection();
      float gravityMag = CalculateGravityStrength();
      // apply gravitational forces
      force += gravityDir * (gravityMag * deltaTime);

      force = ApplyTerminalVelocity(force);
      return force;
   }

   protected virtual Vector3 ApplyTerminalVelocity(Vector3 force)
   {
      float terminalVelocity = GetTerminalVelocity();
      force = MathHelper.ClampIndividual(force, terminalVelocity);
      return force;
   }

   public Vector3 GetGravityForce()
   {
      return gravityForce;
   }

   public void ClearGravityForce()
   {
      gravityForce = Vector3.zero;
   }

   public float GetAirControlAcceleration()
   {
      return of.Physics.AirAcceleration;
   }   

   public float GetAirControlInertiaModifier()
   {
      return of.Physics.AirInertiaMod;
   }

   public float GetAirControlModifier(EntityMotionDirectionFlags directionFlags)
   {
      return of.GetAirControlModifier(directionFlags);
   }

   public void SetFallDamageModifier(float modifier)
   {
      fallDamageMod = modifier;
   }

   /// <summary>
   /// CheckAbove casts straight up in world space from the origin position. The distance-only
   /// overloads add the controller height, so the extra distance is measured from the top of the
   /// controller. Triggers count as blocking.
   /// </summary>
   protected bool CheckAbove(float distance)
   {
      return CheckAbove(GetOriginPosition(), GetControllerHeight() + distance, GetGroundLayers());
   }

   protected bool CheckAbove(float distance, LayerMask blockLayer)
   {
      return CheckAbove(GetOriginPosition(), GetControllerHeight() + distance, blockLayer);
   }

   protected bool CheckAbove(Vector3 point, float distance)
   {
      return CheckAbove(point, distance, GetGroundLayers());
   }
   
   protected bool CheckAbove(Vector3 point, float distance, LayerMask blockLayer)
   {
      Vector3 direction = new Vector3(0, 1, 0);
      return UnityEngine.Physics.Raycast(point, direction, out RaycastHit hit, distance, blockLayer, QueryTriggerInteraction.Collide);
   }

   /// <summary>
   /// Casts straight down in world space and lets the caller choose whether triggers count.
   /// </summary>
   protected bool CheckBelow(Vector3 point, float distance, LayerMask blockLayer, QueryTriggerInteraction queryTriggerInteraction)
   {
      Vector3 direction = new Vector3(0, -1, 0);
      return CastDirection(point, direction, distance, blockLayer, queryTriggerInteraction);
   }

   protected bool CastDirection(Vector3 point, Vector3 direction, float distance, LayerMask blockLayer, QueryTriggerInteraction queryTriggerInteraction)
   {
      return UnityEngine.Physics.Raycast(point, direction, distance, blockLayer, queryTriggerInteraction);
   }

   protected bool CastDirection(Vector3 point, Vector3 direction, out RaycastHit hit, float distance, LayerMask blockLayer, QueryTriggerInteraction queryTriggerInteraction)
   {
      return UnityEngine.Physics.Raycast(point, direction, out hit, distance, blockLayer, queryTriggerInteraction);
   }

   public void SetRunMode(bool value)
   {
      SetMotionFlags(EntityMotionFlags.Run, value);
   }

   public virtual float GetRunSpeedModifier()
   {
      return runSpeedModifier;
   }
   
   public void SetRunSpeedModifier(float value)
   {
      runSpeedModifier = value;
   }

   public void ResetRunSpeedModifer()
   {
      runSpeedModifier = 1;
   }

   EntityPropertyResult GetRunSpeedModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = runSpeedModifier;
      return result;
   }

   void SetRunSpeedModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetRunSpeedModifier(propertyParams.ApplyFloat(runSpeedModifier));
   }

   public void SetSneakMode(bool value)
   {
      SetMotionFlags(EntityMotionFlags.Sneak, value);
   }

   public void SetAllowSneak(bool value)
   {
      SetAllowedMotionFlags(EntityMotionFlags.Sneak, value);
   }

   public void SetJumpHeightModifier(float value)
   {
      jumpHeightModifier = value;
   }

   public void ResetJumpHeightModifier()
   {
      jumpHeightModifier = 1;      
   }

   protected virtual void ApplyJumpHeightModifier()
   {
      
   }

   EntityPropertyResult GetJumpHeightModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = jumpHeightModifier;
      return result;
   }

   void SetJumpHeightModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetJumpHeightModifier(propertyParams.ApplyFloat(jumpHeightModifier));
   }

   public float GetFallHeightModifier()
   {
      return fallHeightMinModifier;
   }

   public void SetFallHeightModifier(float value)
   {
      fallHeightMinModifier = value;
      ApplyControllerHeightModifier();
   }

   public void ResetFallHeightModifier()
   {
      fallHeightMinModifier = 1;
      ApplyControllerHeightModifier();
   }

   protected virtual void ApplyFallHeightModifier()
   {
      
   }

   EntityPropertyResult GetFallHeightModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = fallHeightMinModifier;
      return result;
   }

   void SetFallHeightModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetFallHeightModifier(propertyParams.ApplyFloat(fallHeightMinModifier));
   }

   /// <summary>
   /// Uses the derived transition speed, which is 0 in the base, and plays effects.
   /// </summary>
   public void SetCrouchMode(bool value)
   {
      SetCrouchMode(value, GetCrouchTransitionSpeed(), true);
   }

   public void SetCrouchMode(bool value, float speed)
   {
      SetCrouchMode(value, speed, true);
   }

   /// <summary>
   /// If crouching is not allowed, the request is forced to standing. ApplyCrouch runs only when
   /// the crouch state actually changes, so repeated calls with the same value only rewrite the
   /// flag.
   /// </summary>
   public void SetCrouchMode(bool value, float speed, bool playFX)
   {
      bool wasCrouch = IsCrouching;

      if (!IsAllowedMotion(EntityMotionFlags.Crouch))
      {
         value = false;
      }

      SetMotionFlags(EntityMotionFlags.Crouch, value);

      if (value != wasCrouch)
      {
         ApplyCrouch(value, speed, playFX);
      }
   }

   public void SetAllowCrouch(bool value)
   {
      // Disallowing while crouched stands the entity up through the usual transition. Allowing it
      // when something lies within 0.25 above the controller forces a crouch with speed 0. In
      // every other case the current stance is kept.
      SetAllowedMotionFlags(EntityMotionFlags.Crouch, value);
            
      if (IsCrouching && !value)
      {
         SetCrouchMode(false);
      }
      else if (value && CheckAbove(0.25f))
      {
         SetCrouchMode(true, 0);
      }
   }

   public float GetCrouchSpeedModifier()
   {
      return crouchSpeedModifier;
   }
   
   public void SetCrouchSpeedModifier(float value)
   {
      crouchSpeedModifier = value;
   }

   public void ResetCrouchSpeedModifier()
   {
      crouchSpeedModifier = 1;
   }

   /// <summary>
   /// Standing is possible when nothing lies within 0.25 units above the controller top.
   /// </summary>
   public virtual bool CanStand()
   {
      return !CheckAbove(0.25f);
   }

   protected virtual float GetCrouchTransitionSpeed()
   {
      return 0;
   }
   
   protected virtual float GetCrouchHeightOffset()
   {
      return 0;
   }

   protected virtual void ApplyCrouch(bool value, float speed, bool playFX)
   {
      
   }
   
   EntityPropertyResult GetCrouchSpeedModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = crouchSpeedModifier;
      return result;
   }

   void SetCrouchSpeedModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetCrouchSpeedModifier(propertyParams.ApplyFloat(crouchSpeedModifier));
   }

   /// <summary>
   /// The restrict property is the inverse of the allowed bit: 1 means crouching is disallowed.
   /// </summary>
   EntityPropertyResult GetRestrictCrouchPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.intValue = !IsAllowedMotion(EntityMotionFlags.Crouch) ? 1 : 0;
      return result;
   }

   void SetRestrictCrouchPropertyValue(EntityPropertyParams propertyParams)
   {
      // A positive value disallows crouching, and anything else allows it; both go through
      // SetAllowCrouch, so the stance may change at once.
      SetAllowCrouch(propertyParams.intValue > 0 ? false : true);
   }

   public float GetClimbSpeedModifier()
   {
      return climbSpeedModifier;
   }
   
   public void SetClimbSpeedModifier(float value)
   {
      climbSpeedModifier = value;
   }

   public void ResetClimbSpeedModifier()
   {
      climbSpeedModifier = 1;
   }

   EntityPropertyResult GetClimbSpeedModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = climbSpeedModifier;
      return result;
   }

   void SetClimbSpeedModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetClimbSpeedModifier(propertyParams.ApplyFloat(climbSpeedModifier));
   }

   /// <summary>
   /// ApplySwim runs only when the swim flag actually changes.
   /// </summary>
   public void SetSwimMode(bool value)
   {
      bool wasSwim = IsSwimming;
      SetMotionFlags(EntityMotionFlags.Swim, value);

      if (wasSwim != value)
      {
         ApplySwim(value);
      }
   }

   public void SetSwimSpeedModifier(float value)
   {
      swimSpeedModifier = value;
   }

   EntityPropertyResult GetSwimSpeedModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = swimSpeedModifier;
      return result;
   }

   void SetSwimSpeedModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetSwimSpeedModifier(propertyParams.ApplyFloat(swimSpeedModifier));
   }

   public void SetWadeSpeedModifier(float value)
   {
      wadeSpeedModifier = value;
   }

   EntityPropertyResult GetWadeSpeedModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = wadeSpeedModifier;
      return result;
   }

   void SetWadeSpeedModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetWadeSpeedModifier(propertyParams.ApplyFloat(wadeSpeedModifier));
   }

   public void SetSwimFlowForceModifier(float value)
   {
      swimFlowForceModifier = value;      
   }

   EntityPropertyResult GetSwimFlowForceModifierPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = swimFlowForceModifier;
      return result;
   }

   void SetSwimFlowForceModifierPropertyValue(EntityPropertyParams propertyParams)
   {
      SetSwimFlowForceModifier(propertyParams.ApplyFloat(swimFlowForceModifier));
   }

   public void ResetSwimSpeedModifier()
   {
      swimSpeedModifier = 1;
   }

   protected virtual float GetSwimControllerHeightOffset()
   {
      return 0;
   }

   protected virtual float GetSwimTransitionSpeed()
   {
      return 0;
   }

   protected virtual void ApplySwim(bool value)
   {
      
   }

   public bool HasWaterFlags(EntityMobilityWaterFlags flags)
   {
      return (waterFlags & flags) > 0;
   }

   /// <summary>
   /// Replaces all water flags at once; InWater, IsWading and IsUnderwater each read a single bit
   /// from this set.
   /// </summary>
   protected void SetWaterFlags(EntityMobilityWaterFlags flags)
   {
      waterFlags = flags;
   }      

   protected virtual bool IsStill()
   {
      return false;
   }

   protected virtual void UpdateStillness(float deltaTime)
   {
   }

   /// <summary>
   /// Sets only the permanent switch; a running immobility time still keeps IsImmobile true.
   /// </summary>
   public virtual void SetImmobility(bool immobile)
   {
      this.immobile = immobile;
   }

   /// <summary>
   /// Overwrites any remaining time, and zero or a negative value ends timed immobility.
   /// </summary>
   public virtual void SetImmobilityTime(float time)
   {
      immobilityTimer = time;
   }

   EntityPropertyResult GetImmobilityPropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.intValue = IsImmobile ? 1 : 0;
      return result;
   }

   EntityPropertyResult GetImmobilityTimePropertyResult()
   {
      EntityPropertyResult result = EntityPropertyResult.Default;
      result.floatValue = immobilityTimer;
      return result;
   }   

   /// <summary>
   /// A positive intValue means immobile, and anything else releases the permanent switch.
   /// </summary>
   void SetImmobilityPropertyValue(EntityPropertyParams propertyParams)
   {
      SetImmobility(propertyParams.intValue > 0);
   }

   void SetImmobilityTimePropertyValue(EntityPropertyParams propertyParams)
   {
      // Uses floatValue directly rather than ApplyFloat, so the property always replaces the
      // remaining time.
      SetImmobilityTime(propertyParams.floatValue);
   }
   
   protected override void OnPreDestroy()
   {
      // Unregisters by game object, matching the registration made in OnEntityInitialize.
      SaveLoadManager.RemoveSaveObject(gameObject);
   }
}
}
