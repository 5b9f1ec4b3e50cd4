/*
 * Implements an interactable switch-like entity that supports two kinds of use: a press that
 * toggles between on and off, and a hold that moves a hold amount between a minimum and a maximum.
 * Input handlers and activator stims only set control flags, the hold direction and timers, then
 * call Wake. OnUpdate, which keeps running while ShouldSleep returns false, advances the cooldown,
 * toggle and untoggle timers, completes timed toggles and integrates the hold amount. That hold
 * amount in turn drives a rotator, a linked door, listener events and connected frobs. SetState
 * performs a player-facing toggle, while SetStateImmediate jumps straight to a state and fires
 * only load events; Start and LoadData use it to restore state without replaying toggle effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.AI;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;

namespace Elnevel
{
    [SelectionBase]
    public class FrobEntity : EntityBehaviour, ISaveComponent
    {
        /// <summary>
        /// Settings for sliding a transform when toggled. In the shown code only enabled,
        /// moveTransform and movePosition are read. movePosition is an offset that
        /// GetToggledPosition turns into a direction, and the move transform's local position
        /// travels between its start value and that offset.
        /// </summary>
        [Serializable]
        public class Motion
        {
            public bool enabled;
            public Transform moveTransform;
            public Vector3 movePosition;
            public Vector3 moveRotation;
            public float moveSpeedToggleOn = 1f;
            public float moveSpeedToggleOff = 1f;
            public AnimationCurve moveCurveToggleOn = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            public AnimationCurve moveCurveToggleOff = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Listener hooks for the press and hold cycles. The toggle events are raised when a toggle
        /// takes effect and electricity, if any, is powered. The hold events are raised from the
        /// hold update in OnUpdate and from the SetHold/AddHold methods.
        /// </summary>
        [Serializable]
        public class Events
        {
            public float holdTime = 0f;
            public InteractionEvent OnToggled;
            public InteractionEvent OnToggledOn;
            public InteractionEvent OnToggledOff;

            [Header("Hold")]
            public InteractionEvent OnHold;
            public InteractionEvent OnRelease;
            public UnityEvent<float> OnHoldAmountChanged;
            public UnityEvent<float> OnHoldAmountChangedDelta;
            public InteractionEvent OnHoldMaxReached;
            
            [Header("Item")]
            public UnityEvent<ItemPickup> OnPickupTouch;

            /// <summary>
            /// When false, OnInitialize registers no input actions, so the frob reacts only to
            /// stims and direct calls such as SetState.
            /// </summary>
            public bool createInputEvent = true;
        }

        /// <summary>
        /// Raised by SetStateImmediate instead of the OnToggled events, so restoring a state on
        /// start or load can update listeners without counting as a use.
        /// </summary>
        [Serializable]
        public class LoadEvents
        {
            public InteractionEvent OnLoadToggleOn;
            public InteractionEvent OnLoadToggleOff;
            public InteractionEvent OnLoadToggle;
        }

        /// <summary>
        /// Links the frob to an AI reaction target. ReactionFlags selects which frob conditions
        /// (on, off, used, held) make that target reactive; see TryGetReactionFlags.
        /// </summary>
        [Serializable]
        public class AIProperties
        {
            [Header("Reaction")]
            [SerializeField] private AIReactionTarget reactionTarget;
            [SerializeField, EnumMask] private FrobReactionFlags reactionFlags;
            
            /// <summary>
            /// The setter lets other code attach or replace the target at runtime. Every caller in
            /// this class checks it for null before use.
            /// </summary>
            public AIReactionTarget ReactionTarget { get { return reactionTarget; } set { reactionTarget = value; } }
            public FrobReactionFlags ReactionFlags { get { return reactionFlags; } }
        }

        [FlagsAttribute]
        public enum HoldTypes
        {
            Continuous = 0, //Hold can continue indefinitely, in either direction, until released
            MaxDegreesReached = 1 << 1 //Hold action ceases when the rotator reaches the max number of degrees
        }

        /// <summary>
        /// Bit set of who is currently driving the hold: Frob is set while a hold input is active,
        /// and Remote is set through SetRemoteControlled. It is saved as an int in StateData.
        /// </summary>
        public enum FrobControlFlags
        {
            None = 0,
            Frob = 1 << 0,
            Remote = 1 << 1
        }

        public enum ToggleStates
        {
            ToggledOn,
            ToggledOff,
            TogglingOn,
            TogglingOff
        }

        /// <summary>
        /// Snapshot written by SaveData and read back by LoadData. The remaining toggle and
        /// untoggle timer values are not part of it, so a restored toggle restarts from the full
        /// toggleTime.
        /// </summary>
        struct StateData
        {
            public bool toggled;
            public float holdAmount;
            public int controlFlags;
            public SaveObjectId instigatorId;
            /// <summary>
            /// Stored so LoadData can put it back after SetState has overwritten cooldownTime with
            /// cooldownDuration.
            /// </summary>
            public float cooldownTime;
            public bool isToggling;
        }

        //Properties
        [Header("Frob")]
        [SerializeField] private bool startOn = false;
        /// <summary>
        /// -1 means unlimited. Otherwise, once activateCount reaches this value, SetState returns
        /// early and the interaction is made unselectable.
        /// </summary>
        [SerializeField] private int activateLimit = -1;

        /// <summary>
        /// When set, reaching holdAmountMax sets isLocked, which stops OnUpdate and lets
        /// ShouldSleep return true until Unlock or SetLocked(false).
        /// </summary>
        [SerializeField] private bool lockWhenHoldMaxReached = false;

        /// <summary>
        /// If greater than zero, SetState starts a timed toggle: isToggled flips and the toggle
        /// events fire only when the timer runs out. If zero or less, everything happens within the
        /// SetState call.
        /// </summary>
        [SerializeField] private float toggleTime = 0f;
        /// <summary>
        /// Armed only when a timed toggle completes. OnUpdate counts it down and then calls
        /// SetState(false), so a frob can switch itself off again.
        /// </summary>
        [SerializeField] private float untoggleTime = 0f;
        /// <summary>
        /// Copied into cooldownTime at the start of every toggle. While cooldownTime is positive,
        /// SetState plays the lock animation and sound instead of toggling, and CanGrip refuses
        /// two-handed player grips.
        /// </summary>
        [SerializeField] private float cooldownDuration = 0f;

        [Tooltip("When true, the frob will untoggle even if the cooldown hasn't run out.")]
        [SerializeField] private bool untoggleIgnoresCooldown = false;

        /// <summary>
        /// Applied in Start only when positive, and also the reference value ShouldSave compares
        /// holdAmount against.
        /// </summary>
        [SerializeField] private float startHoldAmount = 0f;
        /// <summary>
        /// Hold amount change per second while held. For example, 0.5 at 0.02 s per update gives a
        /// step of 0.01, and a 0-to-1 range then takes 2 s to cross.
        /// </summary>
        [SerializeField] private float holdSpeed = 1f;
        /// <summary>
        /// A value of -1 disables the lower-bound checks in the hold update and in CanReverse. The
        /// clamps in SetHoldAmount and AddHoldAmount still apply it.
        /// </summary>
        [SerializeField] private float holdAmountMin = 0f;
        /// <summary>
        /// A value of -1 makes the hold unbounded at the top: HoldPercentage then returns the raw
        /// holdAmount, and max-reached handling is skipped.
        /// </summary>
        [SerializeField] private float holdAmountMax = 1f;
        /// <summary>
        /// When set, a released frob that is above its minimum runs back toward the minimum at
        /// releaseReverseSpeed per second.
        /// </summary>
        [SerializeField] private bool reverseWhenReleased = false;
        [SerializeField] private float releaseReverseSpeed = 1f;
        /// <summary>
        /// Without this flag, auto-reverse after release only starts below 100 percent, so a frob
        /// released at its maximum stays there.
        /// </summary>
        [SerializeField] private bool releaseReverseAtMax = false;

        /// <summary>
        /// Turned by the hold change multiplied by rotatorDirectionOffset, so a forward hold adds
        /// negative degrees.
        /// </summary>
        [SerializeField] private TransformRotate rotator;
        /// <summary>
        /// Shown while unlocked and hidden while locked, set in SetLocked.
        /// </summary>
        [SerializeField] private GameObject keyPart;
        [SerializeField] private PlaceHighlight keyPartHighlight; //Show highlight above the key when in place mode
        [SerializeField] private Door door;
        /// <summary>
        /// Pressing a frob snaps each press-capable entry here with SetStateImmediate. Holding a
        /// frob feeds the same step to each hold-capable entry through AddHoldAmount without
        /// callbacks, so their own hold listeners stay silent.
        /// </summary>
        [SerializeField] private FrobEntity[] connectedFrobs;

        /// <summary>
        /// Played only when a timed toggle completes in the on state with power available. The
        /// instant path in SetState does not play it.
        /// </summary>
        [SerializeField] private VFXSystem toggleOnFX; //FX played when toggled from off to on

        /// <summary>
        /// If left unassigned, OnInitialize fills it from the entity sound's SFX channel.
        /// </summary>
        [SerializeField] private SoundSource soundSource;
        [SerializeField] private bool allowPhysicalItemSlotting = true;

        //Electrical
        [Header("Electrical")]
        [SerializeField] private bool applyElectricalLinks = false;
        [SerializeField] private bool lockWhenNoElectricalRequirements = false; //Locks the toggle when there's no electricity available; plays Lock anim and locked sound
        /// <summary>
        /// When assigned and not powered, toggles still change state but their OnToggled events are
        /// suppressed. OnPowerUpdate re-raises them once power returns.
        /// </summary>
        [SerializeField] private ElectricalBehaviour electrical;

        [Header("Motion")]
        [SerializeField] private Motion motion;

        [Header("AI")]
        [SerializeField] private AIProperties ai;

        [Header("Events")]
        [SerializeField] private Events events;
        [SerializeField] private LoadEvents loadEvents;

        private const int rotatorDirectionOffset = -1; //Necessary backwardsness to match hold amount normal up

        private bool isLocked;
        private bool isToggled;
        private bool isToggling;
        private bool wasObstructed;
        private bool wasUsed;
        private bool isAutoReversing;
        private bool showingPlaceHighlight;
        /// <summary>
        /// 1 while moving forward, rotatorDirectionOffset (-1) while moving back or auto-reversing,
        /// and 0 after a release.
        /// </summary>
        private int holdDirection;
        private float holdAmount;
        /// <summary>
        /// While positive, OnUpdate counts it down and skips the toggle and hold processing. The
        /// cooldown keeps counting during that time.
        /// </summary>
        private float delayTimer;
        /// <summary>
        /// Remaining seconds of a timed toggle. OnInputInteractPress ignores presses while it is
        /// positive, so a press during the transition does nothing.
        /// </summary>
        private float toggleTimer;
        private float untoggleTimer;
        /// <summary>
        /// Counted down at the top of OnUpdate even while locked. ShouldSleep keeps the entity
        /// awake until it reaches zero, unless it is locked.
        /// </summary>
        private float cooldownTime;
        /// <summary>
        /// Incremented only when a toggle actually starts, so requests for the state the frob is
        /// already in do not count.
        /// </summary>
        private int activateCount;
        private FrobControlFlags controlFlags;
        /// <summary>
        /// Multicast predicate queried by CanMoveDirection. Invoking a multicast Func returns only
        /// the last delegate's result, and MoveConditionEventCount guards against invoking it while
        /// empty.
        /// </summary>
        private Func<int, bool> MoveDirectionCondition;
        private Action<GameObject> OnMotionStartEvent;
        private Action<GameObject> OnMotionEndEvent;

        private ToggleStates toggleState;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private Vector3 lastPosition;
        
        private Quaternion startLocalRotation;
        private Quaternion currentLocalRotation;
        private Quaternion targetLocalRotation;
        private Quaternion lastLocalRotation;

        /// <summary>
        /// Passed to events, sounds and AI calls. ToggleState falls back to this entity's own
        /// GameObject when no instigator is given.
        /// </summary>
        private GameObject lastInstigator;
        private SoundSource motionLoopSource;
        private EntityAnimatedModel animatedModel;
        /// <summary>
        /// Created lazily by AddPhysicsReporter. HasPhysicsReporters stays true even after every
        /// reporter is removed.
        /// </summary>
        private List<IPhysicsReporter> physicsReporterList;

        private static PropertyName entityTypeId = "entity_frob";

        private static int toggleOnAnimId = Animator.StringToHash("ToggleOn");
        private static int toggleOffAnimId = Animator.StringToHash("ToggleOff");
        private static int stateOnAnimId = Animator.StringToHash("StateOn");
        private static int stateOffAnimId = Animator.StringToHash("StateOff");
        private static int turnSpeedAnimid = Animator.StringToHash("TurnSpeed");
        private static int lockAnimId = Animator.StringToHash("Lock");

        private const string loadID = "frob";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public bool IsToggled { get { return isToggled; } }
        public bool IsBeingFrobbed { get { return (controlFlags & FrobControlFlags.Frob) != 0; } }
        public bool IsRemoteControlled { get { return (controlFlags & FrobControlFlags.Remote) != 0; } }
        public bool WasUsed { get { return wasUsed; } set { wasUsed = value; } }
        public int HoldDirection { get { return holdDirection; } }
        /// <summary>
        /// Normalises holdAmount into the min-max range. For example, with min 0, max 2 and amount
        /// 0.5 it returns 0.25. With an unbounded max it falls back to the raw amount.
        /// </summary>
        public float HoldPercentage
        {
            get
            {
                if (holdAmountMax != -1f)
                {
                    return (holdAmount - holdAmountMin) / (holdAmountMax - holdAmountMin);
                }
                return holdAmount;
            }
        }
        /// <summary>
        /// True between OnMotionStart and OnMotionEnd. It gates the hold loop sound, the release
        /// sound and the AI Hold reaction flag.
        /// </summary>
        private bool InMotion { get; set; }
        public FrobTypeFlags FrobTypes { get { return config.FrobType; } }
        public FrobMotionFlags FrobMotion { get { return config.FrobMotion; } }
        public HandGripFlags GripFlags { get { return config.GripFlags; } }
        private bool HasPhysicsReporters { get; set; }
        private int MoveConditionEventCount { get; set; }
        private FrobEntityConfig config { get { return base.config as FrobEntityConfig; } }
        public string LoadID { get { return loadID; } }
        /// <summary>
        /// State is written only when it differs from what Start would produce, or while a timed
        /// toggle is in progress. A pending cooldown on its own does not trigger a save.
        /// </summary>
        public bool ShouldSave { get { return isToggled != startOn || holdAmount != startHoldAmount || isToggling; } }
        public SaveVersion SaveVersion { get { return saveVersion; } }
        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

        /// <summary>
        /// Copies the live state into a StateData. instigatorId is filled only when the last
        /// instigator has a save id and otherwise keeps its default value.
        /// </summary>
        public object SaveData()
        {
            StateData data = new StateData()
            {
                toggled = isToggled,
                controlFlags = (int)controlFlags,
                holdAmount = holdAmount,
                isToggling = isToggling
            };

            //Find instigator id if we have one
            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId id))
            {
                data.instigatorId = id;
            }

            data.cooldownTime = cooldownTime;

            return data;
        }

        /// <summary>
        /// Restores in a fixed order: instigator, cooldown and control flags first, then the toggle
        /// state, then the hold amount with callbacks, then any in-progress toggle, and finally any
        /// in-progress auto-reverse.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;
            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject instigator))
            {
                lastInstigator = instigator; //If instigator wasn't saved, don't clear it
            }

            //Restore frob state
            cooldownTime = data.cooldownTime;
            controlFlags = (FrobControlFlags)data.controlFlags;
            // Goes through the immediate path so load events fire instead of the toggle events,
            // sounds and cooldown.
            SetStateImmediate(data.toggled);
            // Callbacks are on, so hold listeners, and OnHoldMaxReached at the maximum, see the
            // restored amount.
            SetHoldAmount(data.holdAmount, true);
            if (data.isToggling)
            {
                // isToggled flips only when a timed toggle completes, so a saved mid-toggle still
                // holds the source state. Requesting the opposite state restarts the same
                // transition from the full toggleTime.
                SetState(!data.toggled, true); //Reverse the toggle state to get it to start moving
                // SetState just set cooldownTime to cooldownDuration; this restores the saved
                // remaining value.
                cooldownTime = data.cooldownTime;
            }
            // Epsilon keeps a frob saved at its maximum, give or take float rounding, from being
            // treated as still reversing.
            if (CanReverse() && !IsRemoteControlled && data.holdAmount < holdAmountMax - Mathf.Epsilon)
            {
                //The frob was in middle of reversing; restore the reverse action.
                holdDirection = rotatorDirectionOffset; //Move in the back direction when released
                isAutoReversing = true;
                Wake();
            }

            wasUsed = data.toggled; //setstateimmediate doesn't set wasUsed
        }

        /// <summary>
        /// Unlock runs before the listener is notified, so handlers already see the frob as
        /// unlocked.
        /// </summary>
        public void OnKeyItemPickupTouched(ItemPickup pickup)
        {
            Unlock();
            events.OnPickupTouch?.Invoke(pickup);
        }

        /// <summary>
        /// A push or pull stim toggles a press-capable frob. A release stim sends a fully held,
        /// bounded frob that reverses on release back toward its minimum, handing control back to
        /// the door first when one is linked.
        /// </summary>
        public void OnActivatorStim(FrobMotionFlags frobActivatorFlags, GameObject source, GameObject instigator)
        {
            if ((((frobActivatorFlags & FrobMotionFlags.Push) != 0 || (frobActivatorFlags & FrobMotionFlags.Pull) != 0) && IsFrobTypeAllowed(FrobTypeFlags.Press)))
            {
                //Toggle the frob on
                Play(instigator);
            }

            if (((frobActivatorFlags & FrobMotionFlags.Release) != 0 && IsFrobTypeAllowed(FrobTypeFlags.Release)) && reverseWhenReleased && HoldPercentage >= 1f && holdAmountMax != -1f)
            {
                //Come back to starting position
                if (door)
                {
                    SetRemoteControlled(false);
                    door.SetControlFrob(this, instigator);
                }
                isAutoReversing = true;
                Wake();
            }
        }

        /// <summary>
        /// When electricity becomes available, re-raises the event for the current state so
        /// listeners skipped while unpowered catch up. Nothing is raised unless
        /// applyElectricalLinks is set.
        /// </summary>
        public void OnPowerUpdate(GameObject instigator)
        {
            if (applyElectricalLinks && electrical && electrical.IsPowered)
            {
                //If electricity is restored, call ontoggled events like normal
                if (isToggled)
                {
                    events.OnToggledOn?.Invoke(lastInstigator);
                }
                else
                {
                    events.OnToggledOff.Invoke(lastInstigator);
                }
            }
        }

        /// <summary>
        /// Interact and PrimaryFire share the forward handlers, while AlternateFire and
        /// ReloadWeapon share the reverse handlers. Only the frob types allowed by the config get
        /// bindings.
        /// </summary>
        private void CreateInputEvents()
        {
            if (IsFrobTypeAllowed(FrobTypeFlags.Press))
            {
                AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
                AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryPress);
            }

            if (IsFrobTypeAllowed(FrobTypeFlags.Hold))
            {
                AddInputEvent(InputActions.Interact, InputActivateTypes.Hold, OnInputInteractHold);
                AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Hold, OnInputPrimaryHold);
            }

            if (IsFrobTypeAllowed(FrobTypeFlags.Release))
            {
                AddInputEvent(InputActions.Interact, InputActivateTypes.Release, OnInputInteractRelease);
                AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Release, OnInputPrimaryRelease);
            }

            if (IsFrobTypeAllowed(FrobTypeFlags.Reverse))
            {
                AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Press, OnInputAlternatePress);
                AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Hold, OnInputAlternateHold);
                AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Release, OnInputAlternateRelease);

                AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Press, OnInputReversePress);
                AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Hold, OnInputReverseHold);
                AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Release, OnInputReverseRelease);
            }
        }

        /// <summary>
        /// Selection is refused whenever CanGrip fails, for example during cooldown or while the
        /// player carries or places an item.
        /// </summary>
        public override void OnInputSelect(GameObject instigator)
        {
            if (!CanGrip(instigator))
                return;
            
            base.OnInputSelect(instigator);
        }

        private void OnInputInteractPress(GameObject instigator)
        {
            if (toggleTimer > 0f)
                return;
            
            Play(instigator);
        }

        /// <summary>
        /// Start-of-hold work runs only on the first call, while the Frob flag is still clear, and
        /// only when there is room to move forward. The direction and flags are refreshed on every
        /// call so OnUpdate keeps advancing.
        /// </summary>
        private void OnInputInteractHold(GameObject instigator)
        {
            if (isLocked || !CanGrip(instigator))
                return;

            if (!IsBeingFrobbed)
            {
                if (holdAmount < holdAmountMax || holdAmountMax == -1f)
                {
                    events.OnHold?.Invoke(instigator);

                    if (instigator.TryFindPlayer(out PlayerEntity player))
                    {
                        player.Interact.SetFrobTarget(this);
                    }
                    if (door)
                    {
                        door.SetControlFrob(this, instigator);
                    }
                    if (InMotion == false)
                    {
                        OnMotionStart(instigator);
                    }
                }
            }
            // Set even when already at the maximum; OnUpdate then produces no step because
            // holdAmount is not below the maximum.
            holdDirection = 1;
            SetFrobControlled(true);
            // Taking hold by hand overrides remote control, so the hold update raises change
            // events and drives the door again.
            SetRemoteControlled(false);
            Wake();
        }

        /// <summary>
        /// Release callbacks run only if a hold actually began. The direction and Frob flag are
        /// cleared regardless, which lets OnUpdate start auto-reversing on its next pass.
        /// </summary>
        private void OnInputInteractRelease(GameObject instigator)
        {
            if (IsBeingFrobbed)
            {
                events.OnRelease?.Invoke(instigator);

                if (instigator.TryFindPlayer(out PlayerEntity player))
                {
                    player.Interact.ClearFrobTarget();
                }

                if (InMotion)
                {
                    OnMotionEnd(instigator);

                    // The release sound plays only if the frob was moving, so letting go of a frob
                    // that had reached its end stays silent.
                    if (soundSource && config.ReleaseSound)
                    {
                        soundSource.Play(config.ReleaseSound);
                    }
                }
            }

            holdDirection = 0;
            SetFrobControlled(false);
        }

        /// <summary>
        /// The PrimaryFire and AlternateFire wrappers forward to the shared handlers only while the
        /// player's luggage is open.
        /// </summary>
        private void OnInputPrimaryPress(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputInteractPress(instigator);
            }
        }

        private void OnInputPrimaryHold(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputInteractHold(instigator);
            }
        }

        private void OnInputPrimaryRelease(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputInteractRelease(instigator);
            }
        }

        private void OnInputAlternatePress(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputReversePress(instigator);
            }
        }

        private void OnInputAlternateHold(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputReverseHold(instigator);
            }
        }

        private void OnInputAlternateRelease(GameObject instigator)
        {
            if (AllowPrimaryAndAlternateFireInput(instigator))
            {
                OnInputReverseRelease(instigator);
            }
        }

        /// <summary>
        /// Only sets the direction; movement begins once OnInputReverseHold sets the Frob flag.
        /// </summary>
        private void OnInputReversePress(GameObject instigator)
        {
            holdDirection = rotatorDirectionOffset;
        }

        /// <summary>
        /// Mirror of OnInputInteractHold toward holdAmountMin: start-of-hold work happens once,
        /// when not yet frobbed and there is room to move back.
        /// </summary>
        private void OnInputReverseHold(GameObject instigator)
        {
            if (isLocked || !CanGrip(instigator))
                return;

            if (!IsBeingFrobbed)
            {
                if (holdAmount > holdAmountMin || holdAmountMin == -1f)
                {
                    events.OnHold?.Invoke(instigator);

                    if (instigator.TryFindPlayer(out PlayerEntity player))
                    {
                        player.Interact.SetFrobTarget(this);
                    }
                    if (door)
                    {
                        SetRemoteControlled(false);
                        door.SetControlFrob(this, instigator);
                    }
                    if (InMotion == false)
                    {
                        OnMotionStart(instigator);
                    }
                }
            }
            holdDirection = rotatorDirectionOffset;
            SetFrobControlled(true);
            Wake();
        }

        /// <summary>
        /// Unlike the forward release, this wakes the entity so the update can settle or
        /// auto-reverse, and it plays no release sound.
        /// </summary>
        private void OnInputReverseRelease(GameObject instigator)
        {
            if (IsBeingFrobbed)
            {
                events.OnRelease?.Invoke(instigator);

                if (instigator.TryFindPlayer(out PlayerEntity player))
                {
                    player.Interact.ClearFrobTarget();
                }
                if (InMotion)
                {
                    OnMotionEnd(instigator);
                }
            }
            holdDirection = 0;
            SetFrobControlled(false);
            Wake();
        }

        public void AddMotionStartAction(Action<GameObject> Action)
        {
            OnMotionStartEvent += Action;
        }

        public void RemoveMotionStartAction(Action<GameObject> Action)
        {
            OnMotionStartEvent -= Action;
        }

        public void AddMotionEndAction(Action<GameObject> Action)
        {
            OnMotionEndEvent += Action;
        }

        public void RemoveMotionEndAction(Action<GameObject> Action)
        {
            OnMotionEndEvent -= Action;
        }

        /// <summary>
        /// Motion hooks fire first, then the hold loop sound starts only if it is not already
        /// playing. AI bookkeeping uses lastInstigator.
        /// </summary>
        private void OnMotionStart(GameObject instigator)
        {
            InMotion = true;
            OnMotionStartEvent?.Invoke(instigator);
            if (motionLoopSource && !motionLoopSource.IsPlaying && config.HoldSound)
            {
                motionLoopSource.Play(config.HoldSound, instigator);
            }

            RefreshReactionTarget(lastInstigator);
            if (ai.ReactionTarget)
            {
                TryActivateReactionTarget(lastInstigator);
            }
        }

        /// <summary>
        /// Stops the rotator and the loop sound, then re-evaluates AI reactivity now that InMotion
        /// is false, which removes the Hold reaction flag.
        /// </summary>
        private void OnMotionEnd(GameObject instigator)
        {
            InMotion = false;
            OnMotionEndEvent?.Invoke(instigator);

            if (rotator)
            {
                rotator.Stop(instigator, false, true);
            }
            if (motionLoopSource)
            {
                if (motionLoopSource.IsPlaying)
                {
                    motionLoopSource.Stop();
                }
            }

            RefreshReactionTarget(lastInstigator);
            if (ai.ReactionTarget)
            {
                TryActivateReactionTarget(lastInstigator);
            }
        }

        /// <summary>
        /// Pairs with AddSaveComponent in OnInitialize.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        /// <summary>
        /// Runs the base initialisation, then links the door, caches the animated model, resolves
        /// sound sources, binds input and registers for saving.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (door)
            {
                door.AddFrobLink(this);
            }

            //Find animated model
            if (base.model)
            {
                if(base.model is EntityAnimatedModel model)
                {
                    animatedModel = model;
                    // Pushes the config speed into the animator's TurnSpeed parameter once; later
                    // config changes are not reapplied here.
                    animatedModel.SetAnimationFloat(turnSpeedAnimid, config.Speed);
                }
            }

            if(TryGetComponent(EntityComponentFlags.Sound, out EntitySound outSound))
            {
                if (soundSource == null)
                    outSound.TryGetChannelSource(EntitySoundChannels.SFX,out soundSource);

                // The MotionBody channel carries the looping hold sound started in OnMotionStart.
                outSound.TryGetChannelSource(EntitySoundChannels.MotionBody,out motionLoopSource);
            }

            // Input is bound only when the model has an interaction component to raise it.
            if (events.createInputEvent && base.model && base.model.Interaction)
            {
                CreateInputEvents();
            }

            SaveLoadManager.AddSaveComponent(this, this);
        }

        /// <summary>
        /// Captures the move transform's start pose before SetStateImmediate, because the toggled
        /// position is computed relative to startPosition. When startOn is false and isToggled is
        /// still false, SetStateImmediate does nothing.
        /// </summary>
        private void Start()
        {
            if (keyPartHighlight)
            {
                keyPartHighlight.Hide();
            }

            if (motion.enabled)
            {
                startPosition = motion.moveTransform.localPosition;
                startLocalRotation = motion.moveTransform.localRotation;
            }
            SetStateImmediate(startOn);
            if (startHoldAmount > 0f)
            {
                SetHoldAmount(startHoldAmount, true);
            }
        }

        /// <summary>
        /// Press and hold processing run independently, so a frob allowed both types advances both
        /// in the same update.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (cooldownTime > 0f)
            {
                cooldownTime -= deltaTime;
            }

            //Skip out if locked
            if (isLocked)
            {
                return;
            }

            //Skip out during delay phase
            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;
                return;
            }

            if (IsFrobTypeAllowed(FrobTypeFlags.Press))
            {
                //Handle untoggle timer
                if (untoggleTimer > 0f)
                {
                    untoggleTimer -= deltaTime;
                    if (untoggleTimer <= 0f)
                    {
                        //Untoggle
                        SetState(false, untoggleIgnoresCooldown);
                    }
                }

                //Handle toggle timer
                if (isToggling)
                {
                    if (toggleTimer > 0)
                    {
                        toggleTimer -= deltaTime;
                        if (motion.enabled)
                        {
                            //Update Position w/ timer
                            float t = ((toggleTime - toggleTimer) / toggleTime);

                            motion.moveTransform.localPosition = Vector3.Lerp(lastPosition, targetPosition, t);
                        }
                    }
                    else
                    {
                        //Complete the toggle
                        if (motion.enabled)
                        {
                            motion.moveTransform.localPosition = targetPosition; //Don't want any floating point issues
                        }

                        // Here the on/off event fires before OnToggled, whereas the instant path
                        // in SetState raises OnToggled first.
                        isToggled = !isToggled;
                        isToggling = false;
                        wasUsed = true;
                        if (electrical == null|| electrical.IsPowered)
                        {
                            if (isToggled)
                            {
                                events.OnToggledOn?.Invoke(lastInstigator);

                                if (toggleOnFX)
                                {
                                    toggleOnFX.Play();
                                }
                            }
                            else
                            {
                                events.OnToggledOff?.Invoke(lastInstigator);
                            }
                            events.OnToggled?.Invoke(lastInstigator);
                        }
                        //AI
                        if (ai.ReactionTarget)
                        {
                            TryActivateReactionTarget(lastInstigator);
                        }

                        if (untoggleTime > 0f)
                        {
                            untoggleTimer = untoggleTime;
                        }
                    }
                }
            }

            // Computes a step for this update from whichever source is driving the hold (hand,
            // auto-reverse or nothing), then applies it only if CanMoveDirection allows the
            // direction.
            if (IsFrobTypeAllowed(FrobTypeFlags.Hold))
            {
                //Handle hold timer
                bool motionDelta = false;
                float delta = 0f;
                if (wasObstructed)
                {
                    //Wait until the obstruction is completely clear to process movement
                    if (!IsObstructed())
                    {
                        wasObstructed = false;
                    }
                }

                // Hand input takes priority and cancels any auto-reverse in progress.
                if (IsBeingFrobbed)
                {
                    if (isAutoReversing)
                    {
                        //Cancel auto-reverse if frobbing
                        isAutoReversing = false;
                    }
                    if (holdDirection > 0)
                    {
                        if (holdAmount < holdAmountMax || holdAmountMax == -1f)
                        {
                            delta = (holdSpeed * deltaTime);
                            motionDelta = true;
                        }
                    }
                    else if (holdDirection < 0)
                    {
                        if (holdAmount > holdAmountMin || holdAmountMin == -1f)
                        {
                            // Example: holdSpeed 1 at 0.02 s gives a step of -0.02.
                            delta = (holdSpeed * deltaTime * rotatorDirectionOffset);
                            motionDelta = true;
                        }
                    }
                }
                else if (isAutoReversing && holdAmount <= holdAmountMin)
                {
                    // Auto-reverse has reached the minimum, so it ends with no step.
                    isAutoReversing = false;
                }
                else if (!IsRemoteControlled)
                {
                    // Remote control suppresses auto-reverse. Example: min 0, max 1, released at
                    // 0.6 with releaseReverseSpeed 2 and 0.02 s updates gives a step of -0.04, so
                    // the frob reaches 0 after 15 updates.
                    if (isAutoReversing || (reverseWhenReleased && holdAmountMin != -1f && holdAmount > holdAmountMin && (releaseReverseAtMax || HoldPercentage < 1f)))
                    {
                        //Auto reverse after release
                        delta = releaseReverseSpeed * deltaTime * rotatorDirectionOffset;
                        holdDirection = rotatorDirectionOffset;
                        motionDelta = true;
                        isAutoReversing = true;
                    }
                }

                if (motionDelta)
                {
                    // If the direction is blocked, the step is discarded and any ongoing motion is
                    // ended below.
                    if (CanMoveDirection(holdDirection))
                    {
                        holdAmount += delta;

                        if (rotator)
                        {
                            rotator.AddRotateDegrees((delta * rotatorDirectionOffset), lastInstigator, true, true);
                        }

                        // Clamps at the maximum and ends the motion. OnHoldMaxReached fires on
                        // every update that lands here, including repeated ones while still held
                        // at the maximum.
                        if (holdDirection > 0 && holdAmount >= holdAmountMax && holdAmountMax != -1f)
                        {
                            holdAmount = holdAmountMax;
                            events.OnHoldMaxReached?.Invoke(lastInstigator);
                            if (lockWhenHoldMaxReached)
                            {
                                isLocked = true;
                            }

                            if (InMotion)
                            {
                                OnMotionEnd(lastInstigator);
                            }
                        }
                        else if (holdDirection < 0 || isAutoReversing)
                        {
                            if (holdAmount <= holdAmountMin && holdAmountMin != -1f)
                            {
                                holdAmount = holdAmountMin;
                                isAutoReversing = false; //Might need to remove to do ping ponging

                                if (InMotion)
                                {
                                    OnMotionEnd(lastInstigator);
                                }
                            }
                        }

                        // While remote controlled, door syncing and hold events are left to
                        // whatever drives the remote control. The delta event carries the step as
                        // computed, before clamping.
                        if (!IsRemoteControlled)
                        {
                            if (door)
                            {
                                door.SetControlFrob(this, lastInstigator);
                            }

                            events.OnHoldAmountChanged?.Invoke(HoldPercentage);
                            events.OnHoldAmountChangedDelta?.Invoke(delta);
                        }

                        //Adjust any connected frobs that can hold
                        if (connectedFrobs.Length > 0)
                        {
                            // Connected frobs get this frob's instigator and direction before the
                            // step, so their own clamping and rotators follow the same motion.
                            for (int i = 0; i < connectedFrobs.Length; i++)
                            {
                                FrobEntity frob = connectedFrobs[i];
                                if ((frob.FrobTypes & FrobTypeFlags.Hold) != 0)
                                {
                                    frob.SetInstigator(lastInstigator);
                                    frob.SetHoldDirection(HoldDirection);
                                    frob.AddHoldAmount(delta, false);
                                }
                            }
                        }
                    }
                    else if(InMotion)
                    {
                        OnMotionEnd(lastInstigator);
                    }
                }
            }
        }

        /// <summary>
        /// Sleeping is allowed only when nothing is pending. Being locked takes precedence over any
        /// timers, and CanReverse keeps a frob above its minimum awake so auto-reverse can run.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (isLocked)
            {
                return true;
            }

            if (cooldownTime > 0f)
            {
                return false;
            }

            if (delayTimer > 0f)
            {
                return false;
            }

            if (isToggling || toggleTimer > 0f || untoggleTimer > 0f)
            {
                return false;
            }

            if (wasObstructed)
            {
                return false;
            }

            if (IsBeingFrobbed || CanReverse())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zero makes auto-reverse step every frame for smooth motion; other states use the base
        /// interval.
        /// </summary>
        public override float GetUpdateIntervalTime()
        {
            if (isAutoReversing)
            {
                return 0f; //Update every frame when reversing
            }

            return base.GetUpdateIntervalTime();
        }

        /// <summary>
        /// Physical reporters are checked first, so a blocked direction fails without consulting
        /// the registered conditions.
        /// </summary>
        private bool CanMoveDirection(int direction)
        {
            //First check against physical obstructions
            if (IsObstructed(direction))
            {
                return false;
            }

            //Then check registered conditions
            if (MoveConditionEventCount > 0)
            {
                return MoveDirectionCondition.Invoke(direction);
            }

            return true;
        }

        /// <summary>
        /// Restrictions apply only to player instigators and frobs whose grip flags include a Both
        /// bit; every other case returns true.
        /// </summary>
        public bool CanGrip(GameObject instigator)
        {
            if (GripFlags != HandGripFlags.None && (GripFlags & HandGripFlags.Both) != 0 &&
                instigator.TryFindPlayer(out PlayerEntity player))
            {
                //Certain hand actions prevent holding the frob entity active (i.e. toggling)
                if (cooldownTime > 0f)
                {
                    return false;
                }

                if (player.Interact.InteractMode == InteractMode.Carry || player.Interact.InteractMode == InteractMode.Place)
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsFrobTypeAllowed(FrobTypeFlags frobType)
        {
            return (FrobTypes & frobType) != 0;
        }

        /// <summary>
        /// Returns false when there is no config.
        /// </summary>
        public bool HasFrobMotion(FrobMotionFlags frobMotionFlags)
        {
            if (config && ((config.FrobMotion & frobMotionFlags) != 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for a player whose luggage is open; other instigators are refused.
        /// </summary>
        private bool AllowPrimaryAndAlternateFireInput(GameObject instigator)
        {
            if (instigator.TryFindPlayer(out PlayerEntity player) && player.Equipment.IsLuggageOpen)
            {
                return true;
            }

            return false;
        }

        public void SetInstigator(GameObject instigator)
        {
            lastInstigator = instigator;
        }

        public void Play(GameObject instigator)
        {
            ToggleState(instigator);
        }

        /// <summary>
        /// Keeps the current lastInstigator, falling back to this entity's own GameObject when
        /// there is none.
        /// </summary>
        public void ToggleState()
        {
            if (lastInstigator == null)
            {
                lastInstigator = gameObject;
            }
            SetState(!isToggled);
        }

        /// <summary>
        /// A null instigator is replaced by this entity's own GameObject, so downstream events
        /// never receive null from this path.
        /// </summary>
        public void ToggleState(GameObject instigator)
        {
            if (instigator != null)
            {
                lastInstigator = instigator;
            }
            else
            {
                lastInstigator = gameObject;
            }
            SetState(!isToggled);
        }

        public void SetState(bool toggleOn)
        {
            SetState(toggleOn, false);
        }

        /// <summary>
        /// Gates run in order: activation limit, then lock, then cooldown or missing electrical
        /// requirements (which give lock feedback), then whether the state actually changes. Only a
        /// real change resets the cooldown, plays effects, drives connected frobs and counts toward
        /// activateLimit.
        /// </summary>
        public void SetState(bool toggleOn, bool ignoreCooldown)
        {
            //Check to make sure our state isn't disabled
            if (activateLimit != -1 && activateCount >= activateLimit)
            {
                return;
            }

            //Check to see if we are locked first up
            if (isLocked)
            {
                return;
            }

            //If we haven't cooled down, make the locked sound
            if ((cooldownTime > 0f && !ignoreCooldown) || (electrical && lockWhenNoElectricalRequirements && !electrical.HasPowerRequirements()))
            {
                //Play the lock animation!
                if (animatedModel)
                {
                    animatedModel.PlayAnimation(lockAnimId);
                }
                //Play locked sound if exists
                if (soundSource && config.CooldownLockSound && !soundSource.IsPlaying)
                {
                    // Skipped while the source is already playing, so repeated presses during
                    // cooldown don't stack sounds.
                    soundSource.Play(config.CooldownLockSound, lastInstigator);
                }
            }
            else 
            {
                //Can start toggle
                if (isToggled != toggleOn)
                {
                    //Begin wakeup refresh for all controller nodes
                    Wake();
                    // Wake comes first so the update runs while the toggle timer or cooldown is
                    // counting down.
                    RefreshPriority();

                    //Set cooldown
                    cooldownTime = cooldownDuration;

                    //AI
                    RefreshReactionTarget(lastInstigator);

                    //Toggle time
                    if (toggleTime > 0f)
                    {
                        //Begin toggle movement
                        if(motion.enabled)
                        {
                            if (toggleOn)
                            {
                                //Toggle on
                                lastPosition = startPosition;
                                // The on target is the current local position plus the toggled
                                // offset expressed in the move transform's space.
                                targetPosition = motion.moveTransform.localPosition + motion.moveTransform.InverseTransformDirection(GetToggledPosition());
                            }
                            else
                            {
                                //Toggle off
                                lastPosition = motion.moveTransform.localPosition;
                                // Toggling off always returns to the pose captured in Start.
                                targetPosition = startPosition;
                            }
                        }

                        // isToggled stays unchanged until OnUpdate completes the toggle, so
                        // IsToggled reports the old state throughout the transition.
                        isToggling = true;
                        toggleTimer = toggleTime;
                    }
                    else
                    {
                        //Just call events instantly
                        isToggled = toggleOn;
                        // With no power, the state still changes but listeners are not told;
                        // OnPowerUpdate raises them later.
                        if (electrical == null || electrical.IsPowered)
                        {
                            events.OnToggled?.Invoke(lastInstigator);
                            if(isToggled)
                            {
                                events.OnToggledOn?.Invoke(lastInstigator);
                            }
                            else
                            {
                                events.OnToggledOff?.Invoke(lastInstigator);
                            }
                        }

                        //AI
                        if (ai.ReactionTarget)
                        {
                            TryActivateReactionTarget(lastInstigator);
                        }
                    }

                    //Play animation & sound
                    if (animatedModel)
                    {
                        animatedModel.PlayAnimation(toggleOn ? toggleOnAnimId : toggleOffAnimId);
                    }
                    if (soundSource)
                    {
                        if (toggleOn && config.ToggleOnSound)
                        {
                            soundSource.Play(config.ToggleOnSound, lastInstigator);
                        }
                        else if (!toggleOn && config.ToggleOffSound)
                        {
                            soundSource.Play(config.ToggleOffSound, lastInstigator);
                        }
                    }

                    //Call connected frobs
                    for (int i = 0; i < connectedFrobs.Length; i++)
                    {
                        FrobEntity frob = connectedFrobs[i];
                        if ((frob.FrobTypes & FrobTypeFlags.Press) != 0)
                        {
                            // Connected frobs jump immediately, so they fire only load events and
                            // do not run their own cooldown or activation count.
                            frob.SetStateImmediate(toggleOn);
                            frob.WasUsed = true;
                        }
                    }

                    // Example: with activateLimit 1, the first real toggle brings the count to 1,
                    // the interaction becomes unselectable and later SetState calls return at the
                    // first gate.
                    activateCount++;
                    if (activateLimit != -1 && activateCount >= activateLimit)
                    {
                        //Disable the interaction
                        if (base.model.Interaction)
                        {
                            base.model.Interaction.SetSelectable(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if already in the requested state. Otherwise it fires load events, plays
        /// the StateOn/StateOff pose animation and snaps the move transform. It leaves cooldown,
        /// activateCount, wasUsed and the OnToggled events untouched.
        /// </summary>
        public void SetStateImmediate(bool toggleOn)
        {
            if (isToggled != toggleOn)
            {
                isToggled = !isToggled;
                if (isToggled)
                {
                    loadEvents.OnLoadToggleOn?.Invoke(lastInstigator);
                }
                else
                {
                    loadEvents.OnLoadToggleOff?.Invoke(lastInstigator);
                }
                loadEvents.OnLoadToggle?.Invoke(lastInstigator);

                if (animatedModel)
                {
                    animatedModel.PlayAnimation(isToggled ? stateOnAnimId : stateOffAnimId);
                }
                if (motion.enabled)
                {
                    // GetToggledPosition returns a world-space direction, which is converted and
                    // added to the start position, as in SetState.
                    targetPosition = toggleOn ? startPosition + motion.moveTransform.InverseTransformDirection(GetToggledPosition()) : startPosition;
                    motion.moveTransform.localPosition = targetPosition;
                }

                //AI
                RefreshReactionTarget(lastInstigator);
                if (ai.ReactionTarget)
                {
                    TryActivateReactionTarget(lastInstigator);
                }
            }
        }

        /// <summary>
        /// Every add must be paired with RemoveMoveDirectionCondition so MoveConditionEventCount
        /// matches the delegates in the chain.
        /// </summary>
        public void AddMoveDirectionCondition(Func<int, bool> Condition)
        {
            MoveDirectionCondition += Condition;
            MoveConditionEventCount++;
        }

        public void RemoveMoveDirectionCondition(Func<int, bool> Condition)
        {
            MoveDirectionCondition -= Condition;
            MoveConditionEventCount--;
        }

        /// <summary>
        /// True if any registered reporter reports an obstruction in any direction.
        /// </summary>
        public bool IsObstructed()
        {
            if (HasPhysicsReporters)
            {
                for (int i = 0; i < physicsReporterList.Count; i++)
                {
                    if (physicsReporterList[i].IsObstructed)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan but per direction, as used by CanMoveDirection with holdDirection values such
        /// as 1 or -1.
        /// </summary>
        public bool IsObstructed(int direction)
        {
            if (HasPhysicsReporters)
            {
                for (int i = 0; i < physicsReporterList.Count; i++)
                {
                    if (physicsReporterList[i].HasObstructedDirection(direction))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets or clears only the Frob bit, leaving Remote as it is.
        /// </summary>
        public void SetFrobControlled(bool controlled)
        {
            if (controlled)
            {
                controlFlags |= FrobControlFlags.Frob;
            }
            else
            {
                controlFlags &= ~FrobControlFlags.Frob;
            }
        }

        public void SetRemoteControlled(bool controlled)
        {
            if (controlled)
            {
                controlFlags |= FrobControlFlags.Remote;
            }
            else
            {
                controlFlags &= ~FrobControlFlags.Remote;
            }
        }

        public void SetHoldDirection(int direction)
        {
            holdDirection = direction;
        }

        /// <summary>
        /// Clamps the new amount into range, handles the maximum (optionally locking and
        /// notifying), then turns the rotator by the difference. Example: from 0.2 to 0.7 the
        /// rotator gets -0.5.
        /// </summary>
        public void SetHoldAmount(float amount, bool callbacks)
        {
            float previousAmount = holdAmount;
            holdAmount = amount;
            if (holdAmount < holdAmountMin)
            {
                holdAmount = holdAmountMin;
            }
            // Compares with >=, so setting exactly the maximum still locks and fires
            // OnHoldMaxReached when callbacks is true.
            if (holdAmount >= holdAmountMax && holdAmountMax != -1f)
            {
                holdAmount = holdAmountMax;
                if (lockWhenHoldMaxReached)
                {
                    isLocked = true;
                }

                if (callbacks)
                {
                    events.OnHoldMaxReached?.Invoke(lastInstigator);
                }
            }

            if (rotator)
            {
                // Rotation is added by the change in amount, so the rotator is moved relative to
                // its current angle.
                rotator.AddRotateDegrees(((holdAmount - previousAmount) * rotatorDirectionOffset), lastInstigator, true, true);
            }

            if (callbacks)
            {
                events.OnHoldAmountChanged?.Invoke(HoldPercentage);
            }
        }

        /// <summary>
        /// Relative version of SetHoldAmount with the same clamping and max handling. The rotator
        /// is turned by the amount argument itself, not by the clamped difference.
        /// </summary>
        public void AddHoldAmount(float amount, bool callbacks)
        {
            holdAmount += amount;
            if (holdAmount < holdAmountMin)
            {
                holdAmount = holdAmountMin;
            }
            if (holdAmount >= holdAmountMax && holdAmountMax != -1f)
            {
                holdAmount = holdAmountMax;
                if (lockWhenHoldMaxReached)
                {
                    isLocked = true;
                }

                if (callbacks)
                {
                    events.OnHoldMaxReached?.Invoke(lastInstigator);
                }
            }

            if (rotator)
            {
                rotator.AddRotateDegrees((amount * rotatorDirectionOffset), lastInstigator, true, true);
            }

            if (callbacks)
            {
                events.OnHoldAmountChanged?.Invoke(HoldPercentage);
            }
        }

        /// <summary>
        /// Mathf.Lerp clamps percentage to 0..1, so no minimum clamp is needed. Example: min 0, max
        /// 4, percentage 0.25 gives 1.
        /// </summary>
        public void SetHoldPercentage(float percentage, bool callbacks)
        {
            holdAmount = Mathf.Lerp(holdAmountMin, holdAmountMax, percentage);
            if (holdAmount >= holdAmountMax && holdAmountMax != -1f)
            {
                holdAmount = holdAmountMax;
                if (lockWhenHoldMaxReached)
                {
                    isLocked = true;
                }

                if (callbacks)
                {
                    events.OnHoldMaxReached?.Invoke(lastInstigator);
                }
            }

            if (rotator)
            {
                // The rotator is set to an absolute percentage rather than turned by a change.
                rotator.SetRotatePercentage(percentage, lastInstigator, true, true);
            }

            if (callbacks)
            {
                // Listeners receive the argument percentage, not a value recomputed from
                // holdAmount.
                events.OnHoldAmountChanged?.Invoke(percentage);
            }
        }

        public void SetDoorTarget(Door door)
        {
            this.door = door;
        }

        public void SetLocked(bool locked)
        {
            // The unlock sound plays only on a real locked-to-unlocked transition.
            if (isLocked && !locked && soundSource && config.UnlockSound)
            {
                soundSource.Play(config.UnlockSound);
            }

            isLocked = locked;

            // The key part is visible exactly while unlocked.
            if (keyPart)
            {
                keyPart.SetActive(!locked);
            }
            if (locked == false)
            {
                //Hide immediately, as Update() won't run anymore when unlocked.
                if (keyPartHighlight)
                {
                    keyPartHighlight.Hide();
                }
            }
        }

        public void Lock()
        {
            SetLocked(true);
        }

        public void Unlock()
        {
            SetLocked(false);
        }

        /// <summary>
        /// Returns movePosition transformed into a world direction; callers convert it back with
        /// the move transform's InverseTransformDirection.
        /// </summary>
        private Vector3 GetToggledPosition()
        {
            return tr.TransformDirection(motion.movePosition);
        }

        /// <summary>
        /// True when some form of reversing is enabled and there is room below, or the minimum is
        /// unbounded. ShouldSleep and LoadData use it to keep auto-reverse alive.
        /// </summary>
        private bool CanReverse()
        {
            return (isAutoReversing || reverseWhenReleased || releaseReverseAtMax) && (holdAmountMin == -1f || holdAmount > holdAmountMin);
        }

        /// <summary>
        /// The list is created on the first add; later adds reuse it.
        /// </summary>
        public void AddPhysicsReporter(IPhysicsReporter physicsReporter)
        {
            if (HasPhysicsReporters == false)
            {
                physicsReporterList = new List<IPhysicsReporter>();
            }

            physicsReporterList.Add(physicsReporter);
            HasPhysicsReporters = true;
        }

        /// <summary>
        /// Removing the last reporter leaves an empty list, and the obstruction checks then report
        /// nothing.
        /// </summary>
        public void RemovePhysicsReporter(IPhysicsReporter physicsReporter)
        {
            if (HasPhysicsReporters)
            {
                physicsReporterList.Remove(physicsReporter);
            }
        }

        /// <summary>
        /// Requires a non-null ReactionTarget, which every caller here checks first. The target
        /// becomes reactive only when some configured flag currently applies and the target's
        /// instigator matches the one given; otherwise it is deactivated.
        /// </summary>
        public bool TryActivateReactionTarget(GameObject instigator)
        {
            bool reactive = false;

            if (TryGetReactionFlags(out FrobReactionFlags outFlags) &&
                ai.ReactionTarget.Instigator == instigator)
            {
                ai.ReactionTarget.SetReactive(true);
                reactive = true;
            }
            else
            {
                ai.ReactionTarget.SetReactive(false);
            }

            return reactive;
        }

        /// <summary>
        /// Collects the configured flags that currently hold. Example: configured On|Hold with the
        /// frob off and InMotion true yields Hold alone, so it returns true.
        /// </summary>
        public bool TryGetReactionFlags(out FrobReactionFlags reactionFlags)
        {
            reactionFlags = FrobReactionFlags.None;
            if (ai.ReactionFlags != FrobReactionFlags.None)
            {
                if (((ai.ReactionFlags & FrobReactionFlags.On) != 0) && isToggled == true)
                {
                    reactionFlags |= FrobReactionFlags.On;
                }

                if (((ai.ReactionFlags & FrobReactionFlags.Off) != 0) && isToggled == false)
                {
                    reactionFlags |= FrobReactionFlags.Off;
                }

                if (((ai.ReactionFlags & FrobReactionFlags.Toggled) != 0) && wasUsed == true)
                {
                    reactionFlags |= FrobReactionFlags.Toggled;
                }

                if (((ai.ReactionFlags & FrobReactionFlags.Hold) != 0) && InMotion == true)
                {
                    reactionFlags |= FrobReactionFlags.Hold;
                }
            }

            return reactionFlags != FrobReactionFlags.None;
        }

        /// <summary>
        /// Investigation state is cleared only when TrySetInstigator accepts the instigator.
        /// </summary>
        public void RefreshReactionTarget(GameObject instigator)
        {
            if (ai.ReactionTarget && ai.ReactionTarget.TrySetInstigator(instigator))
            {
                ai.ReactionTarget.ClearInvestigated();
            }
        }

        public void ClearReactionTargetInfo()
        {
            if (ai.ReactionTarget)
            {
                ai.ReactionTarget.ClearActors();
            }
        }
    }
}
