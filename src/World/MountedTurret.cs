/*
 * Runs a stationary gun that must be stocked with propellant, ammunition and a fuse through item
 * receptacles before it can shoot. The stock is kept as a flag set. SetStockFlags pushes a given
 * set onto the receptacles, at start or on load, and UpdateStockFlags rebuilds the set from what
 * the receptacles hold after a shot. Lighting the fuse plays its spark and sound, can move the
 * spark along a path, and starts a countdown in OnUpdate that fires the gun when it expires if the
 * stock still allows it. A shot spends the configured costs, spawns one projectile per muzzle
 * sharing one attack event, then re-reads the stock.
 */
using System;
using FullSerializer;
using UnityEngine;

using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;

namespace Elnevel.World
{
    /// <summary>
    /// A saveable entity whose state is the stock flags plus the entity credited for its shots.
    /// </summary>
    public class MountedTurret : EntityBehaviour, ISaveComponent
    {
        [HeaderAttribute("Components")]
        [SerializeField]
        [EnumMask]
        private MountedTurretStockFlags startStockFlags;
        [SerializeField]
        private ItemReceptacle propellantReceptacle;
        [SerializeField]
        private ItemReceptacle ammunitionReceptacle;

        [Serializable]
        public class MuzzleProperty
        {
            public EntityBoneConfig bone;
            public SoundSource soundSource;
            public int index;
            public float impulseForce;
        }

        [SerializeField]
        private MuzzleProperty[] muzzles;

        [SerializeField]
        private VFXSystem smokeTrail;
        [SerializeField]
        private VFXSystem muzzleSmoke;
        [SerializeField]
        private AimTarget aimTarget;
        [SerializeField]
        private float impulseForceMin = 15f;
        [SerializeField]
        private float impulseForceMax = 15f;

        [HeaderAttribute("Fuse")]
        [SerializeField]
        private float fuseTime;
        [SerializeField]
        private ItemReceptacle fuseReceptacle;
        [SerializeField]
        private InteractiveBehaviour fuseTrigger;
        [SerializeField]
        private VFXSystem fuseSpark;
        [SerializeField]
        private Transform[] fusePath;
        [SerializeField]
        private SoundSource fuseSoundSource;

        /// <summary>
        /// Current stock as Propellant, Ammunition and Fuse bits, read by the Has* properties and
        /// so by CanFire.
        /// </summary>
        private MountedTurretStockFlags stockFlags;
        /// <summary>
        /// Seconds left on a burning fuse; any value above zero means lit, which guards relighting
        /// and drives the ignite property.
        /// </summary>
        private float fuseTimer;
        /// <summary>
        /// Built on the first shot and reused for later shots, shared by every projectile of a
        /// volley.
        /// </summary>
        private AttackHitInfo targetEvent;
        /// <summary>
        /// Entity credited with shots; OnInitialize defaults it to the turret itself, and most
        /// entry points overwrite it.
        /// </summary>
        private EntityBehaviour instigatorEntity;
        private InventoryItemConfig loadedType;
        /// <summary>
        /// Moves the spark along fusePath; built once on the first lit fuse, so later changes to
        /// the path or fuse time do not rebuild it.
        /// </summary>
        private TransformAnimationSequence transformAnimation;

        private static PropertyName entityTypeId = (PropertyName)"entity_turret";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        private const string loadID = "turret";

        /// <summary>
        /// A requirement counts as met when the config does not ask for it: with no propellant
        /// type, this is true even when stockFlags is None.
        /// </summary>
        public bool HasPropellant => !TurretConfig.PropellantType || (stockFlags & MountedTurretStockFlags.Propellant) != 0;
        /// <summary>
        /// An AmmoTypeCount of zero or less means the turret needs no ammunition.
        /// </summary>
        public bool HasAmmunition => (TurretConfig.AmmoTypeCount <= 0) || ((stockFlags & MountedTurretStockFlags.Ammunition) != 0);
        public bool HasFuse => !TurretConfig.FuseType || (stockFlags & MountedTurretStockFlags.Fuse) != 0;

        /// <summary>
        /// Reports 0 when no ammunition receptacle is assigned.
        /// </summary>
        public int LoadedCount => ammunitionReceptacle ? (int)ammunitionReceptacle.ItemCount : 0;
        public int LoadedCapacity => TurretConfig.AmmoCapacity;
        public int PropellantCost => TurretConfig.PropellantCost;
        public int MuzzleCount => muzzles.Length;
        public InventoryItemConfig PropellantType => TurretConfig.PropellantType;
        public SoundAsset MuzzleLoadSound => TurretConfig.MuzzleLoadSound;
        public SoundAsset PropellantLoadSound => TurretConfig.PropellantLoadSound;
        private bool HasCachedAnimation { get; set; }
        private bool HasCreatedTargetAttackEvent { get; set; }
        private bool HasSetup { get; set; }

