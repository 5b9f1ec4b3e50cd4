/*
 * Handles the player's direct dealings with the world: choosing what the crosshair or cursor
 * points at, frobbing, dragging item pickups into place, carrying and throwing physics objects,
 * and reading examinable content. A single interactMode value drives it all; OnUpdate reads input
 * and dispatches to the routine for the current mode, while FixedUpdate steers a carried object
 * toward a computed hold point. Mode changes go through SetInteractMode, which remembers the
 * previous mode so that examining can hand control back to it. A carry either starts at once
 * through SetCarry or is staged by SetNextCarry, which lerps the object in from the camera before
 * committing it. What is being carried is saved and restored through the ISaveComponent members.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Input;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.Utility;
using Elnevel.World;
using System.Buffers;
using UnityEngine;
using UnityEngine.Assertions;

namespace Elnevel.Players
{
    /// <summary>
    /// Registers itself as a save component during entity initialisation and is removed from saving
    /// in OnPreDestroy. Most public methods assume Start has already run, because cameraTr, camera
    /// and placePusher are only assigned there.
    /// </summary>
    public class PlayerInteract : EntityComponent, ISaveComponent
    {
        public bool CanControl { get => canControl; set => canControl = value; }
        public bool CanExamine { get => canExamine; }

        public bool HasSelection { get => hasSelection; }
        public bool IsExamining { get => interactMode == InteractMode.Examine; }
        public bool IsFrobbing { get => InteractMode == InteractMode.Frob; }
        /// <summary>
        /// Also true while a staged carry is still lerping toward the hold point, before
        /// interactMode has become Carry. Code that needs the committed carry object should use
        /// HasCarryObject or TryGetCarryPhysics instead of CarryPhysics alone.
        /// </summary>
        public bool IsCarrying { get => interactMode == InteractMode.Carry || lerpToCarryPoint; }
        public bool HasNextCarry { get => lerpToCarryPoint; }

        public bool HasCarryViewmodel { get => IsCarrying && carryConfig.AttachType == PlayerAttachmentTypes.Viewmodel; }

        /// <summary>
        /// The configured range scaled by InteractRangeMod. FindInteractive and TryFindPlacePoint
        /// compute the same product inline, so a change to one formula has to be mirrored in the
        /// other.
        /// </summary>
        public float InteractRange { get => config.range * InteractRangeMod; }
        public float InteractRangeMod { get; set; }
        public float CarryMoveSpeedMod { get => carryMoveSpeedMod; }
        public float CarryJumpHeightMod { get => carryJumpHeightMod; }
        public bool CarryLimp { get => hasCarryLimp; }
        /// <summary>
        /// Animated pickups need both the config to allow them and the player setting to be on. For
        /// example, an instant pickup config disables them even when the setting is enabled.
        /// </summary>
        public bool PickupAnimations { get => !config.pickups.instant && GameManager.SettingsManager.PickupAnimations; }

        public InteractMode InteractMode { get => interactMode; }
        public HandGripFlags GripFlags { get => gripFlags; }
        public HandGripFlags CarryGripFlags { get => carryGripFlags; }

        public ItemPickup PlacingPickup { get => placePickup; }

        public GameObject CarryObject { get => carryPhysics.gameObject; }
        public PhysicsBehaviour CarryPhysics { get => carryPhysics; }
        public PhysicsBehaviour NextCarryObject { get => nextCarryObj; }

        public PlayerAttachmentTypes CarryAttachType { get => carryConfig ? carryConfig.AttachType : PlayerAttachmentTypes.Body; }
        public ItemPickup CarryPickup { get => carryPickup; }

        public ReadableEntity ExaminableObject { get => examinableObj; }

        public InteractiveBehaviour SelectedInteractive { get => selectedInteractive; }

        public ReadableWindow ReadableWindow { get => readableWindow; }

        public PlayerInteractConfig Config { get => config; }

        private PlayerInventory Inventory { get => self.Equipment.Inventory; }

        public System.Action OnPickup;
        public System.Action OnPlace;
        public System.Action OnExamineExit;
        public System.Action<GameObject> OnCarryPickup;
        public System.Action<GameObject> OnCarryDrop;

        public GameObject Transform => base.gameObject;

        /// <summary>
        /// The save system only asks for SaveData while something is carried or being lerped in, so
        /// a save with empty hands writes nothing for this component.
        /// </summary>
        public bool ShouldSave { get => IsCarrying; }

        public string LoadID => loadID;

        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        private bool canControl = true;
        private bool canSelect = true;
        private bool canExamine = true;

        [SerializeField]
        private PlayerInteractConfig config;

        [SerializeField]
        private Transform carrySlot;

        // State
        private bool hasSelection;
        /// <summary>
        /// Set by SetFrobTarget and checked by ClearFrobTarget, so that clearing without an active
        /// frob does not reset grip flags or the control mode.
        /// </summary>
        private bool hasFrobTarget;
        private bool inThrowRecovery;
        private bool hasCarryLimp;
        private bool lerpToCarryPoint;
        /// <summary>
        /// Set after a throw while the interact button is still held; CanCarry refuses new carries
        /// until OnUpdate sees the button released.
        /// </summary>
        private bool requireInteractRelease;

        // Timing
        private float delayTimer;
        private float holdTimer;
        /// <summary>
        /// carryLerpTimer runs from 0 to 1 scaled by the configured lerp speed, and carryLerpDelay
        /// counts down before that progress starts.
        /// </summary>
        private float carryLerpTimer, carryLerpDelay;
        /// <summary>
        /// Held within [-1, 1] by the scroll handling in OnUpdate and mapped onto the near/far
        /// scroll distances in UpdateCarry and GetCarryPoint; it is reset to 0 only when a
        /// different object is picked up.
        /// </summary>
        private float carryScrollAmount;
        /// <summary>
        /// Counts down the throw recovery window; while inThrowRecovery is set, OnUpdate skips all
        /// mode input.
        /// </summary>
        private float throwTimer;

        // Raycasting
        private int selectionIndex;

        // Mode
        private InteractMode interactMode, lastInteractMode;

        // Physics
        private Ray ray;
        private RaycastHit hit;
        private Quaternion carryStartRotation;
        private Vector3 placePositionOffset;
        private Vector3 lastPlacePoint;
        /// <summary>
        /// The last hold point sent to the carried object; UpdateCarry linecasts from it to the new
        /// point, so a fast camera turn cannot sweep the object through a wall between two physics
        /// steps.
        /// </summary>
        private Vector3 lastCarryPoint;
        private Vector3 carryLerpStartPoint;
        /// <summary>
        /// SetCarry resets this to zero, and UpdateCarry adds it to a blocking hit point when it
        /// pulls the hold point back.
        /// </summary>
        private Vector3 carryPositionOffset;
        private HandGripFlags carryGripFlags;
        private HandGripFlags gripFlags;
        private Quaternion carryLerpStartRotation;
        private Quaternion placeRotationOffset;
        /// <summary>
        /// Taken from the object in SetNextCarry or SetCarry and left in place after ClearCarry,
        /// which lets TryDropCarry read AttachType once more when it notifies Mobility.
        /// </summary>
        private PhysicsCarryConfig carryConfig;
        private float carryMoveSpeedMod = 1.0f;
        private float carryJumpHeightMod = 1.0f;
        private InteractiveBehaviour selectedInteractive;
        private FrobEntity frobTarget;
        /// <summary>
        /// The object being lerped in by SetNextCarry; TryGetCarryPhysics reports it ahead of
        /// carryPhysics while lerpToCarryPoint is set.
        /// </summary>
        private PhysicsBehaviour nextCarryObj;
        private PhysicsBehaviour carryPhysics;
        /// <summary>
        /// The object most recently dropped; SetCarry compares against it so that picking the same
        /// object up again keeps the player's scroll distance.
        /// </summary>
        private PhysicsBehaviour lastCarryObj;
        /// <summary>
        /// Added to the configured throw force before throwForceModifier is applied, and exposed as
        /// an entity property together with the modifier.
        /// </summary>
        private float throwForceBase = 0.0f;
        private float throwForceModifier = 1.0f;

        // Place
        private PhysicsBehaviour placePhysics;
        /// <summary>
        /// A helper collider that Start creates once and reuses for every placement; it is only
        /// active while in Place mode.
        /// </summary>
        private PushCollider placePusher;
        private ItemPickup placePickup;
        /// <summary>
        /// Queued by SetNextPlacePickup and turned into a real placement only when
        /// ApplyNextPlacePickup is called.
        /// </summary>
        private ItemPickup nextPlacePickup;

        private ItemPickup carryPickup;
        private EntityBehaviour carryEntity;
        private InteractiveBehaviour carrySelection;
        private EntityModel carryModel;
        private EntityViewmodel carryViewmodel;

        private PlayerEntity self;
        private Transform cameraTr;
        private Transform placeObjTr;
        /// <summary>
        /// The parent the object had when carrying began; both the viewmodel drop path and
        /// ClearCarry restore it so that the object goes back into its original hierarchy.
        /// </summary>
        private Transform lastCarryObjParent;

        private ReadableConfig currentReadable;
        private ReadableEntity examinableObj;
        private ReadableWindow readableWindow;
        private Camera camera;

        private const bool radialCheck = false;
        private const float reachThroughRangeMod = 0.5f;
        private const float throwRecoverTime = 0.35f;
        private const float throwTorqueMin = 42.0f;
        private const float throwTorqueMax = 65.0f;
        /// <summary>
        /// The maximum magnitude of the launch velocity change applied to a thrown object, after
        /// the backward-movement bonus has been added.
        /// </summary>
        private const float throwForceDeltaMax = 100.0f;
        private const float dropMoveDirMod = 2.5f;
        private const float dropSelectDelay = 0.1f;
        private const float examineInputDelayTime = 0.35f;
        private const string carryAnimId = "Carry";
        private const string throwAnimId = "Thrown";
        private const string dropAnimId = "Drop";
        private const string loadID = "interact";

        private static PropertyName componentId = "component_interact";
        private static PropertyName throwForceBasePropertyId = "throwForceBase";
        private static PropertyName throwForceModifierPropertyId = "throwForceModifier";

        /// <summary>
        /// The saved snapshot of the carry. carryId locates the existing object on load, and
        /// entityId is filled only for viewmodel carries during a load transition, so that the
        /// object can be respawned when it is not found.
        /// </summary>
        private struct StateData
        {
            public bool carrying;
            public SaveObjectId carryId;
            public string entityId;
        }

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public bool thief;

        /// <summary>
        /// Reports the pending lerp object or the current carry through TryGetCarryPhysics, and
        /// marks carrying only when the save system can resolve an id for that object; otherwise
        /// the saved state says nothing is carried.
        /// </summary>
        public object SaveData()
        {
            StateData state = new StateData
            {
                carrying = false
            };

            SaveObjectId carryId;
            if (TryGetCarryPhysics(out PhysicsBehaviour savePhysics) && SaveLoadManager.TryGetGameObjectSaveId(savePhysics.gameObject, out carryId))
            {
                state.carrying = true;
                state.carryId = carryId;

                // During a load transition a viewmodel carry keeps no world model active, so the
                // type id is kept and the live object is switched off; LoadData then builds a
                // fresh one from that id.
                if (CarryAttachType == PlayerAttachmentTypes.Viewmodel && GameStartBehaviour.NextStartMethod == GameStartupMethods.LoadTransition)
                {
                    state.entityId = savePhysics.EntityId; // Store entity ID for potential respawn
                    savePhysics.gameObject.SetActive(false); // Deactivate carried object so a fresh one is created on game load next
                }
            }

            return state;
        }

        /// <summary>
        /// Restores a carry by looking up the saved object, falling back to spawning a new instance
        /// from the stored entity type. The object goes straight into SetCarry without a lift sound
        /// and skips the SetNextCarry lerp.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData state = (StateData)dataIn;
            if (state.carrying)
            {
                GameObject objectInstance;
                // The fallback only runs when the lookup fails and an entity id was stored; a
                // missing object with no entity id leaves objectInstance unset, and the carry is
                // silently not restored.
                if (!SaveLoadManager.TryFindGameObject(state.carryId, out objectInstance) && state.entityId != null)
                {
                    // If the object isn't found and we have an entity ID stored, it may be a viewmodel object
                    EntityConfig entityType;
                    if (EntityManager.TryFindEntityType(state.entityId, out entityType))
                    {
                        SaveLoadManager.SetGlobalSpawnFlag(true); // Ensure sub-component Awake methods aren't skipped
                        objectInstance = GameObjectGenerator.Create<EntityBehaviour>(entityType.Prefab).gameObject;
                        SaveLoadManager.SetGlobalSpawnFlag(false);
                    }
                }

                // Unparenting first matters because SetCarry records the current parent as
                // lastCarryObjParent, and a drop puts the object back under it.
                if (objectInstance && objectInstance.TryGetComponent(out PhysicsBehaviour physics))
                {
                    physics.Transform.SetParent(null, true);
                    SetCarry(physics, playSound: false);
                }
            }
        }

        public override PropertyName GetComponentId() => componentId;

        /// <summary>
        /// The player entity is looked up here and not in Start, because registering with the save
        /// system needs it before saves or loads can run.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            self = GetComponent<PlayerEntity>();
            SaveLoadManager.AddSaveComponent(self, this);
        }

        /// <summary>
        /// Makes throwForceBase and throwForceModifier readable and writable through the generic
        /// entity property system, using the getter/setter pairs defined at the end of the class.
        /// </summary>
        protected override void AddProperties()
        {
            AddProperty(new EntityProperty(throwForceBasePropertyId, SetThrowForceBasePropertyValue, GetThrowForceBasePropertyResult));
            AddProperty(new EntityProperty(throwForceModifierPropertyId, SetThrowForceModifierPropertyValue, GetThrowForceModifierPropertyResult));
        }

        /// <summary>
        /// The camera references and the place pusher come from the player entity and the config;
        /// placing, selection and carrying all read them, so none of those paths can run before
        /// this.
        /// </summary>
        private void Start()
        {
            camera = self.mainCamera;
            cameraTr = self.mainCameraTr;
            placePusher = CreatePlacePusher();
        }

        /// <summary>
        /// Runs every frame in a fixed order: timers tick first, then any staged carry lerp
        /// advances, and only then is input handled, with an early return whenever a delay, throw
        /// recovery or pending lerp is active. The lerp and timers keep running even when
        /// CanControl is false.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Update delays
            if (delayTimer > 0.0f)
            {
                // delayTimer can dip below zero here; every check compares against zero, so no
                // clamp is needed.
                delayTimer -= deltaTime;
            }

            if (inThrowRecovery && throwTimer > 0.0f)
            {
                throwTimer -= deltaTime;
                if (throwTimer <= 0.0f)
                {
                    inThrowRecovery = false;
                    throwTimer = 0.0f;
                }
            }

            // Update next carry lerp
            if (lerpToCarryPoint && nextCarryObj)
            {
                // The object stays at its start pose until the delay has run out. For example, a
                // delay of 0.2 s holds it for about 0.2 s before lerp progress begins.
                if (carryLerpDelay > 0.0f)
                {
                    carryLerpDelay -= deltaTime;
                }
                else
                {
                    // With lerpSpeed 4 the timer reaches 1 after about 0.25 s. The target is
                    // recomputed each frame from the current camera, so the object chases the hold
                    // point as the player turns.
                    carryLerpTimer += deltaTime * config.carrying.lerpSpeed;
                    Vector3 carryPoint = Vector3.Lerp(carryLerpStartPoint, GetCarryPoint(nextCarryObj), carryLerpTimer);
                    Quaternion carryOrientation = Quaternion.Slerp(carryLerpStartRotation, GetCarryOrientation(nextCarryObj), carryLerpTimer);
                    nextCarryObj.SetFollowing(carryPoint, carryOrientation);

                    // Once the lerp is complete the object is committed through ApplyNextCarry;
                    // lerpToCarryPoint is cleared only after that call, so IsCarrying stays true
                    // across the switch.
                    if (carryLerpTimer >= 1.0f)
                    {
                        ApplyNextCarry();
                        lerpToCarryPoint = false;
                    }
                }
            }

            // Everything below is skipped when control is taken away, including the map shortcut.
            if (CanControl)
            {
                // Journal
                PlayerJournal journal;
                // The map key acts as a toggle for the last map viewed in the journal: it closes
                // an open examine, and it opens the map only when the closed readable was not that
                // same map.
                if (InputManager.WasPressed(InputActions.Map) && self.Equipment.TryGetOrCreateJournal(out journal) && journal.LastViewedMap != null)
                {
                    var examiningMap = currentReadable; // Cache this value before StopExamine clears it
                    if (interactMode == InteractMode.Examine)
                    {
                        StopExamine();
                    }

                    // Comparing the config cached before StopExamine stops a press while the map
                    // is open from reopening it straight away, while any other open readable is
                    // swapped for the map.
                    if (examiningMap == null || examiningMap != journal.LastViewedMap)
                    {
                        SetReadable(journal.LastViewedMap, journal.LastViewedMapContentId);
                    }
                }

                // These gates block all mode input, so no selection, drop or placement can begin
                // while a delay, throw recovery or carry lerp is in progress.
                if (delayTimer > 0.0f || inThrowRecovery || lerpToCarryPoint)
                {
                    return;
                }

                // When the cursor is over open luggage, the inventory UI owns the mouse and world
                // interaction is skipped for the frame.
                if (self.Equipment.IsLuggageOpen && self.Equipment.CursorWithinLuggage)
                {
                    return;
                }

                // An attacking weapon suppresses interaction and drops any highlight, so nothing
                // stays selected mid-swing.
                if (self.Equipment.CurrentWeapon && self.Equipment.CurrentWeapon.Action == WeaponActions.Attack)
                {
                    if (hasSelection)
                    {
                        ClearSelection();
                    }
                    return;
                }

                // This local shadows the field of the same name; it only carries TrySelect's out
                // value into the Carry branch below.
                InteractiveBehaviour selectedInteractive = null;

                // Ignore player interact input if they're holding it from releasing force carry
                if (requireInteractRelease)
                {
                    // The flag is only cleared by a release, so a throw made while holding
                    // interact needs a full release before CanCarry will allow another pick-up.
                    var interactDelta = InputManager.GetButtonDelta(InputActions.Interact);
                    if (interactDelta.WasReleased)
                    {
                        requireInteractRelease = false;
                    }
                }

                // Dispatches on the current mode; each branch owns its own input. Place confirms
                // with primary fire, Carry handles drop/throw and scroll distance, and Examine
                // listens for its exit keys.
                switch (interactMode)
                {
                    case InteractMode.Select:
                        {
                            TrySelect(out selectedInteractive);
                            break;
                        }

                    case InteractMode.Frob:
                        {
                            UpdateFrobSelection();
                            break;
                        }

                    case InteractMode.Place:
                        {
                            UpdatePlacing();
                            if (InputManager.WasPressed(InputActions.PrimaryFire))
                            {
                                TryPlace();
                            }
                            break;
                        }

                    case InteractMode.Carry:
                        {
                            // With one hand free the player can still target other interactives
                            // while carrying; a two-handed carry skips selection entirely.
                            if (carryGripFlags != HandGripFlags.Both)
                            {
                                TrySelect(out selectedInteractive);
                            }

                            // Primary fire throws only when ShouldDropCarry allows it; otherwise,
                            // interact drops the object, but only if both hands are busy or
                            // nothing else was targeted, so that interact can go to a selected
                            // interactive instead.
                            if (ShouldDropCarry() && InputManager.WasPressed(InputActions.PrimaryFire))
                            {
                                TryDropCarry(true);
                            }
                            else if (InputManager.WasPressed(InputActions.Interact) && (carryGripFlags == HandGripFlags.Both || !selectedInteractive))
                            {
                                TryDropCarry(false);
                            }
                            
                            // Each wheel step moves the carry distance by one configured
                            // increment, whatever the scroll magnitude. For example, with
                            // scrollAmount 0.25, four upward steps from 0 reach the clamp limit of
                            // 1.
                            float mouseWheelScroll = InputManager.MouseWheelScroll;
                            if (mouseWheelScroll != 0.0f)
                            {
                                if (mouseWheelScroll > 0)
                                {
                                    carryScrollAmount += config.carrying.scrollAmount;
                                }
                                else if (mouseWheelScroll < 0)
                                {
                                    carryScrollAmount -= config.carrying.scrollAmount;
                                }
                                carryScrollAmount = Mathf.Clamp(carryScrollAmount, -1.0f, 1.0f);
                            }
                            break;
                        }

                    case InteractMode.Examine:
                        {
                            // Interact, escape, inventory, or a primary-fire click that is not
                            // over UI all close the readable. The click path also blocks the
                            // weapon so that the same click does not fire.
                            var interactDelta = InputManager.GetButtonDelta(InputActions.Interact);
                            if (interactDelta.WasPressed)
                            {
                                StopExamine();
                            }
                            else if (InputManager.WasPressed(InputActions.Escape) || InputManager.WasPressed(InputActions.Inventory))
                            {
                                StopExamine();
                            }
                            else
                            {
                                var delta = InputManager.GetButtonDelta(InputActions.PrimaryFire);
                                if (delta.WasPressed && !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
                                {
                                    StopExamine();
                                    self.Equipment.WeaponDelayTime = examineInputDelayTime; // Ignore weapon use on this frame 
                                }
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Carry steering runs in the physics step because UpdateCarry sets a follow target on a
        /// rigidbody; staged lerps and placing are handled in OnUpdate instead.
        /// </summary>
        public void FixedUpdate()
        {
            if (interactMode == InteractMode.Carry)
            {
                UpdateCarry();
            }
        }

        /// <summary>
        /// Never lets the component sleep, because timers, lerps and carry steering must keep
        /// ticking even when the player is idle.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return false;
        }

        /// <summary>
        /// Records the previous mode only on a real change, so setting the same mode twice cannot
        /// overwrite lastInteractMode with the current one.
        /// </summary>
        private void SetInteractMode(InteractMode mode)
        {
            if (interactMode != mode)
            {
                lastInteractMode = interactMode;
                interactMode = mode;
            }
        }

        /// <summary>
        /// Used when examining ends to return to whatever mode was active before, for example Carry
        /// if a readable was opened while carrying.
        /// </summary>
        private void ResetLastInteractMode()
        {
            SetInteractMode(lastInteractMode);
        }

        /// <summary>
        /// Casts from the camera in free-look mode or through the mouse cursor otherwise, updates
        /// the selection, and passes input on to the selected interactive. It returns true only
        /// when that input was forwarded.
        /// </summary>
        private bool TrySelect(out InteractiveBehaviour interactive)
        {
            // Find interactible
            Vector3 origin;
            Vector3 direction;
            bool fpsMode = self.Camera.IsFreeLook;
            if (fpsMode)
            {
                origin = cameraTr.position;
                direction = cameraTr.forward;
            }
            else
            {
                Ray ray = camera.ScreenPointToRay(InputManager.MousePosition);
                origin = ray.origin;
                direction = ray.direction;
            }

            // In cursor mode, an interactive that refuses cursor selection is neither selected nor
            // clears the current selection; only a failed find or a CanSelect refusal clears it.
            if (FindInteractive(origin, direction, out interactive) && interactive.CanSelect(gameObject))
            {
                if (fpsMode)
                {
                    Select(interactive);
                }
                else if (interactive.AllowCursorSelect)
                {
                    Select(interactive);
                }
            }
            else
            {
                ClearSelection();
            }


            // Input is passed on only once delayTimer has expired, so during a drop delay the
            // object may be highlighted but cannot be activated.
            if (hasSelection && delayTimer <= 0.0f && selectedInteractive)
            {
                selectedInteractive.OnPlayerInteractInput(this);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only lengthens the pending delay. For example, with 0.3 s left, SetDelay(0.1) changes
        /// nothing and SetDelay(0.5) raises it to 0.5.
        /// </summary>
        public void SetDelay(float delay)
        {
            if (delay > delayTimer)
            {
                delayTimer = delay;
            }
        }

        /// <summary>
        /// Switching targets first clears and deselects the old one, so there is at most one
        /// selected interactive at a time; selecting the current target again is a no-op.
        /// </summary>
        private void Select(InteractiveBehaviour interactive)
        {
            if (hasSelection)
            {
                if (selectedInteractive != interactive)
                {
                    selectedInteractive.ClearInteract();
                    selectedInteractive.Deselect(gameObject);
                }
                else
                {
                    return;
                }
            }

            selectedInteractive = interactive;
            selectedInteractive.Select(gameObject);

            hasSelection = true;
        }

        private bool FindInteractive(out InteractiveBehaviour interactive)
        {
            return FindInteractive(cameraTr.position, cameraTr.forward, out interactive);
        }

        /// <summary>
        /// Returns the unblocked interactive with the lowest Priority value along the ray; on equal
        /// priority the nearest wins, because hits are sorted by distance and a later hit replaces
        /// the choice only on a strictly lower value.
        /// </summary>
        private bool FindInteractive(Vector3 origin, Vector3 direction, out InteractiveBehaviour interactive)
        {
            // The pool may hand back an array longer than 16; RaycastNonAlloc fills up to the
            // array length and hitCount bounds every later loop, so stale entries beyond it are
            // never read.
            RaycastHit[] rentedHits = ArrayPool<RaycastHit>.Shared.Rent(16);
            try
            {
                // Attempt to find an ineractive around the player's center
                bool found = false;
                interactive = null;

                float range = config.range * InteractRangeMod;
                int hitCount = UnityEngine.Physics.RaycastNonAlloc(origin, direction, rentedHits, range, config.interactLayer);
                int highestPriority = int.MaxValue;

                // Sort hits by distance
                System.Array.Sort(rentedHits, 0, hitCount, RaycastHitDistanceComparer.Default);

                // Example: hits at 1 m with priority 5 and at 2 m with priority 3, both unblocked,
                // select the second; if both had priority 3, the one at 1 m would stay selected.
                for (int i = 0; i < hitCount; ++i)
                {
                    if (rentedHits[i].collider.TryGetComponent(out InteractiveBehaviour newInteractive))
                    {
                        Vector3 toHitPoint = rentedHits[i].point - origin;
                        bool blocked;
                        // For interactives with ignore colliders, only the first blocking hit
                        // along the line is tested against that list, and there is no sphere test.
                        if (newInteractive.IgnoreColliders.Length > 0)
                        {
                            blocked = UnityEngine.Physics.Linecast(origin, rentedHits[i].point, out RaycastHit ignoreHit, config.blockLayer, QueryTriggerInteraction.Collide)
                                && System.Array.IndexOf(newInteractive.IgnoreColliders, ignoreHit.collider) < 0;
                        }
                        else
                        {
                            // Otherwise the target is blocked by any line hit, or by a sphere-cast
                            // hit that belongs to some other entity. This keeps parts of the
                            // target's own entity from hiding it, while thin gaps smaller than the
                            // sphere radius still block.
                            blocked = UnityEngine.Physics.Linecast(origin, rentedHits[i].point, out RaycastHit blockHit, config.blockLayer, QueryTriggerInteraction.Collide)
                                || (UnityEngine.Physics.SphereCast(origin, config.blockSphereCastRadius, toHitPoint, out blockHit, toHitPoint.magnitude, config.blockLayerExclTrigger, QueryTriggerInteraction.Ignore)
                                    && (!blockHit.collider.gameObject.TryFindEntity(out var blockEntity) || blockEntity != newInteractive.TargetEntity));
                        }

                        if (!blocked && (!found || newInteractive.Priority < highestPriority))
                        {
                            highestPriority = newInteractive.Priority;
                            interactive = newInteractive;
                            found = true;
                        }
                    }
                }

                return found;
            }
            finally
            {
                // Returned in finally so that the rented array goes back to the pool even if a
                // component lookup throws.
                ArrayPool<RaycastHit>.Shared.Return(rentedHits, clearArray: false);
            }
        }

        /// <summary>
        /// Returns the first blocking-layer hit along the camera forward within range; on a miss it
        /// falls back to a point at holdDistance ahead, not at range.
        /// </summary>
        public Vector3 GetWorldPoint(float range)
        {
            Vector3 worldPoint = cameraTr.position;
            if (UnityEngine.Physics.Raycast(cameraTr.position, cameraTr.forward, out var hitInfo, range, config.blockLayer))
            {
                worldPoint = hitInfo.point;
            }
            else
            {
                worldPoint = cameraTr.position + cameraTr.forward * config.carrying.holdDistance;
            }

            return worldPoint;
        }

        public Vector3 GetWorldPoint(float radius, float range)
        {
            Vector3 worldPoint = cameraTr.position;
            if (UnityEngine.Physics.SphereCast(cameraTr.position, radius, cameraTr.forward, out var hitInfo, range, config.blockLayer))
            {
                // Pushes the point back off the surface by the radius, so a sphere of that radius
                // centred there just touches what was hit.
                worldPoint = hitInfo.point + hitInfo.normal * radius;
            }
            else
            {
                worldPoint = cameraTr.position + cameraTr.forward * config.carrying.holdDistance;
            }

            return worldPoint;
        }

        public void SetHighlight(bool active, Color color, float brightness)
        {
            if (hasSelection)
            {
                selectedInteractive.SetHighlight(gameObject, active, color, brightness);
            }
        }

        public void SetGripFlags(HandGripFlags gripFlags) => this.gripFlags = gripFlags;

        public void ClearGripFlags() => gripFlags = HandGripFlags.None;

        public bool HasCarryGripFlags(HandGripFlags flags) => (carryGripFlags & flags) != 0;

        /// <summary>
        /// Safe to call with no selection; it clears interaction state before deselecting so the
        /// interactive can end any partial input.
        /// </summary>
        public void ClearSelection()
        {
            if (hasSelection)
            {
                selectedInteractive.ClearInteract();
                selectedInteractive.Deselect(gameObject);
                selectedInteractive = null;
                hasSelection = false;
            }
        }

        /// <summary>
        /// Switches to Frob mode and applies the frob's grip flags; the control mode only changes
        /// when luggage is closed, since the open luggage UI keeps its own control mode.
        /// </summary>
        public void SetFrobTarget(FrobEntity frob)
        {
            frobTarget = frob;
            SetGripFlags(frob.GripFlags);
            hasFrobTarget = true;
            SetInteractMode(InteractMode.Frob);

            if (!self.Equipment.IsLuggageOpen)
            {
                self.Control.SetControlMode(PlayerControlModes.Frob);
            }
        }

        /// <summary>
        /// In Frob mode the existing selection keeps receiving input without any raycast, so the
        /// target stays locked even if the crosshair drifts off it.
        /// </summary>
        private void UpdateFrobSelection()
        {
            if (hasSelection)
            {
                selectedInteractive.OnPlayerInteractInput(this);
            }
        }

        /// <summary>
        /// Always returns to Select mode, not to the previous mode, and restores first-person
        /// control only when luggage is closed.
        /// </summary>
        public void ClearFrobTarget()
        {
            if (hasFrobTarget)
            {
                ClearGripFlags();

                frobTarget = null;
                SetInteractMode(InteractMode.Select);

                if (!self.Equipment.IsLuggageOpen)
                {
                    self.Control.SetControlMode(PlayerControlModes.FirstPerson);
                }
            }
        }

        /// <summary>
        /// Builds a sphere on a non-kinematic, gravity-free rigidbody with continuous dynamic
        /// collision. During placement it is steered toward the place point to shove loose objects
        /// out of the way, and it ignores the collider of the object being placed.
        /// </summary>
        private PushCollider CreatePlacePusher()
        {
            GameObject obj = new GameObject("PlacePusher");
            SphereCollider collider = obj.AddComponent<SphereCollider>();
            Rigidbody rb = obj.AddComponent<Rigidbody>();
            Transform tr = obj.GetComponent<Transform>();
            PushCollider pusher = obj.AddComponent<PushCollider>();

            collider.radius = config.placing.colliderRadius;
            rb.isKinematic = false;
            rb.useGravity = false;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            obj.SetLayerRecursively(config.placing.colliderLayer);

            // Parented to this entity's transform and left inactive; StartPlacing positions and
            // enables it, and TryPlace and CancelPlacement disable it.
            tr.SetParent(this.tr);
            tr.localPosition = Vector3.zero;
            obj.SetActive(false);
            return pusher;
        }

        public bool CanPickup(ItemPickup pickup)
        {
            return interactMode == InteractMode.Select;
        }

        public bool TryGetPlacingPickup(out ItemPickup pickup)
        {
            if (interactMode == InteractMode.Place)
            {
                pickup = placePickup;
                return pickup;
            }

            pickup = null;
            return false;
        }

        /// <summary>
        /// Currency is collected straight into the inventory instead of being queued for placing; a
        /// pickup without an item link is ignored and leaves any earlier queued pickup in place.
        /// </summary>
        public void SetNextPlacePickup(ItemPickup pickup)
        {
            if (pickup.TryGetOrCreateItemLink(out InventoryItem item))
            {
                if (item.ItemGroup == ItemGroups.Currency)
                {
                    pickup.Pickup(gameObject, true);
                    return;
                }

                nextPlacePickup = pickup;
            }
        }

        public void ApplyNextPlacePickup()
        {
            if (nextPlacePickup)
            {
                StartPlacing(nextPlacePickup, playSound: true);
                nextPlacePickup = null;
            }
        }

        /// <summary>
        /// Enters Place mode for a pickup: the model is shown, physics is switched into a placing
        /// state that follows the cursor, and the pusher is moved to the first place point. Pickups
        /// flagged for instant drag are collected instead and no mode change happens.
        /// </summary>
        public void StartPlacing(ItemPickup pickup, bool playSound)
        {
            if (pickup.NextPickupDragModeInstant)
            {
                pickup.Pickup(gameObject);
                return;
            }

            placePickup = pickup;
            placeObjTr = pickup.transform;
            pickup.ShowModel(true);
            PickupConfig pickupConfig = pickup.Config;
            placePositionOffset = pickupConfig.Placement.positionOffset;
            placeRotationOffset = Quaternion.Euler(pickupConfig.Placement.rotationOffset);

            Vector3 placePoint = Vector3.zero;
            // Objects without physics are moved directly by transform in UpdatePlacing; with
            // physics, a parent constraint is turned off so it cannot fight the follow target.
            if (pickup.TryGetComponent(out placePhysics))
            {
                placePhysics.AddPhysicsState(PhysicsStateFlags.Placing);
                if (placePhysics.ParentConstraint)
                {
                    placePhysics.ParentConstraint.enabled = false;
                }

                placePhysics.SetInstigator(gameObject);
                placePhysics.SetMassModifier(config.placing.massModifier);
                placePhysics.SetLayer((int)config.placing.placeTargetLayer);
                placePhysics.OnPlacing(gameObject);
                placePusher.SetIgnoreCollider(placePhysics.Collider, true);
            }

            if (!TryFindPlacePoint(out placePoint))
            {
                placePoint = placeObjTr.position; // Use fallback placePoint value
            }

            // The look vector is flattened to the place point's height, so the resulting rotation
            // only turns about the vertical axis to face the player.
            var playerLookVector = new Vector3(cameraTr.position.x, placePoint.y, cameraTr.position.z) - placePoint;
            var lookRotation = Quaternion.LookRotation(playerLookVector.normalized, Vector3.up);

            placePoint += placePositionOffset;
            var placeRotation = lookRotation * placeRotationOffset;
            // The pusher starts at the place point so that it does not sweep from its last
            // position through the scene when it is enabled.
            placePusher.transform.position = placePoint;
            placePusher.gameObject.SetActive(true);

            if (playSound && pickup.Config.PlaceSound)
            {
                self.Sounds.PlaySound(pickup.Config.PlaceSound);
            }

            OnPickup?.Invoke();
            SetInteractMode(InteractMode.Place);

            if (self.Equipment.IsLuggageOpen)
            {
                Inventory.Controller.SetPickupMode();
            }
        }

        /// <summary>
        /// Recomputes the cursor place point and its yaw-only facing every frame, then drives the
        /// object there. Physics objects are made dynamic, collidable and gravity-free so that
        /// pushes work while they follow.
        /// </summary>
        private void UpdatePlacing()
        {
            Vector3 placePoint = Vector3.zero;
            if (!TryFindPlacePoint(out placePoint))
            {
                placePoint = placeObjTr.position;
            }

            var playerLookVector = new Vector3(cameraTr.position.x, placePoint.y, cameraTr.position.z) - placePoint;
            var lookRotation = Quaternion.LookRotation(playerLookVector.normalized, Vector3.up);

            placePoint += placePositionOffset;
            var placeRotation = lookRotation * placeRotationOffset;

            // These physics settings are re-applied every frame, presumably so that anything else
            // touching the object cannot leave it kinematic or falling mid-placement.
            if (placePhysics)
            {
                placePhysics.NoPhysicsPush = false;
                placePhysics.SetKinematic(false);
                placePhysics.SetCollidable(true);
                placePhysics.SetGravity(false);
                placePhysics.SetFollowing(placePoint, placeRotation);
                placePusher.SetTargetPosition(placePoint);
            }
            else
            {
                // Without physics there is nothing to collide, so the transform is teleported and
                // the pusher stays where it was.
                placeObjTr.SetPositionAndRotation(placePoint, placeRotation);
            }
        }

        /// <summary>
        /// Casts through the mouse cursor, so placing follows the cursor and not the camera
        /// forward.
        /// </summary>
        public bool TryFindPlacePoint(out Vector3 placePoint)
        {
            Ray ray = camera.ScreenPointToRay(InputManager.MousePosition);
            float range = config.range * InteractRangeMod;
            LayerMask placeLayers = config.placing.placeLayers;

            RaycastHit info;
            // First tries a direct hit within range; on a miss it casts straight down from the far
            // end of the ray, so pointing over an edge still lands on the floor below. Both
            // results are raised by the configured placing height.
            if (UnityEngine.Physics.Raycast(ray, out info, range, placeLayers))
            {
                placePoint = info.point + Vector3.up * config.placing.height;
                return true;
            }
            else if (UnityEngine.Physics.Raycast(ray.origin + ray.direction * range, Vector3.down, out info, range, placeLayers))
            {
                placePoint = info.point + Vector3.up * config.placing.height;
                return true;
            }

            // On failure callers ignore this value and use the object's current position instead.
            placePoint = lastPlacePoint;
            return false;
        }

        /// <summary>
        /// Commits the placement: physics leaves the placing state, is dropped and has gravity and
        /// defaults restored, then the mode returns to Select and the pusher is switched off. It
        /// always returns true.
        /// </summary>
        public bool TryPlace()
        {
            // Unparented first so the dropped object settles freely in world space instead of
            // moving with a former parent.
            placeObjTr.SetParent(null);

            if (placePhysics)
            {
                placePhysics.RemovePhysicsState(PhysicsStateFlags.Placing);
                placePhysics.OnPlaced(gameObject);
                placePhysics.Drop(gameObject);
                placePhysics.RestoreDefaultLayer();
                placePusher.SetIgnoreCollider(placePhysics.Collider, false);
                placePhysics.ClearFollow();
                placePhysics.SetGravity(true);
                placePhysics.ResetConstraints();
                placePhysics.ResetInterpolation();
                placePhysics.SetMassModifier(1.0f);
            }

            OnPlace?.Invoke();

            placePickup = null;
            placeObjTr = null;
            SetInteractMode(InteractMode.Select);

            if (self.Equipment.IsLuggageOpen)
            {
                Inventory.Controller.SetHoverMode();
            }

            placePusher.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Unlike TryPlace, this does not call OnPlaced or Drop and does not unparent. It sets
        /// interpolation to None instead of resetting it, and it leaves placeObjTr assigned.
        /// </summary>
        public void CancelPlacement()
        {
            if (placePhysics)
            {
                placePhysics.RemovePhysicsState(PhysicsStateFlags.Placing);
                placePhysics.RestoreDefaultLayer();
                placePusher.SetIgnoreCollider(placePhysics.Collider, false);
                placePhysics.ClearFollow();
                placePhysics.SetGravity(true);
                placePhysics.ResetConstraints();
                placePhysics.SetInterpolation(RigidbodyInterpolation.None);
                placePhysics.SetMassModifier(1.0f);
            }

            placePickup = null;
            SetInteractMode(InteractMode.Select);

            if (self.Equipment.IsLuggageOpen)
            {
                Inventory.Controller.SetHoverMode();
            }

            placePusher.gameObject.SetActive(false);
        }

        /// <summary>
        /// Refuses while luggage is being placed or when this exact target is already open, so a
        /// repeat interaction on the same readable does not reopen it.
        /// </summary>
        public bool CanExamineTarget(ReadableEntity target)
        {
            if (self.Equipment.IsPlacingLuggage)
            {
                return false;
            }

            if (IsExaminingTarget(target))
            {
                return false;
            }

            return true;
        }

        public bool IsExaminingTarget(ReadableEntity target)
        {
            return interactMode == InteractMode.Examine && examinableObj == target;
        }

        /// <summary>
        /// Opens the readable window for a config, creating it the first time it is needed, and
        /// records the config so the map toggle in OnUpdate can compare against it. Any call while
        /// already examining is ignored.
        /// </summary>
        public void SetReadable(ReadableConfig readableConfig, string contentId)
        {
            if (!canExamine || interactMode == InteractMode.Examine)
            {
                return;
            }

            self.Control.SetControlMode(PlayerControlModes.Examine);
            {
                // The window is created once and kept for later reads; StopExamine only closes it.
                if (readableWindow == null)
                {
                    readableWindow = CreateExaminableWindow();
                }
                readableWindow.OpenWindow();
                readableWindow.SetReadableTarget(readableConfig, contentId);
                readableWindow.PlaySound(readableConfig.OpenSound);
            }
            SetInteractMode(InteractMode.Examine);
            currentReadable = readableConfig;

            // Update journal map tracking if applicable
            if (self.Equipment.HasJournal && readableConfig is MapConfig map && self.Equipment.TryGetOrCreateJournal(out PlayerJournal journal) && journal.HasReadable(contentId))
            {
                // The map is only remembered as the last viewed when the journal already holds
                // this content, so maps read from the world but not kept do not become the map-key
                // target.
                journal.LastViewedMap = map;
                journal.LastViewedMapContentId = contentId;
            }
        }

        /// <summary>
        /// The target is stored before the config overload runs, so StopExamine can later notify it
        /// and file it in the journal.
        /// </summary>
        public void SetReadable(ReadableEntity target)
        {
            if (!canExamine || interactMode == InteractMode.Examine)
            {
                return;
            }

            examinableObj = target;
            SetReadable(target.Config, target.ContentID);
        }

        /// <summary>
        /// Closes the readable and hands control back to whichever UI is open. Journal has priority
        /// over luggage, which has priority over first-person, and the interact mode is restored to
        /// what it was before examining.
        /// </summary>
        public void StopExamine()
        {
            if (interactMode != InteractMode.Examine)
            {
                return;
            }
            var equipment = self.Equipment;
            {
                if (examinableObj)
                {
                    examinableObj.OnEndExamine();

                    // Add to journal storage if preferred
                    PlayerJournal journal;
                    // Readables marked for journal storage are filed, hidden from the world and
                    // confirmed with the journal's store sound; without a journal they stay in the
                    // world.
                    if (examinableObj.StoreInJournal && equipment.HasJournal && equipment.TryGetOrCreateJournal(out journal))
                    {
                        journal.AddReadable(examinableObj);
                        examinableObj.gameObject.SetActive(false);
                        self.Sounds.PlaySound(journal.StoreSound);

                        // Update journal tracking if applicable
                        if (examinableObj.Config is MapConfig map)
                        {
                            journal.LastViewedMap = map;
                            journal.LastViewedMapContentId = examinableObj.ContentID;
                        }
                    }
                }

                // readableWindow is assumed to exist here, which holds whenever Examine mode was
                // entered through SetReadable.
                readableWindow.CloseWindow();
            }

            var controlMode = PlayerControlModes.FirstPerson;
            if (equipment.IsJournalOpen)
            {
                equipment.CloseReadable();
                controlMode = PlayerControlModes.Journal;
            }
            else if (equipment.IsLuggageOpen)
            {
                controlMode = PlayerControlModes.Inventory;
            }
            self.Control.SetControlMode(controlMode);

            OnExamineExit?.Invoke();
            examinableObj = null;
            currentReadable = null;
            // The previous mode is restored only after the readable references are cleared, so any
            // mode logic run afterwards sees no open readable.
            ResetLastInteractMode();
            equipment.WeaponDelayTime = examineInputDelayTime; // Ignore weapon use on this frame 
        }

        /// <summary>
        /// The window is placed at and parented to the world-UI camera so that it stays in view,
        /// and it is given that camera for its own rendering.
        /// </summary>
        private ReadableWindow CreateExaminableWindow()
        {
            var camera = self.Camera.GetCamera(Cameras.CameraTypes.WorldUI);
            var transform = camera.transform;
            var pos = transform.position;
            var rot = transform.rotation;
            var window = GameManager.UIManager.CreateWindow<ReadableWindow>(config.ExaminableWindow, pos, rot, transform);
            window.SetWorldCamera(camera);
            return window;
        }

        /// <summary>
        /// Runs a chain of vetoes, with cheap state checks before component lookups and raycasts.
        /// Anything null, not carriable, recently mantled, or the surface the player is standing on
        /// is refused first.
        /// </summary>
        public bool CanCarry(PhysicsBehaviour physicsBehaviour)
        {
            // Refusing the ground collider or ground surface stops the player picking up the
            // object they are standing on.
            if (physicsBehaviour == null || !physicsBehaviour.CanCarry || physicsBehaviour.RecentlyMantled ||
                physicsBehaviour.Collider == self.movement.GroundCollider)
            {
                return false;
            }

            if (delayTimer > 0.0f)
            {
                return false;
            }

            if (requireInteractRelease)
            {
                return false;
            }

            if (self.Control.ControlMode != PlayerControlModes.FirstPerson)
            {
                return false;
            }

            if (IsCarrying)
            {
                return false;
            }

            if (self.Equipment.CurrentWeapon && self.Equipment.CurrentWeapon.InAction)
            {
                return false;
            }

            if (self.movement.IsGroundSurface(physicsBehaviour.gameObject))
            {
                return false;
            }

            if (physicsBehaviour.TryGetComponent(out EntityFlammable flammable) && !flammable.CanCarry)
            {
                return false;
            }

            // Block viewmodel carry if restricted in beast form before committing
            if (self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) &&
                beastForm.TryGetBeastFormMode(out EntityBeastFormMode beastMode) && !beastMode.AllowCorpseCarry &&
                physicsBehaviour.CarryConfig.AttachType == PlayerAttachmentTypes.Viewmodel)
            {
                return false;
            }

            // Checks line of sight to the carry centre: a ray against the object's own collider
            // finds the entry point, and any blocking-layer hit between the camera and that point
            // refuses the carry. If the object's collider is not hit at all, the check passes.
            if (physicsBehaviour.CarryConfig.RequireCenterCheck)
            {
                Vector3 origin = cameraTr.position;
                Vector3 target = physicsBehaviour.GetCarryCenter();
                Vector3 direction = (target - origin).normalized;
                var collider = physicsBehaviour.Collider;
                var distance = Vector3.Distance(origin, target);
                if (collider.Raycast(new Ray(origin, direction), out var scopeHit, distance) && UnityEngine.Physics.Linecast(origin, scopeHit.point, config.blockLayer))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// While a staged carry is lerping, reports that object rather than carryPhysics, which is
        /// still null at that stage.
        /// </summary>
        public bool TryGetCarryPhysics(out PhysicsBehaviour physicsBehaviour)
        {
            if (IsCarrying)
            {
                if (HasNextCarry)
                {
                    physicsBehaviour = nextCarryObj;
                    return true;
                }
                else
                {
                    physicsBehaviour = carryPhysics;
                    return true;
                }
            }

            physicsBehaviour = null;
            return false;
        }

        /// <summary>
        /// Only true after the carry is committed; an object that is still lerping in through
        /// SetNextCarry does not count.
        /// </summary>
        public bool HasCarryObject(GameObject obj)
        {
            return interactMode == InteractMode.Carry && carryPhysics.gameObject == obj;
        }

        /// <summary>
        /// Stages a carry: the object is made kinematic and non-collidable, parented to the camera
        /// and placed at the pre-hold offset facing the camera, then OnUpdate lerps it to the hold
        /// point after the given delay. No selection is cleared and no sound is played until
        /// ApplyNextCarry commits it.
        /// </summary>
        public void SetNextCarry(PhysicsBehaviour physicsBehaviour, float delay)
        {
            nextCarryObj = physicsBehaviour;
            nextCarryObj.SetCollidable(false);
            nextCarryObj.SetKinematic(true);
            nextCarryObj.transform.SetParent(cameraTr, true);
            carryConfig = physicsBehaviour.CarryConfig;
            // carryConfig is set now so that HasCarryViewmodel and CarryAttachType already reflect
            // the incoming object during the lerp.
            carryLerpStartPoint = cameraTr.TransformPoint(config.carrying.preHoldOffset);
            var carryLookRotation = Quaternion.LookRotation(cameraTr.position - GetCarryPoint(physicsBehaviour));
            carryLerpStartRotation = carryLookRotation * Quaternion.Euler(physicsBehaviour.CarryConfig.RotationOffset);
            nextCarryObj.transform.SetPositionAndRotation(carryLerpStartPoint, carryLerpStartRotation);

            carryLerpTimer = 0.0f;
            carryLerpDelay = delay;
            lerpToCarryPoint = true;
        }

        /// <summary>
        /// Unparents the staged object from the camera, keeping its world pose, before committing
        /// it through SetCarry, which records that empty parent for the later drop.
        /// </summary>
        public void ApplyNextCarry()
        {
            if (nextCarryObj)
            {
                nextCarryObj.transform.SetParent(null, true);
                SetCarry(nextCarryObj);
                nextCarryObj = null;
            }
        }

        /// <summary>
        /// Drops the staged reference and stops the lerp; the object's parenting, kinematic and
        /// collidable settings are not changed here.
        /// </summary>
        public void CancelNextCarry()
        {
            if (nextCarryObj)
            {
                lerpToCarryPoint = false;
                nextCarryObj = null;
            }
        }

        public void SetCarry(PhysicsBehaviour physicsBehaviour)
        {
            SetCarry(physicsBehaviour, playSound: true);
        }

        /// <summary>
        /// Commits a carry. It caches the object's config and parent, suppresses its selection and
        /// sound, zeroes its motion, hooks up AI reaction, recycling and scent, then configures it
        /// by attach type and switches to Carry mode. Mobility is notified last, with the grip
        /// flags.
        /// </summary>
        public void SetCarry(PhysicsBehaviour physicsBehaviour, bool playSound)
        {
            // The current selection is cleared first so that the carried object, or whatever was
            // highlighted, does not keep a highlight while held.
            ClearSelection();

            carryConfig = physicsBehaviour.CarryConfig;
            lastCarryObjParent = physicsBehaviour.Transform.parent;
            carryPickup = physicsBehaviour.GetComponent<ItemPickup>();
            lastCarryPoint = physicsBehaviour.Transform.position;
            carryStartRotation = physicsBehaviour.Transform.rotation;
            carryMoveSpeedMod = carryConfig.MoveSpeed;
            carryJumpHeightMod = carryConfig.JumpHeight;
            hasCarryLimp = carryConfig.LimpAmount > 0.0f;
            carryPositionOffset = Vector3.zero;
            // The grip type becomes flags that ShouldDropCarry and the Carry input branch use to
            // tell one-handed from two-handed carries.
            carryGripFlags = carryConfig.GripType.ConvertToFlags();
            var combinedPositionOffset = carryConfig.PositionOffset + physicsBehaviour.CarryPositionOffset;
            var combinedRotationOffset = carryConfig.RotationOffset + physicsBehaviour.CarryRotationOffset;

            EntityBehaviour entity = physicsBehaviour.EntityBehaviour;
            if (entity)
            {
                carryEntity = entity;
                if (entity.Model)
                {
                    carryModel = entity.Model;
                    if (entity.Model.Interaction)
                    {
                        carrySelection = entity.Model.Interaction;
                        carrySelection.ClearInteract();
                    }

                    entity.Model.StopSound();
                }
            }

            physicsBehaviour.SetInstigator(gameObject);
            physicsBehaviour.SetCarrier(gameObject);
            physicsBehaviour.SetVelocity(Vector3.zero);
            physicsBehaviour.SetAngularVelocity(Vector3.zero);
            physicsBehaviour.SetGravity(false);
            physicsBehaviour.SetMassModifier(1.0f);
            physicsBehaviour.SetInterpolation(RigidbodyInterpolation.Interpolate);
            physicsBehaviour.AffectNavmesh = false;

            if (physicsBehaviour.ImpactSoundSource)
            {
                physicsBehaviour.ImpactSoundSource.SetInstigator(gameObject);
            }

            // Picking up the same object that was just dropped keeps the previous hold distance;
            // any other object starts at scroll 0.
            if (lastCarryObj != physicsBehaviour)
            {
                carryScrollAmount = 0.0f; // Reset scroll
            }

            if (physicsBehaviour.TryGetComponent(out AIReactionTarget reaction))
            {
                // Make the object reactive
                if (reaction.TrySetInstigator(gameObject))
                {
                    reaction.SetReactive(true);
                }
                reaction.ClearedFailedInvestigators();
            }

            if (physicsBehaviour.TryGetComponent(out ObjectRecycle recycler))
            {
                recycler.Stop();
            }

            if (physicsBehaviour.TryGetComponent(out AIScentSource scentSource))
            {
                if (!scentSource.HasScent)
                {
                    scentSource.DelayScent(); // Mark as freshly carried
                }
                scentSource.SetInstigator(gameObject);
            }

            // A viewmodel carry hides the world object and shows a first-person model instead;
            // camera and body carries keep the object physical and steer it in UpdateCarry.
            switch (carryConfig.AttachType)
            {
                case PlayerAttachmentTypes.Viewmodel:
                    {
                        if (physicsBehaviour.TryGetComponent(out EntityFlammable flammable))
                        {
                            flammable.ClearFireSource();
                        }

                        if (entity && entity.Model)
                        {
                            entity.Model.ClearDynamicAttachments();
                            entity.Model.StopAttachedFX();
                            entity.Model.gameObject.SetActive(false);
                        }

                        // The world object is made inert and attached to the player root at the
                        // player's pose, so it moves with the player while hidden and can be put
                        // back at a computed drop point.
                        physicsBehaviour.SetKinematic(true);
                        physicsBehaviour.SetCollidable(false);
                        physicsBehaviour.ClearWaterPhysics();
                        if (physicsBehaviour.ActivePhysicsParenter)
                        {
                            physicsBehaviour.ActivePhysicsParenter.RemoveParenting(physicsBehaviour);
                        }
                        SoundSource source = physicsBehaviour.ImpactSoundSource;
                        if (source)
                        {
                            source.ClearSoundRoom();
                        }

                        if (carryConfig.Viewmodel && self.Camera.TryGetViewmodel(entity, carryConfig.Viewmodel, out carryViewmodel))
                        {
                            carryViewmodel.SetOwner(self);
                            carryViewmodel.gameObject.SetActive(true);
                            carryViewmodel.PlayAnimation(carryAnimId);
                            UpdateCarryViewmodel();
                        }

                        physicsBehaviour.Transform.SetPositionAndRotation(self.Transform.position, self.Transform.rotation);
                        physicsBehaviour.Transform.SetParent(self.Transform);
                        break;
                    }

                case PlayerAttachmentTypes.Camera:
                    {
                        // Camera and body carries stay dynamic and collidable, so FixedUpdate's
                        // follow target moves them while they can still hit the scene.
                        physicsBehaviour.SetKinematic(false);
                        physicsBehaviour.SetCollidable(true);
                        break;
                    }

                case PlayerAttachmentTypes.Body:
                    {
                        physicsBehaviour.SetKinematic(false);
                        physicsBehaviour.SetCollidable(true);
                        break;
                    }
            }

            // The mode switches before carryPhysics is assigned; nothing between the two reads
            // carryPhysics.
            SetInteractMode(InteractMode.Carry);

            if (playSound && carryConfig.LiftSound && physicsBehaviour.ImpactSoundSource)
            {
                physicsBehaviour.ImpactSoundSource.Play(carryConfig.LiftSound);
            }
            if (playSound && carryConfig.ExertVocal)
            {
                self.Sounds.PlaySoundCue(EntitySoundCues.Motion_MantleLift, EntitySoundChannels.Vocal);
            }

            carryPhysics = physicsBehaviour;

            if (carryPickup)
            {
                carryPickup.OnCarry(gameObject);
            }

            // Mobility is told last, once all carry state is in place, so it can read the
            // modifiers and grip flags set above.
            self.Mobility.OnPickupCarry(carryConfig.AttachType, carryGripFlags, physicsBehaviour);
        }

        /// <summary>
        /// Picks the viewmodel variant for the player's current form, falling back to the default
        /// variant, and resets the skin group unless the active beast form supplies one.
        /// </summary>
        public void UpdateCarryViewmodel()
        {
            if (!carryViewmodel)
            {
                return;
            }

            string formId = "default";
            bool hasSkinGroup = false;
            if (self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) &&
                beastForm.InBeastForm && beastForm.TryGetBeastFormMode(out EntityBeastFormMode mode))
            {
                formId = mode.ModeId;
                if (mode.SkinGroup != null)
                {
                    hasSkinGroup = true;
                    carryViewmodel.SetSkinGroup(mode.SkinGroup, mode.SkinIndex);
                }
            }

            carryViewmodel.SetBeastFormVariant(formId);
            if (!hasSkinGroup)
            {
                carryViewmodel.ResetSkinGroup(); // Clear skin group to use default appearance
            }
        }

        /// <summary>
        /// Computes the hold point for body and camera carries from the configured offsets and
        /// scroll distance, drops the object if it has fallen too far behind, pulls the point back
        /// in front of blocking geometry, and hands it to the physics follow. Viewmodel carries get
        /// no steering.
        /// </summary>
        private void UpdateCarry()
        {
            Vector3 slotPoint = carrySlot.position;
            Vector3 combinedPositionOffset = carryConfig.PositionOffset + carryPhysics.CarryPositionOffset;
            Vector3 combinedRotationOffset = carryConfig.RotationOffset + carryPhysics.CarryRotationOffset;

            Vector3 carryCenter = carryPhysics.GetCarryCenter();
            Vector3 playerOffset = Vector3.zero;
            Vector3 carryPoint = Vector3.zero;
            Vector3 carrySlotRots = carrySlot.rotation.eulerAngles;
            Vector3 lookDir;
            Vector3 vertOffset = Vector3.zero;
            Quaternion orientation = Quaternion.identity;

            // Maps scroll [-1, 1] onto [0, 1] and then onto [-near, far]. For example, with
            // scrollDistNear 0.5 and scrollDistFar 1.0, scroll 0 gives 0.5 and 0.25 beyond the
            // base hold distance.
            float scrollPercent = Mathf.InverseLerp(-1.0f, 1.0f, carryScrollAmount);
            float carryScrollOffset = Mathf.Lerp(-config.carrying.scrollDistNear, config.carrying.scrollDistFar, scrollPercent);

            switch (carryConfig.AttachType)
            {
                case PlayerAttachmentTypes.Body:
                    {
                        // Body carries hold relative to the player root at the configured height
                        // and distance, so the object does not pitch with the camera.
                        playerOffset = new Vector3(combinedPositionOffset.x, config.carrying.holdHeight + combinedPositionOffset.y, config.carrying.holdDistance + combinedPositionOffset.z);
                        playerOffset.z += carryScrollOffset;
                        carryPoint = self.transform.TransformPoint(playerOffset);
                        float heightAdjustMax = config.carrying.heightAdjustment;
                        float heightAngle = config.carrying.heightAngle;
                        // percent spans [-1, 1], but Mathf.Lerp clamps its factor to [0, 1]. With
                        // heightAngle 60, a pitch of 30 gives an offset of 0, a pitch of 60 gives
                        // -heightAdjustMax, and any pitch at or below 0 gives +heightAdjustMax.
                        float percent = Mathf.Clamp(self.Camera.CameraPitch, -heightAngle, heightAngle) / heightAngle;
                        float heightOffset = Mathf.Lerp(heightAdjustMax, -heightAdjustMax, percent);
                        carryPoint.y += heightOffset;

                        // Body carries only pick up the carry slot's yaw, so the object turns with
                        // the player but is not tilted by looking up or down.
                        orientation = Quaternion.Euler(new Vector3(combinedRotationOffset.x, combinedRotationOffset.y + carrySlotRots.y, combinedRotationOffset.z));
                        break;
                    }

                case PlayerAttachmentTypes.Camera:
                    {
                        // Camera carries hold directly in camera space, so the object follows the
                        // camera's pitch as well as its yaw.
                        playerOffset = new Vector3(combinedPositionOffset.x, combinedPositionOffset.y, config.carrying.holdDistance + combinedPositionOffset.z);
                        playerOffset.z += carryScrollOffset;
                        carryPoint = cameraTr.TransformPoint(playerOffset);
                        // The object is turned to face the camera and then rotated by the
                        // configured offsets.
                        orientation = Quaternion.LookRotation((cameraTr.position - cameraTr.TransformPoint(playerOffset)).normalized, cameraTr.up);
                        orientation *= Quaternion.Euler(combinedRotationOffset);
                        break;
                    }
            }

            if (carryConfig.AttachType != PlayerAttachmentTypes.Viewmodel)
            {
                // Comparing squared values avoids a square root. For example, a maxDistance of 2
                // drops the object once its centre is 2 m or more from the hold point, a squared
                // value of 4.
                float sqrDistForDrop = (carryPoint - carryCenter).sqrMagnitude;
                float maxRange = config.carrying.maxDistance;
                if (sqrDistForDrop >= maxRange * maxRange)
                {
                    TryDropCarry(false);
                    return;
                }

                LayerMask blockLayer = config.carrying.blockLayer;
                // The first linecast keeps the point on the object's side of a wall, and the
                // second stops it from jumping through geometry since the last step; the point is
                // moved to whichever hit is found.
                if (UnityEngine.Physics.Linecast(carryCenter, carryPoint, out RaycastHit hitInfo, blockLayer) ||
                    UnityEngine.Physics.Linecast(lastCarryPoint, carryPoint, out hitInfo, blockLayer))
                {
                    carryPoint = hitInfo.point + carryPositionOffset;
                }

                // lastCarryPoint is only updated after any clamp, so the next step's sweep starts
                // from where the object was actually sent.
                carryPhysics.SetFollowing(carryPoint, orientation);
                lastCarryPoint = carryPoint;
            }
        }

        /// <summary>
        /// Ends a carry by dropping or throwing it. A staged carry is just cancelled and reports
        /// true, and with nothing carried it returns false. Otherwise the object's physics is
        /// restored, the throw or drop force is applied, timers are set and the carry state is
        /// cleared.
        /// </summary>
        public bool TryDropCarry(bool throwing = false)
        {
            // A pending lerp is cancelled without restoring the object's physics or parent, and no
            // drop or throw force is applied.
            if (HasNextCarry)
            {
                CancelNextCarry();
                return true;
            }
            else if (carryPhysics == null)
            {
                return false;
            }

            Vector3 startPoint = carrySlot.position;
            Vector3 holdOffset = new Vector3(0.0f, config.carrying.holdHeight, config.carrying.holdDistance);
            Vector3 viewmodelSlotRot = carrySlot.rotation.eulerAngles;
            Vector3 carryPoint = Vector3.zero;
            Vector3 carryOffset = carryConfig.PositionOffset;
            Vector3 viewmodelDropOffset = carryConfig.DropPositionOffset;
            Vector3 carryCenter = carryPhysics.CollisionCenter;
            Quaternion startRot = Quaternion.identity;

            // A viewmodel carry has no live world position, so a drop point is built in front of
            // the player at hold height, lowered when crouching, before the world object is shown
            // again.
            if (carryConfig.AttachType == PlayerAttachmentTypes.Viewmodel)
            {
                bool crouching = self.movement.IsCrouching;
                carryPoint = self.transform.TransformPoint(new Vector3(0.0f, config.carrying.holdHeight, 0.0f));
                carryPoint.y -= crouching ? self.movement.CrouchHeightMod : 0.0f;
                // The drop offset is applied in camera space, so it moves with where the player is
                // looking.
                Vector3 sphereCenter = carryPoint + cameraTr.TransformDirection(viewmodelDropOffset);
                Vector3 dir = sphereCenter - cameraTr.position;
                float sphereRadius = carryPhysics.Radius;
                float distance = Vector3.Distance(cameraTr.position, sphereCenter);
                // If the line or a sphere of the object's radius hits geometry on the way, the
                // point is moved back by one radius from the hit, so the object appears in open
                // space and not inside a wall.
                if (UnityEngine.Physics.Linecast(cameraTr.position, sphereCenter, out var collideHit, config.blockLayer) || UnityEngine.Physics.SphereCast(cameraTr.position, sphereRadius, dir.normalized, out collideHit, distance, config.blockLayer))
                {
                    carryPoint = collideHit.point + (-dir.normalized * sphereRadius);
                }
                else
                {
                    carryPoint = sphereCenter;
                }

                startRot = self.Transform.rotation;
                carryPhysics.Transform.SetPositionAndRotation(carryPoint, startRot);
                // The object is shifted so its collision centre, not its pivot, lands on the
                // chosen point.
                Vector3 localPhysCenter = carryPhysics.Transform.TransformDirection(carryPhysics.GetCollisionCenter());
                carryPhysics.Transform.position -= localPhysCenter;
                if (carryPhysics.ImpactSoundSource)
                {
                    carryPhysics.ImpactSoundSource.UpdateSoundRoom();
                }
                // The object goes back under its original parent, or to the scene root if there
                // was none, and the first-person model is swapped back for the world model.
                carryPhysics.Transform.SetParent(lastCarryObjParent ? lastCarryObjParent : null);
                if (carryViewmodel)
                {
                    carryViewmodel.gameObject.SetActive(false);
                }
                if (carryModel)
                {
                    carryModel.gameObject.SetActive(true);
                }
            }

            // Remembered so that SetCarry can keep the scroll distance if this same object is
            // picked up again.
            lastCarryObj = carryPhysics;
            carryPhysics.Drop(gameObject);
            carryPhysics.gameObject.SetActive(true);
            carryPhysics.SetKinematic(false);
            carryPhysics.SetMassModifier(1.0f);
            carryPhysics.SetVelocity(Vector3.zero);
            carryPhysics.SetAngularVelocity(Vector3.zero);
            carryPhysics.SetGravity(true);
            carryPhysics.SetCollidable(true);
            carryPhysics.ResetInterpolation();
            carryPhysics.ResetConstraints();
            carryPhysics.ClearFollow();

            // The object's own interaction is delayed briefly so the button press that dropped it
            // cannot select it again at once; the carry config's delay is used when present.
            if (carrySelection)
            {
                float selectDelay = carryConfig ? carryConfig.SelectDelay : dropSelectDelay;
                carrySelection.SetSelectionDelay(selectDelay, false);
                if (carryModel)
                {
                    carryModel.ClearHighlight();
                }
            }

            // Calculate throw
            Vector3 firstPersonForward = self.Camera.CameraForward;
            Vector3 force = Vector3.zero;

            // Calculate player movement vector, and determine if the player is walking backwards
            Vector3 localMoveDir = tr.TransformDirection(self.Mobility.MotionDirection); // Get local isolated motion direction to allow for checks on each individual axis
            Vector3 vel = tr.TransformDirection(self.Mobility.MotionVelocity);
            // The player counts as moving backwards only when there is some velocity and the
            // transformed motion direction has a negative z component.
            bool backwards = vel.sqrMagnitude > 0.0f && localMoveDir.z < 0.0f;
            bool crouch = self.movement.IsCrouching;
            // A throw is requested by the caller or forced by the config, then vetoed by something
            // close in front of the object or by crouching when the config forbids crouch throws.
            bool throwObject = throwing || carryConfig.AlwaysThrow;
            if (UnityEngine.Physics.Raycast(carryPhysics.Transform.position, firstPersonForward, out var hitInfo, config.carrying.throwBlockDistance, config.carrying.blockLayer))
            {
                throwObject = false;
            }

            if (!carryConfig.AllowCrouchThrow && crouch)
            {
                throwObject = false;
            }

            // Start corpse throw animation
            if (carryConfig.PlayAnimation && carryEntity.TryGetComponent(out EntityCorpse corpse))
            {
                // For corpses, the throw animation is told whether this became a throw or a plain
                // drop.
                corpse.ThrowCorpse(throwObject);
            }

            // Calculate launch force
            force = firstPersonForward;
            carryPhysics.SetThrown(throwObject);
            if (throwObject)
            {
                // Example: throwForce 10 with no base bonus, modifier 1.5 and ThrowStrength 2
                // gives a speed of 30 along the camera forward, before the backward-movement bonus
                // and the clamp to 100.
                force *= GetThrowForce() * carryConfig.ThrowStrength;
                if (backwards)
                {
                    force += (firstPersonForward.normalized * config.carrying.throwMoveForce * carryConfig.ThrowMoveStrength);
                }

                // Applied as a velocity change, so the launch speed does not depend on the
                // object's mass.
                force = Vector3.ClampMagnitude(force, throwForceDeltaMax);
                carryPhysics.AddForce(force, ForceMode.VelocityChange);

                // Apply object spin
                Vector3 objTorque = Vector3.zero;
                if (carryConfig.ThrowTorqueDirection != Vector3.zero)
                {
                    objTorque = cameraTr.TransformDirection(carryConfig.ThrowTorqueDirection);
                }
                if (carryConfig.ThrowTorque > 0.0f)
                {
                    // Each axis gets the same random magnitude between 42 and 65 with its own
                    // random sign, added to the configured direction. Torque is applied whenever
                    // the result is non-zero.
                    float torqueMag = MathHelper.RandomFloat(throwTorqueMin, throwTorqueMax);
                    float[] torqueValues = new float[3] { 0, 0, 0 };
                    for (int i = 0; i < 3; ++i)
                    {
                        objTorque[i] += (torqueMag * MathHelper.RandomSign());
                    }
                }
                if (objTorque.sqrMagnitude != 0.0f)
                {
                    carryPhysics.AddTorque(objTorque, ForceMode.Acceleration);
                }
                // A throw blocks selection for the config's cooldown, blocks new input for the
                // recovery time and stops the weapon from firing during that window.
                throwTimer = throwRecoverTime;
                delayTimer = carryConfig.ThrowCooldown;
                self.Equipment.WeaponDelayTime = throwRecoverTime;

                if (carryConfig.AttachType != PlayerAttachmentTypes.Viewmodel && InputManager.IsPressed(InputActions.Interact))
                {
                    requireInteractRelease = true; // Prevent immediate reselection from interact key being held
                }

                if (carryConfig.ThrowSound && carryModel)
                {
                    carryModel.PlaySound(carryConfig.ThrowSound, gameObject);
                }
            }
            else
            {
                // A plain drop while backing away still gets a small push along the camera
                // forward, so that the object does not land right at the player's feet.
                if (backwards)
                {
                    force += firstPersonForward * dropMoveDirMod;
                    carryPhysics.AddForce(force, ForceMode.VelocityChange);
                }

                // Dropping while crouched mutes impact sounds for a set time, keeping quiet drops
                // quiet.
                if (crouch)
                {
                    carryPhysics.ImpactMuteTimer = config.carrying.crouchDropMuteTime;
                }

                delayTimer = carryConfig.Cooldown;
            }

            // Any selection is cleared whenever a cooldown follows the drop, because TrySelect
            // will not forward input until the delay ends.
            if (delayTimer > 0.0f)
            {
                ClearSelection();
            }

            // General equipment input is blocked for half a second after every drop or throw.
            self.Equipment.InputDelayTime = 0.5f;

            OnCarryDrop?.Invoke(gameObject);

            // ClearCarry runs before Mobility is notified; carryConfig survives the clear, so its
            // attach type is still readable.
            ClearCarry();
            self.Mobility.OnDropCarry(carryConfig.AttachType);
            return true;
        }

        /// <summary>
        /// Two-handed carries always let primary fire throw; with one hand free, a drawn weapon
        /// takes primary fire instead.
        /// </summary>
        private bool ShouldDropCarry()
        {
            if (carryGripFlags == HandGripFlags.Both)
            {
                return true;
            }

            if (self.Equipment.CurrentWeapon && self.Equipment.CurrentWeapon.IsDrawn)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes the camera-space hold point used as the lerp target for a staged carry, using
        /// the object's own carry offsets and the current scroll distance, matching the camera
        /// branch of UpdateCarry without the object's per-instance offsets.
        /// </summary>
        private Vector3 GetCarryPoint(PhysicsBehaviour physicsBehaviour)
        {
            PhysicsConfig carryConfig = physicsBehaviour.Config ? physicsBehaviour.Config : config.carrying.physicsConfig;
            Vector3 combinedPositionOffset = physicsBehaviour.CarryConfig.PositionOffset;
            Vector3 combinedRotationOffset = physicsBehaviour.CarryConfig.RotationOffset;
            Vector3 playerOffset = new Vector3(combinedPositionOffset.x, combinedPositionOffset.y, config.carrying.holdDistance + combinedPositionOffset.z);
            float scrollPercent = Mathf.InverseLerp(-1.0f, 1.0f, carryScrollAmount);
            float carryScrollOffset = Mathf.Lerp(-config.carrying.scrollDistNear, config.carrying.scrollDistFar, scrollPercent);
            playerOffset.z += carryScrollOffset;
            Vector3 carryPoint = cameraTr.TransformPoint(playerOffset);
            return carryPoint;
        }

        /// <summary>
        /// Turns the object to face the camera from its carry centre, with world up, and then
        /// applies its configured rotation offset.
        /// </summary>
        private Quaternion GetCarryOrientation(PhysicsBehaviour physicsBehaviour)
        {
            return Quaternion.LookRotation((cameraTr.position - physicsBehaviour.GetCarryCenter()).normalized, Vector3.up) * Quaternion.Euler(physicsBehaviour.CarryConfig.RotationOffset);
        }

        /// <summary>
        /// Only acts in Carry mode, so a second call, or a call during a staged lerp, does nothing.
        /// It restores physics, movement modifiers and the original parent, then resets the carry
        /// references and returns to Select.
        /// </summary>
        public void ClearCarry()
        {
            if (InteractMode == InteractMode.Carry)
            {
                carryPhysics.RestoreDefaultLayer();
                carryPhysics.SetKinematic(false);
                if (lastCarryObjParent)
                {
                    carryPhysics.Transform.SetParent(lastCarryObjParent);
                }
                carryPhysics.SetMassModifier(1.0f);
                carryPhysics.SetGravity(true);
                carryPhysics.SetInterpolation(RigidbodyInterpolation.None);
                carryPhysics.ClearFollow();
                carryPhysics.ClearCarrier();
                carryMoveSpeedMod = 1.0f;
                carryJumpHeightMod = 1.0f;
                hasCarryLimp = false;
                SetInteractMode(InteractMode.Select);
                carrySelection = null;
                carryPhysics = null;
                carryPickup = null;
                carryGripFlags = HandGripFlags.None;
            }
        }

        /// <summary>
        /// The effective base is the configured throw force plus the property-driven bonus, so the
        /// bonus can raise or lower it without touching the config.
        /// </summary>
        private float GetBaseThrowForce()
        {
            return throwForceBase + config.carrying.throwForce;
        }

        private void SetBaseThrowForce(float value)
        {
            throwForceBase = value;
        }

        /// <summary>
        /// Example: config throwForce 8, base bonus 2 and modifier 1.5 give (8 + 2) × 1.5 = 15.
        /// </summary>
        private float GetThrowForce()
        {
            return GetBaseThrowForce() * throwForceModifier;
        }

        public void SetThrowForceModifier(float value)
        {
            throwForceModifier = value;
        }

        private EntityPropertyResult GetThrowForceBasePropertyResult()
        {
            var result = EntityPropertyResult.Default;
            result.floatValue = throwForceBase;
            return result;
        }

        /// <summary>
        /// The incoming value is passed through ApplyFloat before being stored, and the modifier
        /// setter below does the same.
        /// </summary>
        private void SetThrowForceBasePropertyValue(EntityPropertyParams propertyParams)
        {
            SetBaseThrowForce(propertyParams.ApplyFloat(propertyParams.floatValue));
        }

        private EntityPropertyResult GetThrowForceModifierPropertyResult()
        {
            var result = EntityPropertyResult.Default;
            result.floatValue = throwForceModifier;
            return result;
        }

        private void SetThrowForceModifierPropertyValue(EntityPropertyParams propertyParams)
        {
            SetThrowForceModifier(propertyParams.ApplyFloat(propertyParams.floatValue));
        }

        /// <summary>
        /// Removes this game object from save tracking so that later saves never reference a
        /// destroyed player.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
