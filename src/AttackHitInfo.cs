/*
 * Carries everything about one attack hit: the filters that decide what it may affect, the damage
 * and force to apply, the contact geometry, the objects involved and the surface effects to spawn.
 * One instance is meant to be reused. ApplyValues copies another hit into it and Clear resets it,
 * and both work through the damageEvent object that the constructor creates. Hit, target and sense
 * flags match on any shared bit, while contact flags need every requested bit.
 */
using UnityEngine;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Weapons;
using Elnevel.World;
using Elnevel.FX;

namespace Elnevel
{
  [System.Serializable]
  public class AttackHitInfo
  {
    public WeaponAttackLink weaponLink;

    public AttackHitFlags hitFlags;

    [EnumMask] public AttackTargetHitFlags targetFlags;

    public AISenseHitFlags senseFlags;

    public LayerMask hitLayer;
    public int hitCountMax;

    public int hitboxIndex;

    public DamageEventInfo damageEvent;

    public PhysicsForceParams force;

    public EntityEffect effect;

    public Vector3 origin;
    public Vector3 point;
    public Vector3 forward;
    public Vector3 normal;
    public Vector3 direction;

    public GameObject source;
    public GameObject instigator;
    public GameObject tracer;

    public FXSystem worldFX;

    public SurfaceContactFlags contactFlags;
    public SurfaceContactFXTable contactTable;

    public int contactCountMax;
    public EntityBoneAttachParams[] contactAttachments;

    public WeaponGuardResult guardResult;

    /// <summary>
    /// Creates the damage event up front because ApplyValues and Clear call into it and would throw
    /// on null.
    /// </summary>
    public AttackHitInfo()
    {
      damageEvent = new DamageEventInfo();
    }

    public DamageEventInfo DamageEvent => damageEvent;

    /// <summary>
    /// Copies every field from attackEvent. The damage event is filled in place rather than
    /// replaced, so this instance keeps its own damage object. The contactAttachments array and the
    /// GameObject references end up shared with attackEvent.
    /// </summary>
    public void ApplyValues(AttackHitInfo attackEvent)
    {
      weaponLink = attackEvent.weaponLink;
      hitFlags = attackEvent.hitFlags;

      targetFlags = attackEvent.targetFlags;
      senseFlags = attackEvent.senseFlags;

      hitLayer = attackEvent.hitLayer;
      hitCountMax = attackEvent.hitCountMax;
      hitboxIndex = attackEvent.hitboxIndex;

      source = attackEvent.source;
      instigator = attackEvent.instigator;

      force = attackEvent.force;

      effect = attackEvent.effect;

      origin = attackEvent.origin;
      point = attackEvent.point;
      forward = attackEvent.forward;
      normal = attackEvent.normal;
      direction = attackEvent.direction;

      tracer = attackEvent.tracer;

      worldFX = attackEvent.worldFX;

      contactFlags = attackEvent.contactFlags;

      contactTable = attackEvent.contactTable;

      contactCountMax = attackEvent.contactCountMax;

      contactAttachments = attackEvent.contactAttachments;

      guardResult = attackEvent.guardResult;

      damageEvent.ApplyValues(attackEvent.DamageEvent);
    }

    /// <summary>
    /// True when any requested bit is set: with hitFlags A|B, asking for B|C gives true.
    /// </summary>
    public bool HasHitFlags(AttackHitFlags flags)
    {
      return (hitFlags & flags) != AttackHitFlags.None;
    }

    public bool HasTargetFlags(AttackTargetHitFlags flags)
    {
      return (targetFlags & flags) != AttackTargetHitFlags.None;
    }

    public bool AllowHitLayer(GameObject gameObject)
    {
      return LayerHelper.Contains(hitLayer, gameObject);
    }

    public bool HasSenseFlags(AISenseHitFlags flags)
    {
      return (senseFlags & flags) != AISenseHitFlags.None;
    }

    /// <summary>
    /// Replaces the damage event; passing null makes later ApplyValues and Clear calls throw.
    /// </summary>
    public void SetDamageEvent(DamageEventInfo damageEvent)
    {
      this.damageEvent = damageEvent;
    }

    /// <summary>
    /// Unlike the other flag checks, this needs every requested bit: with contactFlags A|B, asking
    /// for A gives true but A|C gives false, and asking for None always gives false.
    /// </summary>
    public bool HasContactFlags(SurfaceContactFlags flags)
    {
      return contactFlags != SurfaceContactFlags.None
        && flags != SurfaceContactFlags.None
        && (contactFlags & flags) == flags;
    }

    /// <summary>
    /// Returns every field to its empty value; the damage event is cleared in place so the same
    /// object is reused.
    /// </summary>
    public void Clear()
    {
      weaponLink = new WeaponAttackLink();
      hitFlags = AttackHitFlags.None;

      targetFlags = AttackTargetHitFlags.None;
      senseFlags = AISenseHitFlags.None;

      hitLayer = 0;
      hitCountMax = 0;
      hitboxIndex = 0;

      damageEvent.Clear();

      force = new PhysicsForceParams();

      effect = null;

      origin = new Vector3();
      point = new Vector3();
      forward = new Vector3();
      normal = new Vector3();
      direction = new Vector3();

      source = null;
      instigator = null;
      tracer = null;

      worldFX = null;

      contactFlags = SurfaceContactFlags.None;
      contactTable = null;

      contactCountMax = 0;
      contactAttachments = null;

      guardResult = WeaponGuardResult.None;
    }
  }
}