        /// <summary>
        /// The entity config must be a MountedTurretConfig, otherwise the as-cast yields null and
        /// every member reading TurretConfig fails.
        /// </summary>
        private MountedTurretConfig TurretConfig => Config as MountedTurretConfig;
        private EntitySkeletalModel SkeletalModel => Model as EntitySkeletalModel;

        /// <summary>
        /// Saved when the stock differs from the starting stock or an instigator is held, using
        /// Unity's object-to-bool test.
        /// </summary>
        public bool ShouldSave => stockFlags != startStockFlags || instigatorEntity;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;
        public string LoadID => loadID;

        /// <summary>
        /// The instigator id is written only when the save manager resolves one, otherwise the
        /// field keeps its default.
        /// </summary>
        public object SaveData()
        {
            StateData data = new StateData
            {
                stockFlags = (int)stockFlags
            };

            if (SaveLoadManager.TryFindEntitySaveId(instigatorEntity, out var instigatorId))
            {
                data.instigatorId = instigatorId;
            }

            return data;
        }

        /// <summary>
        /// Restores the instigator only when its id resolves, then applies the flags through
        /// SetStockFlags so the receptacles match the saved stock. Setting HasSetup stops Start
        /// from overwriting the loaded stock with startStockFlags.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            if (SaveLoadManager.TryFindEntity(data.instigatorId, out var instigator))
            {
                instigatorEntity = instigator;
            }

            SetStockFlags((MountedTurretStockFlags)data.stockFlags);
            HasSetup = true;
        }

        /// <summary>
        /// Forwards selection to each assigned receptacle, so selecting the turret selects them
        /// too; OnInputDeselect mirrors this.
        /// </summary>
        public override void OnInputSelect(GameObject instigator)
        {
            base.OnInputSelect(instigator);

            if (propellantReceptacle)
            {
                propellantReceptacle.OnInputSelect(instigator);
            }

            if (ammunitionReceptacle)
            {
                ammunitionReceptacle.OnInputSelect(instigator);
            }

            if (fuseReceptacle)
            {
                fuseReceptacle.OnInputSelect(instigator);
            }
        }

        public override void OnInputDeselect(GameObject instigator)
        {
            base.OnInputDeselect(instigator);

            if (propellantReceptacle)
            {
                propellantReceptacle.OnInputDeselect(instigator);
            }

            if (ammunitionReceptacle)
            {
                ammunitionReceptacle.OnInputDeselect(instigator);
            }

            if (fuseReceptacle)
            {
                fuseReceptacle.OnInputDeselect(instigator);
            }
        }

