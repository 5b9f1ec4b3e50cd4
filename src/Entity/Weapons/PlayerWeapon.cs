/*
 * Runs a weapon held by the player on top of a shared weapon base class. It handles selection,
 * hiding, crouch poses and viewmodel binding, and each update it moves a crosshair projector and,
 * during placing attack states, a placement highlight. Press, hold and release input for the
 * primary and secondary modes becomes attack sequences. Each input handler scans the attack's
 * inputs in order and takes the first that passes the timing and sequence checks. It derives input
 * strength and cook time from how long the button was held, then calls StartAttackSequence.
 * Projectile creation raycasts from the camera to decide whether shots leave the weapon's attach
 * point or the camera itself. Ammo is paid either from the linked item's own quantity or from
 * inventory ammo stacks. The per-mode input arrays exist only after InitializeInput, which the
 * handlers call lazily on first use.
 */
#region Usings
using System;

using UnityEngine;
using Elnevel.Entity.Actors;
using Elnevel.Input;
using Elnevel.UI;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Utility;
using Elnevel.FX;
using Elnevel.World;
using Elnevel.Saving;
using Elnevel.Rendering;
using Elnevel.Entity.Weapons;
#endregion

namespace Elnevel.Entity.Weapons
{
    /// <summary>
    /// Most shared state, such as config, model, linkedItem, currentAction and the attack timers,
    /// lives in the base class. The private properties below downcast base members to player types
    /// with "as", so they yield null when the owner or config is not a player type. Most methods
    /// here dereference owner directly, so a PlayerEntity owner is a working precondition.
    /// </summary>
    public class PlayerWeapon : WeaponEntity
    {
        #region Fields

        #region Serialized
        /// <summary>
        /// Optional prompt, played from OnDrawn only when the linked item's type is reported as the
        /// owner's first of its kind.
        /// </summary>
        [SerializeField]
        private TextPrompt tutorialPrompt;
        [SerializeField]
        private bool debugMode;
        #endregion

        /// <summary>
        /// In CreateProjectile, a target within one unit of the weapon's attach point fails the
        /// attach-point firing test, so the shot leaves from the camera instead.
        /// </summary>
        private const float projectileSpawnDistanceMin = 1f;
        /// <summary>
        /// Aim contacts whose collider object carries this tag are passed over when
        /// CreateProjectile picks a target.
        /// </summary>
        private const string ignoreAimRaycastTag = "IgnoreAimRaycast";

        /// <summary>
        /// Set by a secondary press aimed at a quick-use pickup. While it is set, the hold handler
        /// ignores secondary input, and the next secondary release clears it without attacking, so
        /// one press never both loots and attacks.
        /// </summary>
        private bool wasTargetingQuickUseItem;

        #region State
        // input
        private bool isHoldReady;
        private bool holdUntilRelease;

        // guard
        private bool isGuarding;
        /// <summary>
        /// While above zero, CanGuardHit reports no block even if isGuarding is set.
        /// </summary>
        private float guardDelayTimer;
        /// <summary>
        /// Maximum horizontal angle, in degrees, between camera forward and the direction to the
        /// attacker that still counts as blocked. Values of 180 or more block from every side.
        /// </summary>
        private float guardAngleMax;

        // attack
        private float attackTimer;
        private float attackCooldownTimer;
        private float attackDelayTimer;
        private float attackFrameTimer;
        private float lastAttackTime;
        private float attackSpeed = 1f;
        private int lastAttackIndex = -1;
        private int lastSequenceIndex = -1;

        // chaining
        private int chainCount;
        private float chainCooldownTimer;
        private int nextChainIndex;

        private int windupIndex;
        private int guardIndex;
        private int sequenceIndex;
        #endregion

        #region Modifiers
        private float moveSpeedMod;

        private float visExposureAdd;
        #endregion

        // frames
        private int animFlagFrameCount;
        private int[] framePlayCount;
        private float[] frameTimers;

        // hold timer
        private bool waitForAnimationState;
        /// <summary>
        /// Indexed by attack mode cast to int, with 0 for primary and 1 for secondary as
        /// CancelInput pairs them. A true entry makes holds for that mode do nothing until the next
        /// release clears it.
        /// </summary>
        private bool[] waitForRelease;
        /// <summary>
        /// Seconds each mode's button has been held. OnInputPress and OnInputRelease zero it, and
        /// OnInputHold adds each frame's delta.
        /// </summary>
        private float[] holdTimers;
        private float holdCooldownTimer;

        // state
        private bool isPlacingHighlight;

        // crosshair
        private bool showInputStrengthTime;
        /// <summary>
        /// Counted down in OnUpdate, before the base update runs.
        /// </summary>
        private float inputDelayTimer;
        private Vector3 crosshairPosition;
        private Quaternion crosshairRotation;

        // states
        private float hideTimer;
        private float drawTimer;
        private float holsterTimer;

        // attack mode
        private WeaponAttackModes currentAttackMode;

        #region Runtime
        private AttackReleaseTypes attackReleaseType;
        /// <summary>
        /// Allocated with four entries by InitializeInput.
        /// </summary>
        private Vector3[] placePoints;
        private int releaseStateIndex;
        #endregion

        /// <summary>
        /// Distance the placement highlight is pushed out from the hit surface along its normal.
        /// </summary>
        private static float highlightNormalHeight = 0.25f;
        /// <summary>
        /// Shared filter handed to the inventory when ammo is drawn from inventory stacks rather
        /// than from the weapon item's own quantity.
        /// </summary>
        private static InventoryFilterParams ammoSearchParams = new InventoryFilterParams(
            InventoryItemPropertyFlags.Variants,
            InventoryGridSearchOptions.Last
        );

        private AttackHitInfo attackHit;
        private WeaponAttack activeAttack;

        private FXSystem blockFX;
        private Crosshair crosshair;
        private WeaponViewmodel viewmodel;
        /// <summary>
        /// Created on the first UpdateHighlight and then reused. ClearHighlight only deactivates
        /// and clears it, so later placements move the same object.
        /// </summary>
        private PlaceHighlight highlight;
        #endregion

        #region Properties
        public bool IsIdle => currentAction == WeaponActions.Idle;
        public bool RequireReleaseAfterDraw => config.RequireReleaseAfterDraw;
        public bool CanHolster => config.GetSequence(WeaponActions.Holster);
        public bool CanManuallyLower => true;

        public bool IsHolstered => drawnState == WeaponDrawStates.Holstered;
        public bool ShowWhileHolstered => config.ShowWhileHolstered;
        public bool SkipOnScroll => config.wielder.skipOnScroll;
        public bool AllowRunning => config.wielder.allowRunning;
        public bool IsHidden => isHidden;
        public bool IsDrawing => currentAction == WeaponActions.Draw;
        public bool IsCheckingAmmo => currentAction == WeaponActions.Inspect;

        /// <summary>
        /// The primary mode needs at least one configured attack; the secondary mode needs at least
        /// two.
        /// </summary>
        public bool HasPrimaryAttack => config.AttackCount > 0;
        public bool HasSecondaryAttack => config.AttackCount > 1;
        #endregion

        #region Read Only Properties
        public bool IsGuarding => isGuarding;
        public bool IsReloading => currentAction == WeaponActions.Reload;

        /// <summary>
        /// Adds to visual exposure only while fully drawn, so holstered or transitioning weapons
        /// contribute zero.
        /// </summary>
        public float VisExposureAdd => drawnState == WeaponDrawStates.Drawn ? visExposureAdd : 0f;

        public Sprite Crosshair => config.crosshair;
        #endregion

        #region Properties
        public WeaponViewmodel Viewmodel => viewmodel;
        public PlayerWeaponConfig Config => config;
        #endregion

