/*
 * Drives the model of a weapon held by a WeaponEntity. It owns the weapon's cylinders, loaders,
 * feed cartridges, hitboxes and status bar, and turns WeaponActions into Animator states and
 * parameters. CreateModelData and RefreshModelData capture chamber state into WeaponModelData, and
 * ApplyModelData puts it back; only the first cylinder's turn index and the per-loader data are
 * kept. Turning, loading and chamber-validity checks use only the first cylinder and the first
 * loader. The public On... methods take a single int or Object argument and hand the work to the
 * owning WeaponEntity, so several of them need an owner to be set.
 */
using System;
using Elnevel.Entity.Actors;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponModel : EntitySkeletalModel
	{
		/// <summary>
		/// Sums the chambers across every loader, so two loaders with 6 and 1 chambers give 7, and
		/// no loaders give 0.
		/// </summary>
		public int ChamberCount
		{
			get
			{
				int chamberCount = 0;
				if (this.LoaderCount > 0)
				{
					WeaponLoader[] loaders = this.loaders;
					for (int i = 0; i < loaders.Length; i++)
					{
						chamberCount += loaders[i].ChamberCount;
					}
				}
				return chamberCount;
			}
		}

		/// <summary>
		/// Reports the first cylinder's turn index, or 0 when the weapon has no cylinder.
		/// </summary>
		public int ChamberIndex
		{
			get
			{
				int result = 0;
				if (this.CylinderCount > 0)
				{
					result = this.GetCylinder(0).TurnIndex;
				}
				return result;
			}
		}

		public int CylinderCount
		{
			get
			{
				return this.cylinders.Length;
			}
		}

		public int LoaderCount
		{
			get
			{
				return this.loaders.Length;
			}
		}

		public int FeedCartridgeCount
		{
			get
			{
				return this.feedCartridges.Length;
			}
		}

		public WeaponEntity Owner
		{
			get
			{
				return this.owner;
			}
		}

		/// <summary>
		/// Set by CreateModelData; RefreshModelData and ApplyModelData check it so that
		/// CreateModelData has run at least once before they touch the data.
		/// </summary>
		private bool HasModelData { get; set; }

		/// <summary>
		/// Null when the base owner is not a WeaponEntity.
		/// </summary>
		private WeaponEntity owner
		{
			get
			{
				return base.Owner as WeaponEntity;
			}
		}

		/// <summary>
		/// Sizes the data by LoaderCount and fills one loader entry per loader in the same order.
		/// turnIndex is copied only when a first cylinder exists, so weapons without a cylinder
		/// keep the WeaponModelData default.
		/// </summary>
		public WeaponModelData CreateModelData()
		{
			WeaponModelData weaponModelData = new WeaponModelData(this.LoaderCount);
			if (this.CylinderCount > 0)
			{
				WeaponCylinder cylinder = this.GetCylinder(0);
				if (cylinder)
				{
					weaponModelData.turnIndex = cylinder.TurnIndex;
				}
			}
			if (this.LoaderCount > 0)
			{
				for (int i = 0; i < this.LoaderCount; i++)
				{
					weaponModelData.loaders[i] = this.GetLoader(i).CreateLoaderData();
				}
			}
			this.HasModelData = true;
			return weaponModelData;
		}

		/// <summary>
		/// Updates the given data in place and also returns it. The loader loop runs over this
		/// model's LoaderCount and indexes data.loaders by the same index, so the data must hold at
		/// least as many loader entries as this model has loaders. Data with no loaders skips the
		/// loader step.
		/// </summary>
		public WeaponModelData RefreshModelData(WeaponModelData data)
		{
			if (!this.HasModelData)
			{
				// The return value is discarded; this call runs only so that the creation step and
				// the HasModelData flag are in place.
				this.CreateModelData();
			}
			if (this.CylinderCount > 0)
			{
				WeaponCylinder cylinder = this.GetCylinder(0);
				if (cylinder)
				{
					data.turnIndex = cylinder.TurnIndex;
				}
			}
			if (this.LoaderCount > 0 && data.LoaderCount > 0)
			{
				for (int i = 0; i < this.LoaderCount; i++)
				{
					data.loaders[i] = this.GetLoader(i).RefreshLoaderData(data.loaders[i]);
				}
			}
			return data;
		}

		/// <summary>
		/// Mirrors RefreshModelData in the other direction: it writes the stored turn index back to
		/// the first cylinder and passes each loader its own entry, with the same precondition on
		/// the loader count.
		/// </summary>
		public void ApplyModelData(WeaponModelData data)
		{
			if (!this.HasModelData)
			{
				this.CreateModelData();
			}
			if (this.CylinderCount > 0)
			{
				WeaponCylinder cylinder = this.GetCylinder(0);
				if (cylinder)
				{
					cylinder.SetTurnIndex(data.turnIndex);
				}
			}
			if (this.LoaderCount > 0 && data.LoaderCount > 0)
			{
				for (int i = 0; i < this.LoaderCount; i++)
				{
					this.GetLoader(i).ApplyLoaderData(data.loaders[i]);
				}
			}
		}

		/// <summary>
		/// Feed cartridges start hidden. Calling SetOwner again with the current owner reruns the
		/// hitbox wiring for a model that already had a weapon owner before initialization.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();
			if (this.feedCartridges.Length != 0)
			{
				foreach (WeaponCartridge weaponCartridge in this.feedCartridges)
				{
					if (weaponCartridge)
					{
						weaponCartridge.SetRendered(false);
					}
				}
			}
			if (this.owner)
			{
				this.SetOwner(this.owner);
			}
		}

		/// <summary>
		/// Makes every hitbox ignore every other distinct hitbox in both directions, so n hitboxes
		/// give n×(n−1) calls; for example, 3 hitboxes give 6.
		/// </summary>
		protected virtual void Start()
		{
			if (this.hitboxes.Length != 0)
			{
				for (int i = 0; i < this.hitboxes.Length; i++)
				{
					for (int j = 0; j < this.hitboxes.Length; j++)
					{
						if (this.hitboxes[i] != this.hitboxes[j])
						{
							this.hitboxes[i].SetIgnoreHitbox(this.hitboxes[j]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only for WeaponEntity owners that have hitboxes. Each WeaponHitbox learns its
		/// weapon, and every hitbox ignores the hitboxes of the entity holding the weapon, when
		/// that entity has a model with hitboxes.
		/// </summary>
		public override void SetOwner(EntityBehaviour owner)
		{
			base.SetOwner(owner);
			WeaponEntity weaponEntity = owner as WeaponEntity;
			if (weaponEntity && this.hitboxes != null && this.hitboxes.Length != 0)
			{
				foreach (EntityHitbox entityHitbox in this.hitboxes)
				{
					WeaponHitbox weaponHitbox = entityHitbox as WeaponHitbox;
					if (weaponHitbox != null)
					{
						weaponHitbox.SetWeapon(weaponEntity);
					}
					if (weaponEntity.Owner && weaponEntity.Owner.Model && weaponEntity.Owner.Model.HitboxCount > 0)
					{
						entityHitbox.SetIgnoreHitboxes(weaponEntity.Owner.Model.Hitboxes);
					}
				}
			}
		}

		/// <summary>
		/// A value of 0 hides the owning weapon and any other value shows it; nothing happens
		/// without an owner.
		/// </summary>
		public void ShowWeapon(int value)
		{
			if (this.owner)
			{
				this.owner.SetHidden(value == 0);
			}
		}

		public WeaponCylinder GetCylinder()
		{
			return this.GetCylinder(0);
		}

		/// <summary>
		/// Returns null for an out-of-range index, so callers check the result before use.
		/// </summary>
		public WeaponCylinder GetCylinder(int index)
		{
			if (index >= 0 && index < this.cylinders.Length)
			{
				return this.cylinders[index];
			}
			return null;
		}

		public void SetCylinderTurnIndex(int index)
		{
			WeaponCylinder cylinder = this.GetCylinder();
			if (cylinder)
			{
				cylinder.SetTurnIndex(index);
			}
		}

		/// <summary>
		/// Weapons without both a cylinder and a loader always count as valid. Otherwise, the
		/// chamber of the first loader at the cylinder's turn index must exist and be Loaded.
		/// </summary>
		public bool IsCurrentChamberValid()
		{
			if (this.CylinderCount > 0 && this.LoaderCount > 0)
			{
				int turnIndex = this.GetCylinder().TurnIndex;
				WeaponChamber chamber = this.GetLoader().GetChamber(turnIndex);
				return chamber && chamber.State == WeaponChamberStates.Loaded;
			}
			return true;
		}

		/// <summary>
		/// Unlike IsCurrentChamberValid, this returns false when there is no cylinder or loader.
		/// Otherwise it returns true for any state of the current chamber except Empty.
		/// </summary>
		public bool ShouldTurnCylinder()
		{
			if (this.CylinderCount > 0 && this.LoaderCount > 0)
			{
				int turnIndex = this.GetCylinder().TurnIndex;
				WeaponChamber chamber = this.GetLoader().GetChamber(turnIndex);
				return chamber && chamber.State != WeaponChamberStates.Empty;
			}
			return false;
		}

		public WeaponLoader GetLoader()
		{
			return this.GetLoader(0);
		}

		public WeaponLoader GetLoader(int index)
		{
			if (index >= 0 && index < this.loaders.Length)
			{
				return this.loaders[index];
			}
			return null;
		}

		public WeaponCartridge GetFeedCartridge()
		{
			return this.GetFeedCartridge(0);
		}

		public WeaponCartridge GetFeedCartridge(int index)
		{
			if (index >= 0 && index < this.feedCartridges.Length)
			{
				return this.feedCartridges[index];
			}
			return null;
		}

		/// <summary>
		/// Sets the ammo type on every chamber of every loader; indices that TryGetChamber rejects
		/// are skipped.
		/// </summary>
		public void SetAmmoType(WeaponAmmoTypeConfig ammoType)
		{
			if (this.LoaderCount > 0)
			{
				foreach (WeaponLoader weaponLoader in this.loaders)
				{
					if (weaponLoader.ChamberCount > 0)
					{
                        WeaponChamber weaponChamber;
						for (int j = 0; j < weaponLoader.ChamberCount; j++)
						{
							if (weaponLoader.TryGetChamber(j, out weaponChamber))
							{
								weaponChamber.SetAmmoType(ammoType);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears the first loader, then fills it starting at the cylinder's turn index, or 0
		/// without a cylinder. Each pass puts min(remaining, AmmoSpace) rounds into the chamber
		/// that TryGetChamberWithSpace returns, marks it Loaded, and steps the index with
		/// wraparound. For example, with 6 chambers of 1 space each, turn index 4 and 3 rounds, a
		/// forward load fills 4, 5 and 0, and a reverse load fills 4, 3 and 2. The loop stops when
		/// the ammo runs out or no chamber with space is found.
		/// </summary>
		public void SetLoadedAmmo(int ammoCount)
		{
			int chamberIndex = 0;
			if (this.CylinderCount > 0)
			{
				WeaponCylinder cylinder = this.GetCylinder();
				cylinder.SetControl(true);
				chamberIndex = cylinder.TurnIndex;
			}
			if (this.LoaderCount > 0)
			{
				WeaponLoader loader = this.GetLoader();
				int chamberCount = loader.ChamberCount;
				int loadAmount = 0;
				loader.ClearChambers();
				WeaponChamber weaponChamber;
				while (ammoCount > 0 && loader.TryGetChamberWithSpace(chamberIndex, 1, out weaponChamber))
				{
					loadAmount = Mathf.Min(ammoCount, weaponChamber.AmmoSpace);
					weaponChamber.ModifyAmmoCount(loadAmount);
					weaponChamber.SetState(WeaponChamberStates.Loaded);
					ammoCount -= loadAmount;
					if (loader.ReverseLoad)
					{
						chamberIndex--;
						if (chamberIndex < 0)
						{
							chamberIndex = chamberCount - 1;
						}
					}
					else
					{
						chamberIndex++;
						if (chamberIndex > chamberCount - 1)
						{
							chamberIndex = 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// True as soon as any loader reports a chamber in the given state.
		/// </summary>
		public bool HasChamberState(WeaponChamberStates state)
		{
			if (this.LoaderCount > 0)
			{
				foreach (WeaponLoader weaponLoader in this.loaders)
				{
					if (weaponLoader.HasChamberState(state))
					{
						return true;
					}
				}
			}
			return false;
		}

		public void SetFeedCartridges(WeaponChamberStates state)
		{
			if (this.feedCartridges.Length != 0)
			{
				foreach (WeaponCartridge weaponCartridge in this.feedCartridges)
				{
					weaponCartridge.SetCartridgeState(state);
				}
			}
		}

		/// <summary>
		/// Actions with no mapped state return -1 from GetAnimHash and play nothing.
		/// </summary>
		public void PlayAnimation(WeaponActions action)
		{
			int animHash = this.GetAnimHash(action);
			if (animHash != -1)
			{
				base.PlayAnimation(animHash);
			}
		}

		private int GetAnimHash(WeaponActions action)
		{
			switch (action)
			{
			case WeaponActions.Attack:
				return WeaponModel.attackAnimId;
			case WeaponActions.Draw:
				return WeaponModel.drawAnimId;
			case WeaponActions.Raise:
				return WeaponModel.raiseAnimId;
			case WeaponActions.Lower:
				return WeaponModel.lowerAnimId;
			case WeaponActions.Inspect:
				return WeaponModel.inspectAnimId;
			case WeaponActions.Holster:
				return WeaponModel.holsterAnimId;
			case WeaponActions.AmmoCheckOpen:
				return WeaponModel.ammoCheckOpenAnimId;
			case WeaponActions.AmmoCheckClose:
				return WeaponModel.ammoCheckCloseAnimId;
			case WeaponActions.AmmoTypeChange:
				return WeaponModel.ammoTypeChangeAnimId;
			case WeaponActions.Reload:
				return WeaponModel.reloadAnimId;
			case WeaponActions.GuardBreak:
				return WeaponModel.parryBreakAnimId;
			case WeaponActions.Zoom:
				return WeaponModel.zoomAnimId;
			case WeaponActions.SwimStroke:
				return WeaponModel.swimStrokeAnimId;
			case WeaponActions.Jump:
				return WeaponModel.jumpAnimId;
			case WeaponActions.Exit:
				return WeaponModel.exitAnimId;
			default:
				return -1;
			}
		}

		/// <summary>
		/// Sets the sub-index, sequence and state parameters before triggering the action, so they
		/// are already in place when the state is entered. blendAnimation chooses between the float
		/// SequenceBlend parameter and the int SequenceIndex parameter.
		/// </summary>
		public void PlayAnimation(WeaponActions action, bool blendAnimation, int actionSubIndex, int sequenceIndex, int stateIndex)
		{
			this.SetAnimationInt(WeaponModel.actionSubAnimId, actionSubIndex);
			if (blendAnimation)
			{
				this.SetAnimationFloat(WeaponModel.sequenceBlendAnimId, sequenceIndex);
			}
			else
			{
				this.SetAnimationInt(WeaponModel.sequenceAnimId, sequenceIndex);
			}
			this.SetAnimationInt(WeaponModel.stateAnimId, stateIndex);
			this.PlayAnimation(action);
		}

		public void SetAnimationSpeedModifier(float speedModifier)
		{
			this.SetAnimationFloat(WeaponModel.speedAnimId, speedModifier);
		}

		public void SetStateIndex(int stateIndex)
		{
			this.SetAnimationInt(WeaponModel.stateAnimId, stateIndex);
		}

		public void SkipAnimation()
		{
			base.PlayAnimation(WeaponModel.instantAnimId);
		}

		public void SetDrawnState(bool drawn)
		{
			this.SetAnimationBool(WeaponModel.drawnStateAnimId, drawn);
		}

		public void SetCrouchState(bool crouched)
		{
			this.SetAnimationBool(WeaponModel.crouchStateAnimId, crouched);
		}

		/// <summary>
		/// Writes a bool parameter under the Zoom hash, the same hash that PlayAnimation uses for
		/// WeaponActions.Zoom.
		/// </summary>
		public void SetZoomState(bool zoom)
		{
			this.SetAnimationBool(WeaponModel.zoomAnimId, zoom);
		}

		public void SetAttackType(int index)
		{
			this.SetAnimationInt(WeaponModel.attackTypeAnimId, index);
		}

		/// <summary>
		/// The index is sent as a float parameter, not an int.
		/// </summary>
		public void SetAttackSequence(int index)
		{
			this.SetAnimationFloat(WeaponModel.attackSequenceAnimId, index);
		}

		public void SetAttackState(int index)
		{
			this.SetAnimationInt(WeaponModel.attackStateAnimId, index);
		}

		public void SetAnimationAmmoCount(int count)
		{
			this.SetAnimationInt(WeaponModel.ammoCountAnimId, count);
		}

		public void PlayAttackAnimation()
		{
			base.PlayAnimation(WeaponModel.attackAnimId);
		}

		public void ExitAttackAnimation()
		{
			base.PlayAnimation(WeaponModel.attackExitAnimId);
		}

		/// <summary>
		/// Goes through StopAnimation with the AttackExit hash, while ExitAttackAnimation plays
		/// that same hash.
		/// </summary>
		public void CancelAttackAnimation()
		{
			this.StopAnimation(WeaponModel.attackExitAnimId);
		}

		public void SetSwimBool(bool value)
		{
			this.SetAnimationBool(WeaponModel.swimAnimId, value);
		}

		/// <summary>
		/// Only raises the owner's GoToNextState flag; the owner acts on it.
		/// </summary>
		public void OnStateFinished()
		{
			if (this.owner)
			{
				this.owner.GoToNextState = true;
			}
		}

		/// <summary>
		/// Sets every feed cartridge to the Loaded state; OnInitialize hid them at start.
		/// </summary>
		public void OnShowFeedCartridges()
		{
			this.SetFeedCartridges(WeaponChamberStates.Loaded);
		}

		public void OnChangeAmmoType()
		{
			if (this.owner)
			{
				this.owner.ApplyNextAmmoType();
			}
		}

		/// <summary>
		/// The Object argument is cast to WeaponEjectConfig, and a null argument is skipped by the
		/// check that follows.
		/// </summary>
		public void OnEjectChambers(UnityEngine.Object obj)
		{
			WeaponEjectConfig weaponEjectConfig = (WeaponEjectConfig)obj;
			if (weaponEjectConfig)
			{
				this.owner.EjectAmmo(weaponEjectConfig);
			}
		}

		public void OnCycleChambers(UnityEngine.Object obj)
		{
			WeaponEjectConfig weaponEjectConfig = (WeaponEjectConfig)obj;
			if (weaponEjectConfig)
			{
				this.owner.CycleChambers(weaponEjectConfig);
			}
		}

		/// <summary>
		/// Counts of zero or less are ignored; OnReloadFeed below follows the same rule.
		/// </summary>
		public void OnReloadInsert(int ammoCount)
		{
			if (ammoCount > 0)
			{
				this.owner.ReloadInsert(ammoCount);
			}
		}

		public void OnReloadFeed(int ammoCount)
		{
			if (ammoCount > 0)
			{
				this.owner.ReloadFeed(ammoCount);
			}
		}

		/// <summary>
		/// Turns the first cylinder by the given config, then has the owner refresh its linked item
		/// after the turn.
		/// </summary>
		public void OnTurnCylinder(UnityEngine.Object obj)
		{
			if (this.CylinderCount > 0)
			{
				WeaponCylinderConfig config = (WeaponCylinderConfig)obj;
				WeaponCylinder cylinder = this.GetCylinder();
				if (config && cylinder)
				{
					cylinder.Turn(config);
					this.owner.RefreshLinkedItem();
				}
			}
		}

		/// <summary>
		/// The status-bar methods do nothing when no status bar is assigned.
		/// </summary>
		public void SetStatusBarTarget(float percentage)
		{
			if (this.statusBar)
			{
				this.statusBar.SetTargetFillPercentage(percentage);
			}
		}

		public void ResetStatusBar()
		{
			if (this.statusBar)
			{
				this.statusBar.Reset();
			}
		}

		public void SetStatusBar(float percentage)
		{
			if (this.statusBar)
			{
				this.statusBar.SetFillPercentage(percentage);
			}
		}

		public void EnableHitbox(int index)
		{
			WeaponHitbox weaponHitbox;
			if (this.TryGetHitbox(index, out weaponHitbox) && weaponHitbox != null)
			{
				weaponHitbox.SetActive(true);
			}
		}

		public void DisableHitbox(int index)
		{
			WeaponHitbox weaponHitbox;
			if (this.TryGetHitbox(index, out weaponHitbox) && weaponHitbox != null)
			{
				weaponHitbox.SetActive(false);
			}
		}

		/// <summary>
		/// Calls Clear on every hitbox instead of SetActive(false), unlike DisableHitbox.
		/// </summary>
		public void DisableHitboxes()
		{
			if (this.hitboxes.Length != 0)
			{
				foreach (EntityHitbox entityHitbox in this.hitboxes)
				{
					entityHitbox.Clear();
				}
			}
		}

		public void SetHitboxValue(int index, bool value)
		{
			WeaponHitbox weaponHitbox;
			if (this.TryGetHitbox(index, out weaponHitbox) && weaponHitbox != null)
			{
				weaponHitbox.SetActive(value);
			}
		}

		/// <summary>
		/// Returns true for any in-range index even when that hitbox is not a WeaponHitbox, in
		/// which case hitbox is null. That is why callers also check for null.
		/// </summary>
		public bool TryGetHitbox(int index, out WeaponHitbox hitbox)
		{
			if (index >= 0 && index <= this.hitboxes.Length - 1)
			{
				hitbox = (this.hitboxes[index] as WeaponHitbox);
				return true;
			}
			hitbox = null;
			return false;
		}

		public void SetHitboxAttackInfo(AttackHitInfo hitInfo)
		{
			if (this.hitboxes.Length != 0)
			{
				foreach (EntityHitbox entityHitbox in this.hitboxes)
				{
					WeaponHitbox weaponHitbox = entityHitbox as WeaponHitbox;
					if (weaponHitbox != null)
					{
						weaponHitbox.SetTargetAttackEvent(hitInfo);
					}
				}
			}
		}

		public void SetHitboxIgnore(Collider collider)
		{
			if (this.hitboxes.Length != 0)
			{
				foreach (EntityHitbox entityHitbox in this.hitboxes)
				{
					entityHitbox.SetIgnoreCollider(collider);
				}
			}
		}

		/// <summary>
		/// Every own hitbox ignores every collider in otherHitboxes, so m own and n other hitboxes
		/// give m×n calls.
		/// </summary>
		public void SetHitboxIgnore(EntityHitbox[] otherHitboxes)
		{
			if (this.hitboxes.Length != 0)
			{
				foreach (EntityHitbox entityHitbox in this.hitboxes)
				{
					foreach (EntityHitbox otherHitbox in otherHitboxes)
					{
						entityHitbox.SetIgnoreCollider(otherHitbox.GetCollider());
					}
				}
			}
		}

		/// <summary>
		/// Animator parameter and state hashes are computed once for the type and shared by every
		/// instance.
		/// </summary>
		private static int instantAnimId = Animator.StringToHash("Instant");

		private static int attackAnimId = Animator.StringToHash("Attack");

		private static int attackExitAnimId = Animator.StringToHash("AttackExit");

		private static int attackTypeAnimId = Animator.StringToHash("AttackType");

		private static int attackSequenceAnimId = Animator.StringToHash("AttackSequence");

		private static int attackStateAnimId = Animator.StringToHash("AttackState");

		private static int drawAnimId = Animator.StringToHash("Draw");

		private static int drawnStateAnimId = Animator.StringToHash("Drawn");

		private static int inspectAnimId = Animator.StringToHash("Inspect");

		private static int raiseAnimId = Animator.StringToHash("Raise");

		private static int lowerAnimId = Animator.StringToHash("Lower");

		private static int holsterAnimId = Animator.StringToHash("Holster");

		private static int exitAnimId = Animator.StringToHash("Exit");

		private static int zoomAnimId = Animator.StringToHash("Zoom");

		private static int ammoCountAnimId = Animator.StringToHash("AmmoCount");

		private static int ammoCheckOpenAnimId = Animator.StringToHash("AmmoCheckOpen");

		private static int ammoCheckCloseAnimId = Animator.StringToHash("AmmoCheckClose");

		private static int ammoTypeChangeAnimId = Animator.StringToHash("AmmoTypeChange");

		private static int reloadAnimId = Animator.StringToHash("Reload");

		private static int parryBreakAnimId = Animator.StringToHash("ParryBreak");

		private static int actionSubAnimId = Animator.StringToHash("ActionSubIndex");

		private static int sequenceAnimId = Animator.StringToHash("SequenceIndex");

		private static int sequenceBlendAnimId = Animator.StringToHash("SequenceBlend");

		private static int stateAnimId = Animator.StringToHash("StateIndex");

		private static int speedAnimId = Animator.StringToHash("SpeedModifier");

		private static int crouchStateAnimId = Animator.StringToHash("Crouch");

		private static int swimAnimId = Animator.StringToHash("Swim");

		private static int swimStrokeAnimId = Animator.StringToHash("SwimStroke");

		private static int jumpAnimId = Animator.StringToHash("Jump");

		/// <summary>
		/// Only the first cylinder and the first loader take part in turning, loading and chamber
		/// checks; ChamberCount, SetAmmoType and HasChamberState cover every loader.
		/// </summary>
		[SerializeField]
		[Header("Weapon")]
		private WeaponCylinder[] cylinders;

		[SerializeField]
		private WeaponLoader[] loaders;

		[SerializeField]
		private WeaponCartridge[] feedCartridges;

		[SerializeField]
		private MeshStatusBar statusBar;
	}
}