        /// <summary>
        /// Only players get feedback, as a thinking voice cue; other instigators get nothing.
        /// </summary>
        private void OnInteractFail(EntityBehaviour instigator)
        {
            if (instigator is PlayerEntity player)
            {
                player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think);
            }
        }

        /// <summary>
        /// Unregisters from the save system, the counterpart of AddSaveComponent in OnInitialize.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId() => entityTypeId;

        protected override void OnInitialize()
        {
            // Makes sure GetInstigator and the shot code have an entity to credit before anyone
            // interacts.
            if (instigatorEntity == null)
            {
                instigatorEntity = this;
            }

            SaveLoadManager.AddSaveComponent(this, this);
        }

        private void Start()
        {
            // Skipped when LoadData already ran, so loaded stock wins over the starting stock.
            if (!HasSetup)
            {
                SetStockFlags(startStockFlags);
                HasSetup = true;
            }
        }

        /// <summary>
        /// The behaviour turns itself off once no fuse is burning and no spark animation runs, and
        /// LightFuse turns it back on. The rest of this frame still runs after the disable.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (fuseTimer <= 0f)
            {
                if (!HasCachedAnimation || !transformAnimation.IsRunning)
                {
                    enabled = false;
                }
            }

            if (HasCachedAnimation && transformAnimation.IsRunning)
            {
                transformAnimation.Update(deltaTime);
            }

            if (fuseTimer > 0f)
            {
                fuseTimer -= deltaTime;

                // The stock is checked again on expiry because it may change while the fuse burns.
                // For example, with fuseTime 3 and deltaTime 0.5 the timer reaches zero on the
                // sixth update and fires then, or stops the spark and sound if stock is missing.
                if (fuseTimer <= 0f)
                {
                    if (CanFire())
                    {
                        Fire(GetInstigator());
                    }
                    else
                    {
                        if (fuseSpark)
                        {
                            fuseSpark.Stop();
                        }

                        if (fuseSoundSource)
                        {
                            fuseSoundSource.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same idle test as the self-disable in OnUpdate.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (fuseTimer <= 0f)
            {
                if (!HasCachedAnimation || !transformAnimation.IsRunning)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// TryGetInstigatorEntity already stores the entity, or the turret itself when none is
        /// found, so the assignment inside only repeats it.
        /// </summary>
        public void SetInstigator(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                instigatorEntity = entity;
            }
        }

        public bool IsValidAmmoType(InventoryItem item)
        {
            return TurretConfig.IsValidAmmoType(item);
        }

        public bool IsValidAmmoType(InventoryItemConfig itemType)
        {
            return TurretConfig.IsValidAmmoType(itemType);
        }

        /// <summary>
        /// Fills each flagged receptacle to its required count. The propellant slot is hidden once
        /// propellant is present, and the ammunition slot is shown only after that, which forces
        /// propellant to be loaded first. The fuse trigger is selectable only with a fuse in, and
        /// the fuse receptacle only without one.
        /// </summary>
        public void SetStockFlags(MountedTurretStockFlags flags)
        {
            stockFlags = flags;

            if (propellantReceptacle)
            {
                if ((flags & MountedTurretStockFlags.Propellant) != 0)
                {
                    propellantReceptacle.SetToRequiredItemCount();
                }

                // HasPropellant reads the stockFlags assigned above, so that assignment must come
                // first.
                propellantReceptacle.gameObject.SetActive(!HasPropellant);
            }

            if (ammunitionReceptacle)
            {
                if ((flags & MountedTurretStockFlags.Ammunition) != 0)
                {
                    ammunitionReceptacle.SetToRequiredItemCount();
                }

                ammunitionReceptacle.gameObject.SetActive(HasPropellant);
            }

            if (fuseReceptacle)
            {
                bool hasFuse = (flags & MountedTurretStockFlags.Fuse) != 0;

                if (hasFuse)
                {
                    fuseReceptacle.SetToRequiredItemCount();
                }

                if (fuseTrigger)
                {
                    fuseTrigger.SetSelectable(hasFuse);
                }

                if (fuseReceptacle.Model && fuseReceptacle.Model.Interaction)
                {
                    fuseReceptacle.Model.Interaction.SetSelectable(!hasFuse);
                }
            }
        }

        public void UpdateStockFlags(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                UpdateStockFlags(entity);
            }
        }

        /// <summary>
        /// Rebuilds the flags from scratch from what each receptacle holds. Unlike SetStockFlags,
        /// it also hides the ammunition slot once filled. For example, with propellant loaded and
        /// ammunition empty, the flags become Propellant, the propellant slot is hidden and the
        /// ammunition slot is shown.
        /// </summary>
        public void UpdateStockFlags(EntityBehaviour instigator)
        {
            instigatorEntity = instigator;
            stockFlags = MountedTurretStockFlags.None;

            if (propellantReceptacle)
            {
                if (propellantReceptacle.HasItemCount)
                {
                    stockFlags |= MountedTurretStockFlags.Propellant;
                }

                propellantReceptacle.gameObject.SetActive(!HasPropellant);
            }

            if (ammunitionReceptacle)
            {
                if (ammunitionReceptacle.HasItemCount)
                {
                    stockFlags |= MountedTurretStockFlags.Ammunition;
                }

                ammunitionReceptacle.gameObject.SetActive(HasPropellant && !ammunitionReceptacle.HasItemCount);
            }

            if (fuseReceptacle)
            {
                bool hasFuse = fuseReceptacle.HasItemCount;

                if (hasFuse)
                {
                    stockFlags |= MountedTurretStockFlags.Fuse;
                }

                if (fuseTrigger)
                {
                    fuseTrigger.SetSelectable(hasFuse);
                }

                if (fuseReceptacle.Model && fuseReceptacle.Model.Interaction)
                {
                    fuseReceptacle.Model.Interaction.SetSelectable(!hasFuse);
                }
            }
        }

        public void SetAimTarget(GameObject target)
        {
            // Objects without an AimTarget component leave the current aim unchanged.
            if (target.TryGetComponent<AimTarget>(out var aimTarget))
            {
                SetAimTarget(aimTarget);
            }
        }

        public void SetAimTarget(AimTarget target)
        {
            aimTarget = target;
        }

        public void ClearAimTarget()
        {
            aimTarget = null;
        }

        public void TryLightFuseTouch(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                TryLightFuseTouch(entity);
            }
        }

        /// <summary>
        /// The touch path refuses and gives feedback when the turret could not fire. It is ignored
        /// while a fuse is already burning.
        /// </summary>
        public void TryLightFuseTouch(EntityBehaviour instigator)
        {
            if (fuseTimer > 0f)
            {
                return;
            }

            if (!CanFire())
            {
                OnInteractFail(instigator);
                return;
            }

            LightFuse(instigator);
        }

        public void LightFuse(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                LightFuse(entity);
            }
        }

        /// <summary>
        /// Needs only a fuse, not a full stock, so a fuse can burn on an unready turret and then
        /// just fizzle at expiry. A fuseTime of zero or less skips the countdown and fires at once
        /// when CanFire allows.
        /// </summary>
        public void LightFuse(EntityBehaviour instigator)
        {
            if (!HasFuse || fuseTimer > 0f)
            {
                return;
            }

            instigatorEntity = instigator;

            if (fuseSoundSource)
            {
                fuseSoundSource.Play(TurretConfig.FuseSound, GetInstigator());
            }

            if (fuseSpark)
            {
                fuseSpark.Play();
            }

            if (fuseTime > 0f)
            {
                if (fusePath.Length > 0)
                {
                    if (!HasCachedAnimation)
                    {
                        // The rate passed is fusePath.Length / fuseTime, so 4 path points and a
                        // 2-second fuse give 2. fuseSpark must be assigned whenever fusePath has
                        // points, since its Transform is read here.
                        transformAnimation = new TransformAnimationSequence(fuseSpark.Transform, fusePath, fusePath.Length / fuseTime);
                        HasCachedAnimation = true;
                    }

                    transformAnimation.Play();
                }

                fuseTimer = fuseTime;
                // Wakes OnUpdate so it counts the fuse down.
                enabled = true;
            }
            else if (CanFire())
            {
                Fire(instigator);
            }
            else
            {
                if (fuseSpark)
                {
                    fuseSpark.Stop();
                }

                if (fuseSoundSource)
                {
                    fuseSoundSource.Stop();
                }
            }
        }

        /// <summary>
        /// True only when all three requirements hold, each counting as met when the config does
        /// not need it.
        /// </summary>
        public bool CanFire()
        {
            if (!HasPropellant)
            {
                return false;
            }

            if (!HasAmmunition)
            {
                return false;
            }

            if (!HasFuse)
            {
                return false;
            }

            return true;
        }

        public void TryFire(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                TryFire(entity);
            }
        }

        /// <summary>
        /// Fires at once, with no fuse delay, when the stock allows, otherwise gives failure
        /// feedback.
        /// </summary>
        public void TryFire(EntityBehaviour instigator)
        {
            if (CanFire())
            {
                Fire(instigator);
            }
            else
            {
                OnInteractFail(instigator);
            }
        }

        public void Fire(GameObject instigator)
        {
            if (TryGetInstigatorEntity(instigator, out var entity))
            {
                Fire(entity);
            }
        }

        /// <summary>
        /// Does not check CanFire itself, so callers must. Costs are removed before the final
        /// UpdateStockFlags so the flags reflect what remains in the receptacles.
        /// </summary>
        public void Fire(EntityBehaviour instigator)
        {
            instigatorEntity = instigator;

            if (TurretConfig.FireAmmoCost > 0 && ammunitionReceptacle)
            {
                ammunitionReceptacle.RemoveItemCount(TurretConfig.FireAmmoCost);
            }

            if (TurretConfig.PropellantCost > 0 && propellantReceptacle)
            {
                propellantReceptacle.RemoveItemCount(TurretConfig.PropellantCost);
            }

            if (TurretConfig.FuseCost > 0 && fuseReceptacle)
            {
                fuseReceptacle.RemoveItemCount(TurretConfig.FuseCost);
            }

            if (MuzzleCount > 0)
            {
                if (!HasCreatedTargetAttackEvent)
                {
                    targetEvent = new AttackHitInfo();
                    HasCreatedTargetAttackEvent = true;
                }

                targetEvent.source = gameObject;
                targetEvent.instigator = instigator.gameObject;
                targetEvent.targetFlags = AttackTargetHitFlags.Enemies;
                targetEvent.hitLayer = TurretConfig.ProjectileType.TargetLayers;
                targetEvent.instigator = instigatorEntity.gameObject;
                targetEvent.hitFlags = AttackHitFlags.None;

                // Each muzzle spawns its own projectile and plays its own fire sound, all sharing
                // targetEvent.
                for (int i = 0; i < MuzzleCount; i++)
                {
                    CreateProjectile(i);

                    if (TurretConfig.FireSound && muzzles[i].soundSource)
                    {
                        muzzles[i].soundSource.Play(TurretConfig.FireSound, instigatorEntity.gameObject);
                    }
                }
            }

            if (muzzleSmoke)
            {
                muzzleSmoke.Play();
            }

            if (smokeTrail)
            {
                smokeTrail.Play();
            }

            if (fuseSoundSource)
            {
                fuseSoundSource.Stop();
            }

            if (fuseSpark)
            {
                fuseSpark.Stop();
            }

            // Clears the instigator-independent stock bits for spent receptacles and refreshes
            // which slots and triggers are usable.
            UpdateStockFlags(instigator);
        }

        /// <summary>
        /// Spawns nothing when the config has no projectile type or the muzzle bone is not found.
        /// Projectiles head toward the aim target point when one is set, otherwise along the bone's
        /// forward axis.
        /// </summary>
        private void CreateProjectile(int muzzleIndex)
        {
            if (TurretConfig.ProjectileType)
            {
                Transform boneTransform;
                Vector3 fireStartPoint = Vector3.zero;
                Vector3 fireDirection;
                Quaternion fireRotation = Quaternion.identity;

                if (SkeletalModel.TryGetBone(muzzles[muzzleIndex].bone, out boneTransform))
                {
                    // Transforming the origin gives the bone's world position.
                    fireStartPoint = boneTransform.TransformPoint(Vector3.zero);

                    if (aimTarget)
                    {
                        fireDirection = (aimTarget.TargetPoint - fireStartPoint).normalized;
                    }
                    else
                    {
                        fireDirection = boneTransform.forward;
                    }

                    fireRotation = Quaternion.LookRotation(fireDirection);

                    // The global spawn flag is raised only around creating and setting up the
                    // projectile, and lowered right after.
                    SaveLoadManager.SetGlobalSpawnFlag(true);

                    ProjectileEntity projectile = TurretConfig.ProjectileType.CreateEntity<ProjectileEntity>(fireStartPoint, fireRotation, true);
                    projectile.SetOwnerEntity(instigatorEntity);
                    projectile.SetSourceEntity(this);
                    projectile.SetTargetAttackEvent(targetEvent);
                    projectile.ArmTrigger(0f);
                    projectile.AddImpulseForce(muzzles[muzzleIndex].impulseForce);

                    SaveLoadManager.SetGlobalSpawnFlag(false);

                    if (TurretConfig.FireFX)
                    {
                        GameObjectGenerator.Create<VFXSystem>(TurretConfig.FireFX, fireStartPoint, fireRotation).Play();
                    }
                }
            }
        }


        /// <summary>
        /// Exposes an ignite property: reading it gives 1 while the fuse burns and 0 otherwise, and
        /// setting it lights the fuse.
        /// </summary>
        protected override void AddProperties()
        {
            AddProperty(new EntityProperty("ignite", SetIgnitePropertyValue, GetIgnitePropertyResult));
        }

        private EntityPropertyResult GetIgnitePropertyResult()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            result.intValue = fuseTimer > 0f ? 1 : 0;
            return result;
        }

        private void SetIgnitePropertyValue(EntityPropertyParams propertyParams)
        {
            // Ignored while the fuse burns, and LightFuse also refuses without a fuse.
            if (fuseTimer > 0f)
            {
                return;
            }

            if (TryGetInstigatorEntity(propertyParams.instigator, out var entity))
            {
                LightFuse(entity.gameObject);
            }
        }

        /// <summary>
        /// Falls back to the turret's own GameObject when no instigator is held.
        /// </summary>
        private GameObject GetInstigator()
        {
            if (instigatorEntity)
            {
                return instigatorEntity.gameObject;
            }

            return gameObject;
        }

        /// <summary>
        /// Returns true in both branches, so callers always proceed. It falls back to the turret
        /// itself when the object is missing or has no entity, and as a side effect stores the
        /// result in instigatorEntity.
        /// </summary>
        private bool TryGetInstigatorEntity(GameObject gameObject, out EntityBehaviour entity)
        {
            bool found = true;

            if (gameObject && gameObject.TryFindEntity(out entity))
            {
                instigatorEntity = entity;
                return found;
            }

            entity = this;
            instigatorEntity = entity;
            return found;
        }

        /// <summary>
        /// Saved form: the stock flags as an int and the instigator's save id.
        /// </summary>
        private struct StateData
        {
            public int stockFlags;
            public SaveObjectId instigatorId;
        }
    }
}
