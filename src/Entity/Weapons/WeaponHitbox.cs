/*
 * Turns a weapon's physical contacts into hits. Collision and trigger entries each build a
 * SurfaceContact and pass it to OnImpactSurface. That method fills the stored attack and damage
 * events, then hands the target to the weapon's CanHitTarget and OnHitTarget. Contacts are ignored
 * until SetTargetAttackEvent has been called, and the hitbox starts inactive.
 */
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponHitbox : EntityHitbox
	{
		[SerializeField] private DamageConfig damageConfig;

		[SerializeField] private FireSource fireSource;

		private WeaponEntity weapon;
		private AttackHitInfo targetEvent;
		private SurfaceContact surfaceContact;

		private bool HasWeapon { get; set; }
		private bool HasCreatedTargetAttackEvent { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			surfaceContact = default(SurfaceContact);
		}

		private void Start()
		{
			SetActive(false);
		}

		protected override float GetSpeedModifier()
		{
			if (HasWeapon)
			{
				return weapon.AttackSpeedModifier;
			}

			return 1f;
		}

		public void SetWeapon(WeaponEntity weapon)
		{
			this.weapon = weapon;
			HasWeapon = weapon != null;
		}

		public void SetTargetAttackEvent(AttackHitInfo attackEvent)
		{
			if (!HasCreatedTargetAttackEvent)
			{
				// One AttackHitInfo is created on first use and then overwritten through
				// ApplyValues on each later call, so every hit reuses the same object.
				targetEvent = new AttackHitInfo();
				HasCreatedTargetAttackEvent = true;
			}

			targetEvent.ApplyValues(attackEvent);
		}

		private void OnCollisionEnter(Collision collision)
		{
			if (!HasCreatedTargetAttackEvent)
			{
				return;
			}

			Collider otherCollider = collision.collider;
			// Only the first contact point supplies the hit position and normal.
			ContactPoint contactPoint = collision.GetContact(0);

			surfaceContact = default(SurfaceContact);
			surfaceContact.collider = otherCollider;
			surfaceContact.point = contactPoint.point;
			surfaceContact.normal = contactPoint.normal;
			surfaceContact.contactFlags = SurfaceContactFlags.All;
			surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(collision.collider);

			OnImpactSurface(surfaceContact);
		}

		private void OnTriggerEnter(Collider other)
		{
			if (!HasCreatedTargetAttackEvent)
			{
				return;
			}

			surfaceContact = default(SurfaceContact);
			surfaceContact.collider = other;
			// Triggers give no contact point, so the hitbox's own position is used. The normal
			// faces back toward the instigator, or runs along the other collider's forward when
			// there is no instigator.
			surfaceContact.point = tr.position;
			surfaceContact.normal = targetEvent.instigator ? -targetEvent.instigator.transform.forward : other.transform.forward;
			surfaceContact.contactFlags = SurfaceContactFlags.Origin | SurfaceContactFlags.Ignore;
			surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(other);

			OnImpactSurface(surfaceContact);
		}

		public bool OnImpactSurface(SurfaceContact surfaceContact)
		{
			Collider otherCollider = surfaceContact.collider;

			// This is a first guess at a damageable target; a hitbox on the collider overrides it
			// below with the hitbox's owner and index.
			bool canDamage = otherCollider.TryFindEntity(out EntityBehaviour hitEntity);
			int hitboxIndex = -1;

			if (fireSource)
			{
				// With a fire source attached, hits only count while it is burning.
				if (!fireSource.IsBurning)
				{
					return false;
				}
			}

			if (otherCollider.TryGetComponent(out EntityHitbox otherHitbox))
			{
				hitEntity = otherHitbox.Owner;
				hitboxIndex = otherHitbox.HitboxIndex;

				if (HasWeapon)
				{
					// Skip self-damage.
					if (otherHitbox.Owner == weapon || otherHitbox.Owner == weapon.Owner)
					{
						return false;
					}
				}

				canDamage = hitEntity != null;
			}

			// Hits on this hitbox's own collider are ignored, as are hits before an attack event
			// is set or without a weapon.
			if (otherCollider != Collider && HasCreatedTargetAttackEvent && weapon)
			{
				DamageEventInfo damageEvent = targetEvent.DamageEvent;

				if (damageConfig)
				{
					damageEvent.ApplyValues(damageConfig);
				}

				damageEvent.source = weapon.gameObject;
				damageEvent.origin = weapon.Position;
				damageEvent.point = surfaceContact.point;
				damageEvent.normal = surfaceContact.normal;

				targetEvent.point = surfaceContact.point;
				targetEvent.normal = surfaceContact.normal;
				// The direction runs from the attack event's origin to the contact point.
				targetEvent.direction = (targetEvent.point - targetEvent.origin).normalized;
				targetEvent.hitboxIndex = hitboxIndex;

				GameObject targetGameObject;

				// Entities are checked and hit through their own object, and anything else through
				// the collider's object.
				if (canDamage)
				{
					targetGameObject = hitEntity.gameObject;

					if (!weapon.CanHitTarget(hitEntity, targetEvent))
					{
						return false;
					}
				}
				else
				{
					targetGameObject = otherCollider.gameObject;

					if (!weapon.CanHitTarget(targetGameObject, targetEvent))
					{
						return false;
					}
				}
				
				weapon.OnHitTarget(targetGameObject, surfaceContact, targetEvent);

				// Returns true only when OnHitTarget was called.
				return true;
			}

			return false;
		}
	}
}