        #region Private Properties
        private PlayerEntity owner => ownerEntity as PlayerEntity;
        /// <summary>
        /// Hides the base property: reads downcast the base inventory to a PlayerInventory, and
        /// writes store straight into the base.
        /// </summary>
        private PlayerInventory ownerInventory
        {
            get => base.ownerInventory as PlayerInventory;
            set => base.ownerInventory = value;
        }
        private PlayerWeaponConfig config => base.config as PlayerWeaponConfig;
        private InGameHUD InGameHUD => GameManager.UIManager.InGameHUD;
        /// <summary>
        /// Set only by SetViewmodel. ApplyGripFlags and TryGetViewmodel test this flag rather than
        /// the viewmodel field.
        /// </summary>
        private bool HasViewmodel { get; set; }

        // input
        private bool HasInitializedInput { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Caches the HUD crosshair and starts the movement-speed modifier at a neutral 1.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            crosshair = GameManager.UIManager.inGameHUD.crosshair;
            moveSpeedMod = 1f;
        }

        /// <summary>
        /// Advances the input delay, runs the base update, then places the crosshair projector and
        /// refreshes the highlight when placing.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (inputDelayTimer > 0f) inputDelayTimer -= deltaTime;

            base.OnUpdate(deltaTime);

            // crosshair
            if (hasCrosshairProjector && allowCrosshair)
            {
                // The crosshair is projected onto the nearest hit along the camera's forward
                // within 250 units.
                if (FindAimTarget(config.CrosshairLayers, 250f, out RaycastHit hit))
                {
                    // Pulls the projector one unit back toward the camera, because the camera
                    // forward is a unit vector. For example, a hit at (0,0,10) with the camera
                    // looking along +Z places it at (0,0,9), facing back at the camera.
                    crosshairPosition = hit.point - owner.mainCameraTr.forward;
                    crosshairRotation = Quaternion.LookRotation(
                        -owner.mainCameraTr.forward,
                        owner.mainCameraTr.up
                    );

                    crosshairProjector.SetPositionAndRotation(crosshairPosition, crosshairRotation);
                    
                    if (!isCrosshairVisible)
                    {
                        // On the first frame it becomes visible, the projector is unparented so it
                        // stays at the world pose set each frame.
                        crosshairProjector.SetParent(null);
                        crosshairProjector.gameObject.SetActive(true);
                        isCrosshairVisible = true;
                    }
                }
                else
                {
                    // With nothing hit the projector is turned off. The next hit re-enters the
                    // branch above and activates and unparents it again.
                    crosshairProjector.gameObject.SetActive(false);
                    isCrosshairVisible = false;
                }
            }

            // highlights
            if (isPlacingHighlight) UpdateHighlight();
        }

        /// <summary>
        /// Returns false so the base never treats this weapon as sleeping.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return false;
        }

        /// <summary>
        /// Applies the base grip change, then reacts to it in the world and on the viewmodel.
        /// </summary>
        protected override void SetGripState(HandGripTypes gripType)
        {
            base.SetGripState(gripType);

            // check carrying
            if (gripType == HandGripTypes.Both && IsDrawn && owner.Interact.IsCarrying)
            {
                owner.Interact.TryDropCarry();
            }

            if (viewmodel)
            {
                viewmodel.SetGripStateRender(gripFlags);
            }
        }

        /// <summary>
        /// Pushes the current grip flags to the viewmodel only once SetViewmodel has bound one.
        /// </summary>
        public override void ApplyGripFlags()
        {
            if (HasViewmodel)
            {
                viewmodel.SetGripStateRender(gripFlags);
            }
        }

        /// <summary>
        /// Marks the weapon equipped and visible, then syncs the linked inventory item's stored
        /// weapon data. When the data is dirty, the item's loaded ammo type and count are
        /// reapplied, then the model data is refreshed and written back to the item. Clean data is
        /// simply applied to the model. When no data exists, it is created only if the item has a
        /// valid loaded ammo type. Finally the viewmodel visibility and grip are refreshed and the
        /// crouch pose is matched.
        /// </summary>
        public void OnSelectWeapon(bool instant)
        {
            isEquipped = true;
            SetHidden(false);

            // linked item
            if (linkedItem)
            {
                linkedItem.SetSelected(true);

                // create or apply weapon data
                if (linkedItem.HasWeaponData)
                {
                    var weaponData = linkedItem.WeaponData;

                    // if dirty, update ammo type & count
                    if (linkedItem.IsWeaponDataDirty)
                    {
                        SetLoadedAmmoType(linkedItem.LoadedItemType, true, false);
                        SetLoadedAmmoCount(linkedItem.LoadedQuantity);

                        weaponData = model.RefreshModelData(weaponData);
                        linkedItem.SetWeaponData(weaponData);
                    }
                    else
                    {
                        model.ApplyModelData(weaponData);
                    }
                }
                else
                {
                    // ignore if loaded type is not set up
                    if (linkedItem.LoadedItemType && IsValidAmmoType(linkedItem.LoadedItemType))
                    {
                        SetLoadedAmmoType(linkedItem.LoadedItemType, true, false);
                        SetLoadedAmmoCount(linkedItem.LoadedQuantity);

                        var weaponData = model.CreateModelData();
                        linkedItem.SetWeaponData(weaponData);
                    }
                }
            }

            if (viewmodel)
            {
                viewmodel.SetVisibilityModifier(owner.Model.VisibilityModifier);
                viewmodel.SetGripStateRender(gripFlags);
            }

            // A weapon selected while already crouching starts in the crouch pose. Passing instant
            // skips the blend animation and the crouch sound.
            if (owner.movement.IsCrouching)
            {
                SetCrouchState(true, instant);
            }
        }
    
        /// <summary>
        /// Unselects the linked item, hides the weapon, which also clears viewmodel FX, and drops
        /// any queued actions so nothing runs while deselected.
        /// </summary>
        public void OnDeselectWeapon(bool instant)
        {
            isEquipped = false;

            if (linkedItem)
            {
                linkedItem.SetSelected(false);
            }

            SetHidden(true);
            ClearQueuedActions();
        }

        /// <summary>
        /// Binds a non-null viewmodel. It seeds the viewmodel with the current ammo, grip, owner
        /// and visibility, and registers it as the model. It adds its sound channels to the entity
        /// sound component and subscribes to owner crouch events when the wielder config supports
        /// crouching; OnPreDestroy removes that subscription. It also creates weapon data for the
        /// linked item if the item has none yet.
        /// </summary>
        public void SetViewmodel(WeaponViewmodel viewmodel)
        {
            this.viewmodel = viewmodel;
            viewmodel.Weapon = this;

            // setup ammo
            viewmodel.SetAmmoType(loadedAmmoType);
            viewmodel.SetLoadedAmmo(loadedAmmoCount);

            viewmodel.SetGripStateRender(gripFlags);

            viewmodel.SetOwner(this);
            viewmodel.SetInstigator(owner);

            viewmodel.SetVisibilityModifier(owner.Model.VisibilityModifier);
            viewmodel.SetLightState(false, true);

            SetModel(viewmodel);

            HasViewmodel = true;

            // sound channels
            if (TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound))
            {
                entitySound.AddChannels(viewmodel);
            }

            // listen for crouching
            if (owner && config.wielder.hasCrouchState)
            {
                owner.movement.OnCrouch += SetCrouchState;
            }

            // setup weapon data if not applied
            if (linkedItem && !linkedItem.HasWeaponData)
            {
                var weaponData = viewmodel.CreateModelData();
                linkedItem.SetWeaponData(weaponData);
            }
        }

        /// <summary>
        /// Hands back the bound viewmodel based on the HasViewmodel flag and outputs null when none
        /// has been bound.
        /// </summary>
        public bool TryGetViewmodel(out WeaponViewmodel viewmodel)
        {
            if (HasViewmodel)
            {
                viewmodel = this.viewmodel;
                return true;
            }

            viewmodel = null;
            return false;
        }

        /// <summary>
        /// Takes the inventory from the new owner's equipment and rebinds an existing viewmodel so
        /// its owner and instigator follow the change.
        /// </summary>
        public void SetOwner(PlayerEntity owner)
        {
            base.SetOwner(owner);
            ownerInventory = owner.Equipment.Inventory;

            if (viewmodel)
            {
                viewmodel.SetOwner(this);
                viewmodel.SetInstigator(owner);
            }
        }

        /// <summary>
        /// Uses the owner's camera as the forward reference and fails when there is no owner.
        /// </summary>
        public override bool TryGetOwnerForwardTransform(out Transform transform)
        {
            if (owner)
            {
                transform = owner.Camera.Transform;
                return true;
            }

            transform = null;
            return false;
        }
        #endregion

        #region Dynamic Highlights
        /// <summary>
        /// Runs only while the current state is a WeaponAttackState and falls back to the weapon's
        /// own transform when there is no camera. The first raycast goes straight ahead up to 10
        /// units and counts only if its hit lies within interact range of the owner. Otherwise a
        /// second cast goes 10 units down from a point interact range ahead. Because &amp;&amp;
        /// binds tighter than ||, the condition reads (forward hit and near) or downward hit. For
        /// example, with range 2 and a wall 5 units ahead, the forward hit is rejected and the
        /// downward cast from 2 units ahead is used.
        /// </summary>
        private void UpdateHighlight()
        {
            if (currentState is not WeaponAttackState weaponState) return;
            if (!HasInitializedInput) InitializeInput();

            // get raycast
            if (!TryGetOwnerForwardTransform(out Transform forwardTr))
            {
                forwardTr = tr;
            }

            Vector3 point = forwardTr.position;
            Quaternion rotation = forwardTr.rotation;

            // try casting close range point
            float interactDis = owner.Interact.InteractRange;
            // The squared range is compared against SqrMagnitude, which avoids a square root.
            float interactDisqr = interactDis * interactDis;

            LayerMask placeLayer = weaponState.PlaceLayer;

            bool validPos, showHighlight;
            RaycastHit hit;

            if (UnityEngine.Physics.Raycast(forwardTr.position, forwardTr.forward, out hit, 10f, placeLayer, QueryTriggerInteraction.Ignore) &&
                Vector3.SqrMagnitude(hit.point - owner.position) <= interactDisqr ||
                UnityEngine.Physics.Raycast(forwardTr.position + forwardTr.forward * interactDis, Vector3.down, out hit, 10f, placeLayer, QueryTriggerInteraction.Ignore))
            {
                point = hit.point + hit.normal * highlightNormalHeight;
                rotation = Quaternion.LookRotation(hit.normal, Vector3.up);
                // The extra Euler rotation turns the look-at-normal orientation into the
                // highlight's own facing.
                rotation *= Quaternion.Euler(270f, 180f, 0f);

                placePoint = point;
                placeNormal = hit.normal;
                placeRotation = rotation;

                // A PlaceAngleMax of 360 or more accepts any surface. Otherwise the hit normal
                // must lie within the limit of the state's PlaceNormal. For example, a PlaceNormal
                // of up with a limit of 30 rejects a wall at 90 degrees, but the highlight is
                // still shown.
                if (weaponState.PlaceAngleMax >= 360f || Vector3.Angle(weaponState.PlaceNormal, hit.normal) < weaponState.PlaceAngleMax)
                {
                    validPos = true;
                }
                else
                {
                    validPos = false;
                }

                showHighlight = true;
            }
            else
            {
                // With no usable hit, the highlight is hidden and left at the camera pose.
                validPos = false;
                showHighlight = false;
            }

            // create highlight
            if (highlight)
            {
                highlight.transform.position = point;
                highlight.transform.rotation = rotation;
            }
            else
            {
                highlight = GameObjectGenerator.Create<PlaceHighlight>(weaponState.Highlight, point, rotation);
            }

            if (validPos)
            {
                // A highlight that reports overlapping a collider marks the spot invalid even when
                // the surface angle passes.
                if (highlight.InCollider) validPos = false;
            }
            else if (!showHighlight)
            {
                highlight.Clear();
            }

            if (highlight.gameObject.activeSelf != showHighlight)
            {
                highlight.gameObject.SetActive(showHighlight);
            }
            
            highlight.SetValidState(validPos);
            // IsSequenceValid reads this flag to gate inputs that require place mode.
            isValidPlacement = validPos;
        }

        /// <summary>
        /// Stops placing, hides and clears the highlight but keeps it for reuse, and withdraws any
        /// valid placement.
        /// </summary>
        public void ClearHighlight()
        {
            if (highlight)
            {
                highlight.gameObject.SetActive(false);
                highlight.Clear();
            }

            isPlacingHighlight = false;
            isValidPlacement = false;
        }

        #endregion

        /// <summary>
        /// Ignored unless the wielder config supports crouching. The viewmodel blends its transform
        /// offsets over crouchTime to the crouch offsets, or back to zero when standing. An instant
        /// change skips the animation and plays no crouch or uncrouch sound.
        /// </summary>
        public override void SetCrouchState(bool crouchState, bool instant)
        {
            if (config.wielder.hasCrouchState)
            {
                inCrouchState = crouchState;

                if (viewmodel)
                {
                    viewmodel.SetCrouchState(crouchState);

                    if (instant)
                    {
                        viewmodel.SkipAnimation();
                    }
                    
                    if (crouchState)
                    {
                        viewmodel.SetTransformOffsets(config.wielder.crouchPositionOffset, config.wielder.crouchRotationOffset, config.wielder.crouchTime);
                    }
                    else
                    {
                        viewmodel.SetTransformOffsets(Vector3.zero, Vector3.zero, config.wielder.crouchTime);
                    }

                    if (!instant)
                    {
                        var sound = crouchState ? config.wielder.crouchSound : config.wielder.uncrouchSound;
                        if (sound)
                        {
                            viewmodel.PlaySound(sound);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While attacking, input interrupt flags let a new input overlap when it shares the
        /// current attack, sequence or state. Any other case falls back to the base priority check
        /// using the input's sequence and state priorities.
        /// </summary>
        public bool CanInterrupt(WeaponInterruptFlags interruptFlags, WeaponAttack attack, PlayerWeaponInput input)
        {
            // interrupt flags
            if (input.InputInterruptFlags != 0)
            {
                if (currentAction == WeaponActions.Attack)
                {
                    // share attack
                    if (input.HasInputInterruptFlag(WeaponInputInterruptFlags.ShareAttack) && currentAttack == attack)
                    {
                        return true;
                    }

                    // share sequence
                    if (input.HasInputInterruptFlag(WeaponInputInterruptFlags.ShareSequence) && currentSequence == input.Sequence)
                    {
                        return true;
                    }

                    // share state
                    if (input.HasInputInterruptFlag(WeaponInputInterruptFlags.ShareState) && InState && currentState == input.State)
                    {
                        return true;
                    }
                }
            }

            return CanInterrupt(interruptFlags, input.SequencePriority, input.StatePriority);
        }

        /// <summary>
        /// Runs the cancel routine for the action if one exists. Only Attack has one, which maps to
        /// ResetAttack, so other actions do nothing here.
        /// </summary>
        public void CancelAction(WeaponActions action)
        {
            // cancel function
            var cancelFunc = GetCancelFunction(action);
            cancelFunc?.Invoke();
        }

        private Action GetCancelFunction(WeaponActions action)
        {
            switch (action)
            {
                case WeaponActions.Attack:
                    return ResetAttack;
            }

            // default
            return null;
        }

        /// <summary>
        /// With a viewmodel, rendering is toggled as 0 or 1 and crosshair allowance is switched off
        /// when hiding or showing. Hiding clears FX and showing reapplies the skin. isHidden is
        /// stored even when no viewmodel is bound.
        /// </summary>
        public override void SetHidden(bool hidden)
        {
            // set hidden
            if (viewmodel)
            {
                int rendered = hidden ? 0 : 1;
                viewmodel.SetRendered(rendered);

                // update crosshair
                if (hasCrosshairProjector)
                {
                    SetCrosshairAllowance(false);
                }

                if (hidden)
                {
                    viewmodel.ClearFX();
                }
                else
                {
                    UpdateWeaponSkin();
                }
            }

            isHidden = hidden;
        }

        /// <summary>
        /// Applies the beast-form skin when the owner is in beast form and a mode is available, and
        /// resets the skin otherwise. It does nothing when the owner lacks the beast-form
        /// component. It uses the viewmodel without a check; SetHidden calls it only when a
        /// viewmodel exists.
        /// </summary>
        public void UpdateWeaponSkin()
        {
            // apply skin
            if (owner && owner.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm entityBeastForm))
            {
                if (entityBeastForm.InBeastForm)
                {
                    if (entityBeastForm.TryGetBeastFormMode(out EntityBeastFormMode beastForm))
                    {
                        viewmodel.SetSkinGroup(beastForm.SkinGroup, beastForm.SkinIndex);
                        return;
                    }
                }
                
                viewmodel.ResetSkinGroup();
            }
        }

        #region Handlers
        /// <summary>
        /// Clears the one-shot manual inspect flag. The first-of-type check runs before the type is
        /// marked as found, so the tutorial prompt plays on that draw.
        /// </summary>
        protected override void OnDrawn()
        {
            nextDrawIsInspect = false;

            if (linkedItem && owner.Equipment.IsFirstItemOfType(linkedItem.ItemType))
            {
                owner.Equipment.SetItemTypeAsFound(linkedItem.ItemType);

                if (tutorialPrompt)
                {
                    tutorialPrompt.Play();
                }
            }
        }
        #endregion

        #region Inspects
        /// <summary>
        /// Inspection needs an inspect sequence and no restriction. FirstTime uses the same
        /// first-of-type check as OnDrawn. Manual follows nextDrawIsInspect, which OnDrawn resets.
        /// Any other condition value returns false.
        /// </summary>
        public override bool CanInspect()
        {
            if (!RestrictInspect && config.HasSequence(WeaponActions.Inspect))
            {
                switch (config.InspectCondition)
                {
                    case WeaponInspectFlags.FirstTime:
                        if (linkedItem && owner.Equipment.IsFirstItemOfType(linkedItem.ItemType)) return true;
                        break;

                    case WeaponInspectFlags.Manual: return nextDrawIsInspect;
                    case WeaponInspectFlags.Always: return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exiting needs an exit sequence. Manual follows nextHolsterIsExit, Always passes, and
        /// other values return false.
        /// </summary>
        public override bool CanExit()
        {
            if (config.GetSequence(WeaponActions.Exit))
            {
                switch (config.ExitCondition)
                {
                    case WeaponExitFlags.Manual: return nextHolsterIsExit;
                    case WeaponExitFlags.Always: return true;
                }
            }

            return false;
        }
        #endregion

        #region Ammo
        /// <summary>
        /// The infinite-ammo cheat skips paying, and otherwise the base decides.
        /// </summary>
        protected override bool ShouldPayAmmoCost()
        {
            if (GameManager.CheatsManager.InfiniteAmmo)
            {
                return false;
            }

            return base.ShouldPayAmmoCost();
        }

        /// <summary>
        /// Reporting int.MaxValue under the cheat makes any ammo cost affordable.
        /// </summary>
        public override int GetOwnerAmmoCount(WeaponAmmoTypeConfig ammoType)
        {
            if (GameManager.CheatsManager.InfiniteAmmo)
            {
                return int.MaxValue;
            }

            return base.GetOwnerAmmoCount(ammoType);
        }

        /// <summary>
        /// A negative amount spends ammo. When ammo is the weapon's own quantity, the linked item
        /// itself is consumed. For example, with quantity 1 and amount -1 the result is 0, so the
        /// item's shortcuts are cleared and it is unequipped and destroyed. Another item of the
        /// same type, if one is found, is then equipped and drawn.
        /// </summary>
        protected override void ModifyOwnerAmmoCount(int amount)
        {
            if (config.AmmoIsWeaponQuantity)
            {
                if (linkedItem)
                {
                    int linkedItemQuantity = linkedItem.Quantity;

                    if (linkedItemQuantity + amount <= 0)
                    {
                        // clear shortcuts
                        ownerInventory.ClearShortcuts(linkedItem);

                        // unequip item
                        ownerInventory.UnequipItem(linkedItem);

                        // unlink item before destroying
                        var itemType = linkedItem.ItemType;
                        ownerInventory.DestroyItem(linkedItem);

                        // check next weapon on destroy
                        if (itemType && ownerInventory.TryFindItem(itemType, out InventoryItem nextItem))
                        {
                            ownerInventory.TryEquipItem(nextItem, true, false);
                            ownerInventory.DrawItem(nextItem);
                        }
                    }
                    else
                    {
                        linkedItem.ModifyQuantity(amount);
                    }
                }
            }
            else
            {
                // Ammo held as inventory stacks changes the stack of the loaded ammo type's item.
                // Nothing happens when no ammo type is loaded.
                if (loadedAmmoType)
                {
                    ownerInventory.ModifyItemQuantity(
                        loadedAmmoType.ItemType,
                        amount,
                        ammoSearchParams
                    );
                }
            }
        }
        #endregion

        #region Chains
        /// <summary>
        /// Chaining is refused while the owner is carrying an object.
        /// </summary>
        protected override bool CanChainAttacks()
        {
            if (owner.Interact.IsCarrying)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Attack Modes
        /// <summary>
        /// An attack is usable only when it exists, has at least one input sequence, and its mode
        /// is not on cooldown.
        /// </summary>
        private bool IsAttackValid(PlayerWeaponAttack attack, int attackIndex)
        {
            // check attack null
            if (attack == null)
            {
                return false;
            }

            // check if attack has any sequences
            if (attack.SequenceCount <= 0)
            {
                return false;
            }

            // check cooldown
            if (IsAttackOnCooldown(attackIndex))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order and each can reject. The interrupt check runs first. Update-only
        /// inputs are rejected when no action is running, because they can only continue one. A
        /// required sequence must be the one running. Two-handed inputs are rejected while
        /// carrying. Place-mode inputs need an active, valid placement. While the chain timer runs,
        /// a chainable input is accepted only if it is the chain sequence.
        /// </summary>
        private bool IsSequenceValid(PlayerWeaponInput input, WeaponAttack attack, WeaponInterruptFlags interruptFlags)
        {
            // check interrupt
            if (!CanInterrupt(interruptFlags, attack, input))
            {
                return false;
            }
            
            // check if new
            if (!InAction && input.SequenceUpdateFlags == PlayerWeaponInput.WeaponSequenceUpdateFlags.Update)
            {
                return false;
            }

            // check required sequence
            if (input.RequireSequence)
            {
                if (currentAction == WeaponActions.Idle || currentSequence != input.RequireSequence)
                {
                    return false;
                }
            }

            // check required carry
            if (input.RequireBothHands && owner.Interact.IsCarrying)
            {
                return false;
            }

            // check if placing / valid
            if (input.RequirePlaceMode)
            {
                if (isPlacingHighlight)
                {
                    if (!isValidPlacement) return false;
                }
                else
                {
                    return false;
                }
            }

            // check chain timer & sequence
            if (input.AllowChaining && (input.Sequence as WeaponAttackSequence).Chainable &&
                chainTimer > 0f && input.Sequence != chainSequence)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the input was consumed, even if it only updated a running sequence.
        /// Underwater use is refused unless the config allows it.
        /// </summary>
        protected bool StartAttackSequence(WeaponAttack attack, int attackIndex, PlayerWeaponInput input, float inputStrength, float cookTime)
        {
            bool startNew = input.HasSequenceUpdateFlag(PlayerWeaponInput.WeaponSequenceUpdateFlags.Start);

			if (owner.Mobility.IsUnderwater && !config.AllowUseUnderwater)
			{
                return false;
			}

            // interrupt handling
            if (InAction)
            {
                switch (currentAction)
                {
                    // Attacking blocks the other mode's attack unless the input may interrupt the
                    // opposite action. Repeating the running sequence updates it instead of
                    // restarting it. Hit tracking is reset for the updated or new sequence.
                    case WeaponActions.Attack:
                        // check if doing the opposite attack
                        if (!input.InterruptOppositeAction && this.attackIndex != attackIndex)
                        {
                            return false;
                        }

                        // check if same sequence
                        if (currentSequence == input.Sequence)
                        {
                            startNew = false;
                        }

                        // end existing sequence
                        if (input.HasSequenceUpdateFlag(PlayerWeaponInput.WeaponSequenceUpdateFlags.End))
                        {
                            EndSequence(currentSequence);
                        }

                        hitCountDict.Clear();
                        attackHitCount = 0;
                        
                        break;

                    // A reload is never cut by attack input; it is only flagged as interrupted and
                    // the attack is refused.
                    case WeaponActions.Reload:
                        wasInterrupted = true;
                        return false;

                    case WeaponActions.Idle:
                        break;

                    // Any other action must accept an input interrupt before the attack proceeds.
                    default:
                        if (!TryInterrupt(WeaponInterruptFlags.Input))
                        {
                            return false;
                        }
                        break;
                }

                // check if to skip wait for input
                if (input.SkipWaitForInput)
                {
                    skipWaitForInput = true;
                }

                // update properties for correct frame params
                if (input.HasSequenceUpdateFlag(PlayerWeaponInput.WeaponSequenceUpdateFlags.Update))
                {
                    this.inputStrength = inputStrength;
                    this.cookTime = cookTime;
                }

                if (input.State)
                {
                    // Switches state only when not in one or in a different state, so repeated
                    // update input does not restart the current state.
                    if (!InState || currentState != input.State)
                    {
                        stateIndex = input.Sequence.GetStateIndex(input.State);
                        SetState(input.State);
                    }
                }
            }

            // A new sequence must be affordable and not blocked by a stim. Each refusal plays its
            // configured sound when a viewmodel exists. An invalid chamber is advanced before the
            // base overload starts the sequence.
            if (startNew)
            {
                // don't allow mode if no ammo
                if (!CanAfford(attack.AmmoType, attack.AmmoCostQuantity))
                {
                    if (attack.NoAmmoSound && viewmodel)
                    {
                        viewmodel.PlaySound(attack.NoAmmoSound);
                    }

                    return false;
                }

                // check stim blocker
                if (IsBlockedByStim(attack))
                {
                    if (attack.BlockerStimSound && viewmodel)
                    {
                        viewmodel.PlaySound(attack.BlockerStimSound);
                    }

                    return false;
                }

                // check loaded chamber
                if (model && !model.IsCurrentChamberValid())
                {
                    SetToNextLoadedChamber();
                }

                StartAttackSequence(attack, attackIndex, input.Sequence, input.State, inputStrength, cookTime);
            }

            // set release cancel
            if (input.CancelInputUntilRelease)
            {
                // The rest of this press is ignored: holds do nothing until the release clears the
                // flag.
                waitForRelease[attackIndex] = true;
            }

            return true;
        }
        #endregion

        #region Attacks
        /// <summary>
        /// States with a highlight start placing and update it at once. States that ask to clear
        /// placement remove it.
        /// </summary>
        protected override void OnAttackState(WeaponAttackState state)
        {
            base.OnAttackState(state);

            if (state.Highlight)
            {
                isPlacingHighlight = true;
                UpdateHighlight();
            }
            else if (state.ClearPlacement)
            {
                ClearHighlight();
            }
        }

        /// <summary>
        /// Leaving ADS resets the FOV kick ten times faster than the default speed of 1. The
        /// placement highlight is cleared before the base reset.
        /// </summary>
        public override void ResetAttack()
        {
            float speed = 1f;

            if (isInADS)
            {
                speed = 10f;
                SetADS(false);
            }

            owner.Camera.ResetFOVKick(speed);

            ClearHighlight();

            base.ResetAttack();
        }

        /// <summary>
        /// All aim queries come from the owner's camera rather than the weapon model.
        /// </summary>
        protected override Vector3 GetBaseAimDirection()
        {
            return owner.Camera.CameraForward;
        }

        protected override Vector3 GetBaseAimOrigin()
        {
            return owner.Camera.CameraPosition;
        }

        protected override Transform GetBaseAimTransform()
        {
            return owner.mainCameraTr;
        }

        protected override bool TryGetAimPoint(LayerMask hitLayers, out Vector3 aimPoint)
        {
            if (owner.Camera.FindAimTarget(hitLayers, out aimPoint))
            {
                return true;
            }

            return false;
        }

        protected override bool TryGetAimSurface(LayerMask hitLayers, ref SurfaceContact surfaceContact)
        {
            return owner.Camera.FindAimSurface(hitLayers, ref surfaceContact);
        }

        /// <summary>
        /// The start point is the target bone's offset point, or the weapon transform when the bone
        /// is missing, or the camera when UseCameraPosition is set. The projectile type comes from
        /// the loaded ammo when the event asks for it and the ammo config exists, and from the
        /// event otherwise. Camera aim contacts are scanned in the order returned. The first
        /// contact that is not skipped decides the firing mode, and the loop ends there.
        /// </summary>
        protected override void CreateProjectile(WeaponProjectileEvent projectileEvent,
            Vector3 direction, Vector2 spread, TargetInfo targetInfo, AttackHitInfo hitInfo)
        {
            var attachParams = projectileEvent.Attachment;

            // base transform
            if (!model.TryGetBone(projectileEvent.Attachment.TargetBone, out Transform baseTr))
            {
                baseTr = tr;
            }

            // projectile start transform
            if (projectileEvent.UseCameraPosition)
            {
                baseTr = owner.mainCameraTr;
            }

            Vector3 startPosition = baseTr.TransformPoint(attachParams.PositionOffset);
            Vector3 targetPosition = targetInfo.targetPosition;

            // closest aim set to self view camera by default
            Transform aimTr = GetBaseAimTransform();
            Vector3 aimPosition = aimTr.position;
            Vector3 aimDirection = aimTr.forward;

            float attachDistance = 0f;
            float aimDist = 0f;
            int spawnCount = projectileEvent.SpawnCount;

            // aim hints
            LayerMask hitLayers = projectileEvent.AimLayers;
            LayerMask hitBlockLayers = projectileEvent.AimBlockLayers;
            float hitBlockCheckDistance = projectileEvent.AimBlockCheckDistance;
            float submitOffsetDis = 0f;

            // check if using ammo projectile
            ProjectileConfig projectile_;
            if (projectileEvent.UseAmmoType && config.TryGetAmmoType(loadedAmmoTypeIndex, out WeaponAmmoTypeConfig ammoType))
            {
                projectile_ = ammoType.ProjectileType;
            }
            else
            {
                projectile_ = projectileEvent.Projectile;
            }

            Vector3 projectileDirection;
            Vector3 projectileStart = startPosition;
            Quaternion projectileRotation;

            Collider hitInfoCollider;
            GameObject hitInfoGameObject;

            LayerMask castLayers = projectile_.CollisionCastLayers;
            float castCastWidth = projectile_.CollisionCastWidth;

            LayerMask targetLayers = projectile_.TargetLayers;

            hitInfo.origin = startPosition;

            // find target point
            hitInfo.hitLayer = targetLayers;

            // Tagged colliders and entities outside the projectile's target layers are passed
            // over. If every contact is skipped, the caller's direction and the attach point are
            // kept.
            int contactCount = owner.Camera.FindAimSurfaceContacts(hitLayers, hitBlockLayers, out SurfaceContact[] contacts);
            if (contactCount > 0)
            {
                for (int i = 0; i < contactCount; i++)
                {
                    surfaceContact = contacts[i];
                    hitInfoCollider = surfaceContact.collider;

                    hitInfoGameObject = hitInfoCollider.gameObject;
                    if (hitInfoGameObject.CompareTag(ignoreAimRaycastTag))
                    {
                        continue;
                    }

                    // skip entities outside of the target layers
                    if (hitInfoGameObject.TryFindEntity(out EntityBehaviour hitEntity) &&
                        !LayerHelper.Contains(targetLayers, hitEntity.gameObject))
                    {
                        continue;
                    }
                    
                    targetPosition = surfaceContact.point;
                    projectileStart = targetPosition;

                    Vector3 targetDirection = (targetPosition - startPosition).normalized;

                    float aimAngle = Vector3.Angle(aimDirection, targetDirection);
                    targetInfo.target = hitInfoGameObject;

                    attachDistance = Vector3.Distance(startPosition, targetPosition);
                    aimDist = Vector3.Distance(aimPosition, targetPosition);

                    // The shot fires from the attach point straight at the target only when the
                    // target is less than 90 degrees off aim, more than one unit from the attach
                    // point, and farther from the camera than the block-check distance. It also
                    // requires that the target collider is not the first thing between camera and
                    // attach point, and that nothing else obstructs the attach-to-target path.
                    if (aimAngle < 90f &&
                        attachDistance > projectileSpawnDistanceMin &&
                        aimDist > hitBlockCheckDistance &&
                        !TargetBetweenPoints(hitInfoCollider, aimPosition, startPosition, hitBlockLayers) &&
                        !ObstructionBetweenPoints(startPosition, targetPosition, castCastWidth,
                            attachDistance, castLayers, hitInfoCollider))
                    {
                        direction = targetDirection;
                        projectileStart = startPosition;
                        submitOffsetDis = 0f;
                        
                        break;
                    }

                    // Otherwise the shot fires from the camera along the aim, and rendering is
                    // delayed for up to the block-check distance. For example, with a target 0.8
                    // units away and a check distance of 2, the delay distance is 0.8.
                    if (hitInfoCollider)
                    {
                        direction = aimDirection;
                        projectileStart = aimPosition;
                        submitOffsetDis = Mathf.Min(aimDist, hitBlockCheckDistance);
                        
                        break;
                    }
                }
            }
            else
            {
                // With no contacts, the aim is a point 90 units ahead of the camera. A muzzle
                // offset to one side therefore angles slightly inward to meet that point.
                targetPosition = GetBaseAimOrigin() + aimDirection * 90f;
                direction = (targetPosition - startPosition).normalized;
            }

            // create copies
            for (int i = 0; i < spawnCount; i++)
            {
                projectileDirection = direction;

                if (spread.sqrMagnitude > Mathf.Epsilon)
                {
                    projectileDirection += aimTr.TransformDirection(CalculateSpread(spread));
                }

                projectileRotation = Quaternion.LookRotation(projectileDirection);

                CreateProjectile(
                    projectileEvent,
                    projectile_,
                    projectileStart,
                    projectileRotation,
                    projectileDirection,
                    targetInfo,
                    hitInfo,
                    surfaceContact,
                    submitOffsetDis,
                    true
                );
            }
        }

        /// <summary>
        /// The global spawn flag is raised only around the CreateEntity call when allowSpawn is
        /// set. The entity is linked to the owner, this weapon, the target and the attack event. A
        /// spawned projectile gets a render delay, is armed with the current cook time and plays
        /// its FX. An unspawned one resolves its impact at the surface contact right away and is
        /// handed back through Return.
        /// </summary>
        protected ProjectileEntity CreateProjectile(
            WeaponProjectileEvent projectileEvent,
            ProjectileConfig projectileType,
            Vector3 position, 
            Quaternion rotation,
            Vector3 direction,
            TargetInfo targetInfo,
            AttackHitInfo attackEvent,
            SurfaceContact surfaceContact,
            float delayRenderDistance,
            bool allowSpawn)
        {
            if (allowSpawn)
            {
                SaveLoadManager.SetGlobalSpawnFlag(true);
            }

            var projectileEntity = projectileType.CreateEntity<ProjectileEntity>(position, rotation);

            if (allowSpawn)
            {
                SaveLoadManager.SetGlobalSpawnFlag(false);
            }

            projectileEntity.SetOwnerEntity(owner);
            projectileEntity.SetSourceEntity(this);
            projectileEntity.SetWeapon(this);
            projectileEntity.SetTarget(targetInfo);
            projectileEntity.SetTargetDirection(direction);
            projectileEntity.SetTargetAttackEvent(attackEvent);

            // spawn physics (eg bullets, gear) OR just destroy (eg sword / cast)
            if (allowSpawn)
            {
                projectileEntity.SetDelayRenderDistance(delayRenderDistance);
                projectileEntity.ArmTrigger(cookTime);

                projectileEntity.PlayFX();

                // apply spawn force
                if (projectileEvent.SpawnForce > 0f &&
                    projectileEntity.TryGetComponent<PhysicsBehaviour>(out var physicsEntity))
                {
                    physicsEntity.SetInstigator(owner.gameObject);
                    physicsEntity.SetThrown(true);

                    var spawnForce = direction * projectileEvent.GetSpawnForce(inputStrength);
                    physicsEntity.AddForce(spawnForce, ForceMode.Impulse);

                    Vector3 spawnTorque = owner.mainCameraTr.TransformDirection(projectileEvent.SpawnTorque);
                    physicsEntity.AddTorque(spawnTorque, ForceMode.Impulse);
                }
            }
            // spawn / destroy impact
            else
            {
                projectileEntity.OnImpactSurface(surfaceContact);
                projectileEntity.SpawnImpactObjects(surfaceContact, ProjectileEntity.CollideEventType.Raycast);

                projectileEntity.CreateDestroyFX();

                projectileEntity.Return();
            }

            return projectileEntity;
        }

        /// <summary>
        /// Uses a sphere cast when the radius is positive and a plain linecast otherwise, storing
        /// the hit in the base raycastHit. A hit on the ignored collider, or on any collider
        /// belonging to the same entity, does not count as an obstruction.
        /// </summary>
        private bool ObstructionBetweenPoints(Vector3 startPoint, Vector3 targetPoint, 
            float radius, float maxDistance, LayerMask hitLayer, Collider ignoreCollider)
        {
            bool hitObstruction = false;

            if (radius > 0f)
            {
                Vector3 direction = (targetPoint - startPoint).normalized;
                hitObstruction = UnityEngine.Physics.SphereCast(startPoint, radius, direction, 
                    out raycastHit, maxDistance, hitLayer);
            }
            else
            {
                hitObstruction = UnityEngine.Physics.Linecast(startPoint, targetPoint,
                    out raycastHit, hitLayer);
            }

            // make sure the ignore collider parent (or itself) is not hit
            if (hitObstruction && ignoreCollider)
            {
                if (ignoreCollider == raycastHit.collider)
                {
                    hitObstruction = false;
                }
                else if (raycastHit.collider.TryFindEntity(out EntityBehaviour hitEntity) &&
                         ignoreCollider.TryFindEntity(out EntityBehaviour ignoreEntity) &&
                         hitEntity == ignoreEntity)
                {
                    hitObstruction = false;
                }
            }

            return hitObstruction;
        }

        /// <summary>
        /// True only when the first hit on the segment is exactly the given collider, meaning the
        /// target itself sits between the two points.
        /// </summary>
        private bool TargetBetweenPoints(Collider collider, Vector3 startPoint,  
            Vector3 targetPoint, LayerMask hitLayer)
        {
            bool targetBetweenPoints = false;
            if (UnityEngine.Physics.Linecast(startPoint, targetPoint, out RaycastHit hit, hitLayer))
            {
                targetBetweenPoints = hit.collider == collider;
            }

            return targetBetweenPoints;
        }

        /// <summary>
        /// Casts from the weapon transform and sorts hits nearest-first. It returns the shared
        /// reusable buffer, whose contents stay valid only until the next cast uses it.
        /// </summary>
        private int CastCameraAimRay(LayerMask hitLayers, float length, out RaycastHit[] hits)
        {
            int hitCount = UnityEngine.Physics.RaycastNonAlloc(tr.position, tr.forward, ReusableArrayHolder.RaycastHits,
                length, hitLayers);

            if (hitCount > 1)
            {
                Array.Sort(ReusableArrayHolder.RaycastHits, 0, hitCount, RaycastHitDistanceComparer.Default);
            }

            hits = ReusableArrayHolder.RaycastHits;
            return hitCount;
        }

        /// <summary>
        /// Casts from the camera and sorts hits nearest-first. The nearest hit is copied out before
        /// the finally block clears the shared buffer, so stale hits do not carry into later casts.
        /// The hit output is meaningful only when the method returns true.
        /// </summary>
        private bool FindAimTarget(LayerMask hitLayers, float length, out RaycastHit hit)
        {
            try
            {
                int hitCount = UnityEngine.Physics.RaycastNonAlloc(owner.mainCameraTr.position, owner.mainCameraTr.forward,
                    ReusableArrayHolder.RaycastHits, length, hitLayers);

                bool hasHit = hitCount > 0;
                if (hitCount > 1)
                {
                    Array.Sort(ReusableArrayHolder.RaycastHits, 0, hitCount, RaycastHitDistanceComparer.Default);
                }

                hit = ReusableArrayHolder.RaycastHits[0];
                return hasHit;
            }
            finally
            {
                Array.Clear(ReusableArrayHolder.RaycastHits, 0, ReusableArrayHolder.RaycastHits.Length);
            }
        }

        /// <summary>
        /// While the recoil timer is running, the spread range is lerped from rangeMin to rangeMax
        /// by recoilTimer / recoilTime, with Lerp clamping that ratio to 0..1. Each axis is then
        /// drawn uniformly within plus or minus the range, divided by 10, and scaled by the owner's
        /// spread modifier. For example, a spread of (2,1) with modifier 1 gives x in [-0.2, 0.2]
        /// and y in [-0.1, 0.1].
        /// </summary>
        private Vector3 CalculateSpread(Vector2 spread, AttackRecoilParams recoil)
        {
            Vector2 resultSpread = spread;

            // first shot or outside of recoil timer
            if (recoilTimer > 0f)
            {
                Vector2 spreadMin = recoil.rangeMin;
                Vector2 spreadMax = recoil.rangeMax;

                resultSpread = Vector2.Lerp(spreadMin, spreadMax, recoilTimer / recoilTime);
            }

            Vector3 spreadDirection = Vector3.zero;

            spreadDirection.x = MathHelper.RandomFloat(-resultSpread.x, resultSpread.x) / 10f;
            spreadDirection.y = MathHelper.RandomFloat(-resultSpread.y, resultSpread.y) / 10f;
            spreadDirection.z = 0f;

            spreadDirection *= owner.Equipment.WeaponSpreadModifier;

            return spreadDirection;
        }
        #endregion

        #region Guard
        /// <summary>
        /// Blocks only while guarding and after the guard delay has run out. Heights are dropped so
        /// the check is purely horizontal. For example, with a 60 degree limit, an attacker 45
        /// degrees off the camera's flattened forward is blocked and one at 90 degrees is not.
        /// </summary>
        public bool CanGuardHit(AttackHitInfo hitInfo)
        {
            bool guarded = false;

            if (guardDelayTimer > 0f)
            {
                return false;
            }

            // calculate hit angle for guard block
            if (isGuarding)
            {
                if (guardAngleMax < 180f)
                {
                    // remove planar heights
                    Vector3 pos = new Vector3(owner.position.x, 0f, owner.position.z);
                    Vector3 hitPos = hitInfo.instigator.transform.position;

                    Vector3 squarePos = new Vector3(hitPos.x, 0f, hitPos.z);
                    Vector3 dir = (squarePos - pos).normalized;

                    if (Vector3.Angle(Vector3.ProjectOnPlane(owner.Camera.CameraForward, Vector3.up), dir) <= guardAngleMax)
                    {
                        guarded = true;
                    }
                }
                else
                {
                    guarded = true;
                }
            }

            return guarded;
        }
        #endregion
        #region Input
        /// <summary>
        /// The two-entry arrays hold one slot each for the primary and secondary modes.
        /// </summary>
        private void InitializeInput()
        {
            placePoints = new Vector3[4];
            waitForRelease = new bool[2];
            holdTimers = new float[2];

            HasInitializedInput = true;
        }

        /// <summary>
        /// Zeroes the mode's hold timer and, only when drawn, looks for a press input. A secondary
        /// press on a quick-use pickup is claimed for looting and starts no attack. A press always
        /// uses full strength 1 and no cook time, and it opens the strength meter if the input
        /// wants one.
        /// </summary>
        public void OnInputPress(WeaponAttackModes mode)
        {
            if (!HasInitializedInput) InitializeInput();

            int index = (int)mode;
            holdTimers[index] = 0f;

            if (IsDrawn)
            {
                // get attack
                var attack = GetAttackMode(mode) as PlayerWeaponAttack;

                wasTargetingQuickUseItem = false;

                // check quick loot
                if (mode == WeaponAttackModes.Secondary && owner.Interact.HasSelection)
                {
                    var targetEntity = owner.Interact.SelectedInteractive.TargetEntity;
                    if (targetEntity && targetEntity.TryGetComponent(out ItemPickup item) && item.AllowsQuickUse())
                    {
                        wasTargetingQuickUseItem = true;
                        return;
                    }
                }

                // check attack count
                if (!IsAttackValid(attack, index))
                {
                    return;
                }

                // loop through inputs for valid state
                bool hasSequence = false;
                int inputIndex = 0;
                PlayerWeaponInput input = null;
                // After the loop, input holds the last entry examined. It is used only when a
                // match set hasSequence.
                while (!hasSequence && inputIndex < attack.SequenceCount)
                {
                    input = attack.GetInput(inputIndex);
                    if (IsInputValid(input, InputActivateTypes.Press, 0f) && IsSequenceValid(input, attack, WeaponInterruptFlags.Input))
                    {
                        hasSequence = true;
                    }

                    inputIndex++;
                }

                // start sequence
                if (hasSequence)
                {
                    // start attack
                    bool success = StartAttackSequence(attack, index, input, 1f, 0f);
                    if (success && input.ShowInputStrengthMeter)
                    {
                        StartInputStrengthTimer();
                    }
                }
            }
        }

        /// <summary>
        /// Called every frame while held. The timer advances before the drawn, attack and quick-use
        /// checks, and a pending release wait blocks everything. For example, 0.5 s held with
        /// HoldTimeMax 2 gives a percentage of 0.25. Strength is then the curve at 0.25 mapped
        /// between min and max, and cook time lies a quarter of the way from start to end. Inputs
        /// with no maximum keep a percentage of 1.
        /// </summary>
        public void OnInputHold(WeaponAttackModes mode, float deltaTime)
        {
            if (!HasInitializedInput) InitializeInput();

            int index = (int)mode;

            if (waitForRelease[index])
            {
                return;
            }

            if (IsDrawn)
            {
                float holdTime = (holdTimers[index] += deltaTime);

                var attack = GetAttackMode(mode) as PlayerWeaponAttack;

                if (mode == WeaponAttackModes.Secondary && wasTargetingQuickUseItem)
                {
                    return;
                }

                // check attack count
                if (!IsAttackValid(attack, index))
                {
                    return;
                }

                // loop through inputs for valid state
                bool hasSequence = false;
                int inputIndex = 0;

                float inputStrength = 1f;
                float holdPercentage = 1f;
                float cookTime = 0f;

                PlayerWeaponInput input = null;
                while (!hasSequence && inputIndex < attack.SequenceCount)
                {
                    input = attack.GetInput(inputIndex);
                    if (IsInputValid(input, InputActivateTypes.Hold, holdTime) && IsSequenceValid(input, attack, WeaponInterruptFlags.Input))
                    {
                        if (input.HoldTimeMax > 0f)
                        {
                            holdPercentage = holdTime / input.HoldTimeMax;
                        }

                        if (input.ApplyInputStrength)
                        {
                            inputStrength = CalculateInputStrength(input.InputStrengthMin,
                                input.InputStrengthMax, input.InputStrengthCurve, holdPercentage);
                        }

                        if (input.ApplyCookTime)
                        {
                            cookTime = CalculateCookTime(input.CookTimeStart, input.CookTimeEnd, holdPercentage);
                        }

                        hasSequence = true;
                    }

                    inputIndex++;
                }

                // start sequence
                if (hasSequence)
                {                    
                    // start attack
                    bool success = StartAttackSequence(attack, index, input, inputStrength, cookTime);
                    if (success && input.ShowInputStrengthMeter)
                    {
                        UpdateInputStrengthTimer(input.InputStrengthMin, input.InputStrengthMax, 
                            input.InputStrengthCurve, holdPercentage);
                    }
                }
            }
        }

        /// <summary>
        /// Reads and zeroes the hold time first, so a release always resets the timer. A pending
        /// release wait is consumed here without attacking, and so is a secondary release after a
        /// quick-use press. Release inputs use the same percentage, strength and cook calculations
        /// as holds. The meter is hidden at the end; the early returns leave it as it is.
        /// </summary>
        public void OnInputRelease(WeaponAttackModes mode)
        {
            if (!HasInitializedInput) InitializeInput();

            int index = (int)mode;

            float holdTime = holdTimers[index];
            holdTimers[index] = 0f;

            if (waitForRelease[index])
            {
                waitForRelease[index] = false;
                return;
            }

            if (IsDrawn)
            {
                var attack = GetAttackMode(mode) as PlayerWeaponAttack;

                if (mode == WeaponAttackModes.Secondary && wasTargetingQuickUseItem)
                {
                    wasTargetingQuickUseItem = false;
                    return;
                }

                // check attack count
                if (!IsAttackValid(attack, index))
                {
                    return;
                }

                // loop through inputs for valid state
                bool hasSequence = false;
                int inputIndex = 0;
                PlayerWeaponInput input = null;

                float inputStrength = 1f;
                float holdPercentage = 1f;
                float cookTime = 0f;

                while (!hasSequence && inputIndex < attack.SequenceCount)
                {
                    input = attack.GetInput(inputIndex);
                    if (IsInputValid(input, InputActivateTypes.Release, holdTime) && IsSequenceValid(input, attack, WeaponInterruptFlags.Input))
                    {
                        if (input.HoldTimeMax > 0f)
                        {
                            holdPercentage = holdTime / input.HoldTimeMax;
                        }

                        if (input.ApplyInputStrength)
                        {
                            inputStrength = CalculateInputStrength(input.InputStrengthMin,
                                input.InputStrengthMax, input.InputStrengthCurve, holdPercentage);
                        }

                        if (input.ApplyCookTime)
                        {
                            cookTime = CalculateCookTime(input.CookTimeStart, input.CookTimeEnd, holdPercentage);
                        }

                        hasSequence = true;
                    }

                    inputIndex++;
                }

                // start sequence
                if (hasSequence)
                {                
                    StartAttackSequence(attack, index, input, inputStrength, cookTime);
                }
            }

            // hide input meter
            if (showInputStrengthTime)
            {
                EndInputStrengthTimer();
            }
        }

        /// <summary>
        /// Sends a release for each mode with hold time above zero. A mode that was pressed but has
        /// not yet held any time gets no release.
        /// </summary>
        public void CancelInput()
        {
            if (!HasInitializedInput) return;

            if (holdTimers[0] > 0f) OnInputRelease(WeaponAttackModes.Primary);
            if (holdTimers[1] > 0f) OnInputRelease(WeaponAttackModes.Secondary);
        }

        /// <summary>
        /// The input type must match. Press always passes, while Hold and Release need a hold time
        /// in [HoldTimeMin, HoldTimeMax), where a zero bound means no limit. For example, with min
        /// 0.2 and max 1, 0.1 fails, 0.5 passes and 1.0 fails.
        /// </summary>
        private bool IsInputValid(PlayerWeaponInput input, InputActivateTypes inputType, float holdTime)
        {
            if (input.InputType == inputType)
            {
                switch (input.InputType)
                {
                    case InputActivateTypes.Press: return true;
                    case InputActivateTypes.Hold:
                    case InputActivateTypes.Release:
                        // check time
                        if (input.HoldTimeMin > 0f && holdTime < input.HoldTimeMin)
                        {
                            return false;
                        }
                        if (input.HoldTimeMax > 0f && holdTime >= input.HoldTimeMax)
                        {
                            return false;
                        }
                        return true;
                }
            }

            return false;
        }

        private void StartInputStrengthTimer()
        {
            showInputStrengthTime = true;
            InGameHUD.Show(HUDFlags.InputStrength);
        }

        /// <summary>
        /// Opens the meter if needed and shows the strength as a fraction of its range. For
        /// example, with min 10, max 30 and a computed strength of 20, the fill is 0.5.
        /// </summary>
        private void UpdateInputStrengthTimer(float strengthMin, float strengthMax, AnimationCurve strengthCurve, float percentage)
        {
            if (!showInputStrengthTime)
            {
                StartInputStrengthTimer();
            }

            float calculatedStrength = CalculateInputStrength(strengthMin, strengthMax, strengthCurve, percentage);
            float calculatedStrengthPercent = (calculatedStrength - strengthMin) / (strengthMax - strengthMin);

            InGameHUD.InputStrengthMeter.SetFillAmount(calculatedStrengthPercent);
        }

        private void EndInputStrengthTimer()
        {
            showInputStrengthTime = false;
            InGameHUD.Hide(HUDFlags.InputStrength);
        }

        /// <summary>
        /// The curve reshapes the hold percentage before Lerp, which clamps its parameter to 0..1,
        /// maps it into the strength range.
        /// </summary>
        private float CalculateInputStrength(float strengthMin, float strengthMax, AnimationCurve strengthCurve, float percentage)
        {
            return Mathf.Lerp(strengthMin, strengthMax, strengthCurve.Evaluate(percentage));
        }

        /// <summary>
        /// Cook time moves linearly from start to end with the hold percentage.
        /// </summary>
        private float CalculateCookTime(float cookTimeStart, float cookTimeEnd, float percentage)
        {
            return Mathf.Lerp(cookTimeStart, cookTimeEnd, percentage);
        }

        /// <summary>
        /// Removes the crouch subscription added in SetViewmodel, under the same owner and config
        /// condition.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (owner && config.wielder.hasCrouchState)
            {
                owner.movement.OnCrouch -= SetCrouchState;
            }
        }
        #endregion
    }
}
