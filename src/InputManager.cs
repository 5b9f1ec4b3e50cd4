/*
 * Maps keys, mouse buttons and gamepad buttons to game actions, and turns polled values into
 * per-frame button states that gameplay code queries by action. Bindings live in a list whose
 * order fixes each button's index in two InputState snapshots, alongside a key-to-action and an
 * action-to-key dictionary. The loaders that fill the list rebuild both snapshots afterwards. Once
 * per frame OnUpdate copies the current snapshot into the previous one, polls every binding,
 * accumulates press and release times, then refreshes look, movement and scroll values. Static
 * queries such as IsPressed, WasPressed and IsActive resolve an action to its key through the
 * reverse dictionary and compare the two snapshots, while InputParams bundles the thresholds
 * IsActive reads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Elnevel.UI;

namespace Elnevel
{
    namespace Input
    {
        /// <summary>
        /// Single live instance kept in instance. Most state is static, so queries work without a
        /// reference, but per-frame polling and look reading need the SettingsManager and UIManager
        /// references that Awake stores on the instance.
        /// </summary>
        public class InputManager : GameBaseManager
        {
		    public static InputManager Instance { get { return instance; } }

            /// <summary>
            /// Seconds a button must stay down before a Hold check in IsActive passes; the hold
            /// flag on InputParams swaps this in for their own minTime. At deltaTime 0.04,
            /// TimePressed is 0.28 on the 7th held frame and 0.32 on the 8th, so the 8th is the
            /// first to pass.
            /// </summary>
            public const float inputHoldTime = 0.3f;

            /// <summary>
            /// Bound inputs in insertion order. Position i here is the index of the matching
            /// InputButton in both snapshots, so the snapshots must be rebuilt after this list
            /// changes and before OnUpdate runs again.
            /// </summary>
            private static List<InputKeybind> keybinds = new();
            /// <summary>
            /// Forward map from bound input to its action. Its keys match the list's entries,
            /// because SetKeybind, ClearKeybind and ClearKeybinds update both together.
            /// </summary>
            private static Dictionary<InputKeybind, InputActions> keybindDict = new();
            /// <summary>
            /// Reverse map used by every query, holding one input per action: the one bound last.
            /// An action bound twice keeps both inputs in the list and forward map, but is only
            /// queried through the newer one.
            /// </summary>
            private static Dictionary<InputActions, InputKeybind> keybindActionDict = new();

		    private static InputManager instance = null;

            private static bool wasPaused = false;
            private static bool cancelInput = false;

            // Settings
            private static bool usingGamepad = false;

            private static float mouseWheelScroll;

            private static int frameSkipCount;

            /// <summary>
            /// Look delta for this frame, zeroed at the start of OnUpdate and then set by
            /// UpdateLook.
            /// </summary>
            private static Vector2 lookAxis;
            /// <summary>
            /// Movement output, from -1 to 1 on each axis. On keyboard it carries over between
            /// frames and is ramped up by impulse and down by friction. On gamepad it is rewritten
            /// from the stick every frame.
            /// </summary>
            private static Vector2 moveAxis;
            /// <summary>
            /// Net keyboard push for this frame, reset to zero at the start of every OnUpdate. Each
            /// component ends up as -1, 0 or 1, with opposite keys cancelling.
            /// </summary>
            private static Vector2 moveImpulse;
            /// <summary>
            /// Screen position in pixels from the legacy Input API, refreshed each OnUpdate.
            /// </summary>
            private static Vector2 mousePosition;
            private static Vector2 lastMousePosition;
            private static Vector2 mousePositionDelta;

            // New Method Test
            private static InputAction lookAction;

            /// <summary>
            /// Units per second that a held movement key adds to moveAxis. With deltaTime 0.02, one
            /// frame adds 0.24, so the axis goes from 0 to the clamp at 1 on the fifth frame.
            /// </summary>
            private const float impulseAcceleration = 12f;
            /// <summary>
            /// Units per second that a keyboard axis falls back toward zero when no key pushes that
            /// way. From 1 it reaches 0 after 0.25 seconds.
            /// </summary>
            private const float impulseFriction = 4f;

            private const float deadzoneGamepad = 0.05f;
            private const float lookDeadzoneGamepad = 0.05f;
            private const float moveDeadzoneGamepad = 0.05f;

            private const int frameSkipTotal = 5;

            /// <summary>
            /// Button snapshots for this frame and the one before. Both are built in Start by
            /// LoadKeybinds and TestKeybinds and replaced whenever bindings are reloaded or reset,
            /// so they are null until Start runs.
            /// </summary>
            static InputState currentState, previousState;

            static InputButtonDelta buttonDelta;

            private const string keyBindsFilename = "keybinds.txt";



		    // Interface
            //===============================================
            public static bool UsingGamepad { get { return usingGamepad; } }
            public static Vector2 LookAxis { get { return lookAxis; } }
            public static Vector2 MoveAxis { get { return moveAxis; } }
            public static Vector2 MousePosition { get { return mousePosition; } }
            public static Vector2 MousePositionDelta { get { return mousePositionDelta; } }
            public static float MouseWheelScroll { get { return mouseWheelScroll; } }

            private SettingsManager settingsManager;
            private UIManager uiManager;
            /// <summary>
            /// Counts the forward map, which holds the same inputs as the list.
            /// </summary>
            public static int KeybindCount { get { return keybindDict.Count; } }
            /// <summary>
            /// Returns a copy, so callers cannot reorder or resize the list that the snapshots
            /// index into.
            /// </summary>
            public InputKeybind[] Keybinds { get { return keybinds.ToArray(); } }
            /// <summary>
            /// Builds a new array on every read, so a caller may change the result without
            /// affecting later reads.
            /// </summary>
            public static InputActions[] PauseIgnoreActions
            {
                get
                {
                    return new InputActions[]
                    {
                        InputActions.Escape,
                        InputActions.Console,
                        InputActions.ConsoleUp,
                        InputActions.ConsoleDown,
                        InputActions.ConsoleSubmit,
                        InputActions.Quicksave,
                        InputActions.Quickload,
                    };
                }
            }

            /// <summary>
            /// Builds a new array on every read. Escape, the console keys, MoveCamera and the
            /// turning actions are absent, even though SetFixedKeybinds and SetDefaultKeybinds bind
            /// them.
            /// </summary>
            public static InputActions[] BindableActions
            {
                get
                {
                    return new InputActions[]
                    {
                        InputActions.MoveForward,
                        InputActions.MoveBackward,
                        InputActions.MoveLeft,
                        InputActions.MoveRight,
                        InputActions.LeanLeft,
                        InputActions.LeanRight,
                        InputActions.CenterView,
                        InputActions.Sneak,
                        InputActions.Jump,
                        InputActions.Crouch,
                        InputActions.Interact,
                        InputActions.Inventory,
                        InputActions.Journal,
                        InputActions.Lantern,
                        InputActions.Zoom,
                        InputActions.NextWeapon,
                        InputActions.PreviousWeapon,
                        InputActions.LastWeapon,
                        InputActions.HolsterWeapon,
                        InputActions.ReloadWeapon,
                        InputActions.ChangeAmmoType,
                        InputActions.PrimaryFire,
                        InputActions.AlternateFire,
                        InputActions.Weapon0,
                        InputActions.Weapon1,
                        InputActions.Weapon2,
                        InputActions.Weapon3,
                        InputActions.Weapon4,
                        InputActions.Weapon5,
                        InputActions.Weapon6,
                        InputActions.Weapon7,
                        InputActions.Weapon8,
                        InputActions.Weapon9,
                        InputActions.Screenshot,
                        InputActions.Quicksave,
                        InputActions.Quickload,
                        InputActions.Map,
                    };
                }
            }
            //===============================================

            // Managed Toggle
            private void OnEnable()
            {
                // lookAction is static and created in Awake, which Unity runs before OnEnable on
                // the same object, so it exists by this point.
                lookAction.Enable();
            }

            // Called after OnEnable()
            private void OnDisable()
            {
                // A duplicate destroyed in Awake still receives OnDisable. This check keeps it
                // from disabling the shared static action that the live instance uses.
                if (instance == this)
                {
                    lookAction.Disable();
                }
            }

            private void Awake()
            {
                // The first instance claims the singleton. Any later one destroys its own
                // GameObject and returns before it can overwrite the manager references or replace
                // lookAction.
                if (instance == null)
                {
                    instance = this;
                }
                else if (instance != this)
                {
                    Destroy(gameObject);
                    return;
                }

                // Both references are read once here, and GetLookAxis dereferences them every
                // frame, so GameManager must have them ready before this Awake.
                settingsManager = GameManager.SettingsManager;
                uiManager = GameManager.UIManager;
                
                // Input Tests
                lookAction = new InputAction(
                    name: "look",
                    type: InputActionType.Value,
                    binding: "<Mouse>/delta",
                    processors: "scaleVector2(x=.05,y=.05)"
                    );

                buttonDelta = new InputButtonDelta();
            }

            private void Start()
            {
                // Order matters: fixed console keys first, then saved bindings, then defaults.
                // TestKeybinds binds a default only for actions nothing is bound to yet, so saved
                // choices take precedence.
                SetFixedKeybinds();
                LoadKeybinds();
                TestKeybinds();
            }

            // This needs to be called in the GameManager
            public override void OnUpdate(float deltaTime)
            {
                // The count comes from the list while the loops index the snapshots, so both
                // snapshots must hold at least this many buttons; the loaders keep them equal.
                int keybindCount = keybinds.Count;

                // Clear
                //=================================
                if (keybindCount > 0)
                {
                    previousState.Clear();
                    for (int i = 0; i < keybindCount; i++)
                    {
                        // InputButton is a reference type (GetButtonState can return null), so
                        // writing through these locals updates the snapshots' own objects.
                        InputButton buttonCurrent = currentState[i];
                        InputButton buttonPrevious = previousState[i];

                        // Copy States
                        buttonPrevious.ButtonValue = buttonCurrent.ButtonValue;
                        buttonPrevious.IsPressed = buttonCurrent.IsPressed;
                        buttonPrevious.TimePressed = buttonCurrent.TimePressed;
                        buttonPrevious.TimeReleased = buttonCurrent.TimeReleased;
                    }
                    // Cleared only after its values were copied into previous, so WasPressed and
                    // WasReleased can compare this frame against the last.
                    currentState.Clear();
                }

                // Mouse, look, impulse and scroll values restart from zero each frame. moveAxis is
                // not reset, because keyboard movement carries over and decays through
                // ApplyFriction.
                mousePosition.x = 0.0f;
                mousePosition.y = 0.0f;
                mousePositionDelta.x = 0.0f;
                mousePositionDelta.y = 0.0f;
                lookAxis.x = 0.0f;
                lookAxis.y = 0.0f;
                moveImpulse.x = 0.0f;
                moveImpulse.y = 0.0f;
                mouseWheelScroll = 0.0f;
                //=================================

                // Update Buttons
                //=================================
                if (keybindCount > 0)
                {
                    for (int i = 0; i < keybindCount; i++)
                    {
                        InputButton buttonPrevious = previousState[i];
                        InputButton buttonCurrent = currentState[i];

                        // Any nonzero reading counts as pressed, negative axis values included.
                        // Timers add deltaTime to the previous frame's value: at deltaTime 0.04, a
                        // key held for three frames has TimePressed 0.12.
                        float buttonValue = keybinds[i].GetInput();
                        bool buttonIsPressed = buttonValue != 0.0f;
                        float buttonTimePressed;
                        float buttonTimeReleased;

                        if (buttonIsPressed)
                        {
                            buttonTimePressed = buttonPrevious.TimePressed + deltaTime;
                            buttonTimeReleased = 0.0f;

                            // Set on the first press and not reset anywhere in this method, so it
                            // separates an input that was released from one that was never
                            // pressed.
                            if (!buttonCurrent.HasBeenPressed)
                            {
                                buttonCurrent.HasBeenPressed = true;
                            }
                        }
                        else if (buttonCurrent.HasBeenPressed)
                        {
                            // Released after at least one press: the release timer counts up from
                            // the previous frame, and the press timer drops to 0.
                            buttonTimePressed = 0.0f;
                            buttonTimeReleased = buttonPrevious.TimeReleased + deltaTime;
                        }
                        else
                        {
                            // Never pressed: both timers stay at 0, and the HasBeenPressed checks
                            // in the queries keep release tests from firing.
                            buttonTimePressed = 0.0f;
                            buttonTimeReleased = 0.0f;
                        }

                        buttonCurrent.ButtonValue = buttonValue;
                        buttonCurrent.IsPressed = buttonIsPressed;
                        buttonCurrent.TimePressed = buttonTimePressed;
                        buttonCurrent.TimeReleased = buttonTimeReleased;

                        // A wait set through SetWaitForRelease is lifted only on a fresh press
                        // edge, meaning a frame down after a frame up. The press that lifts it is
                        // reported normally, but while the original hold continues, WasPressed,
                        // TimePressed and IsActive's press checks report nothing.
                        if (buttonCurrent.WaitForRelease)
                        {
                            if (buttonCurrent.IsPressed && !buttonPrevious.IsPressed)
                            {
                                buttonCurrent.WaitForRelease = false;
                            }
                        }
                    }
                }

                // Input Updates
                mousePosition = UnityEngine.Input.mousePosition;
                // Look and movement run after the button loop, because keyboard movement reads
                // IsPressed from the freshly filled snapshot. Friction runs last so it sees this
                // frame's impulse.
                UpdateLook();
                UpdateMovement(deltaTime);
                UpdateScrollwheel();

                ApplyFriction(deltaTime);
            }

            public static void SetGamepadMode(bool active)
            {
                // The stored mode is set before the bindings are rebuilt, so TestKeybinds inside
                // the block takes the branch that matches the new mode.
                if (active != usingGamepad)
                {
                    usingGamepad = active;
                    ClearInput();
                    ClearKeybinds();
                    SetFixedKeybinds();

                    // Saved bindings are reloaded only for keyboard and mouse. Gamepad mode gets
                    // the fixed keys plus the gamepad defaults.
                    if (!active)
                    {
                        LoadKeybinds();
                    }
                    TestKeybinds();
                }
                usingGamepad = active;
            }

            private void UpdateScrollwheel()
            {
                // Only the vertical wheel delta is kept.
                mouseWheelScroll = UnityEngine.Input.mouseScrollDelta.y;
            }

            private void UpdateLook()
            {
                lookAxis = GetLookAxis();
            }

            private Vector2 GetLookAxis()
            {
                // With gamepad mode on and no UI window open, the right stick drives look.
                // Otherwise the mouse does, and that includes gamepad mode while a window is open.
                if (usingGamepad && !uiManager.IsWindowOpen)
                {
                    // GetAxisRaw skips the smoothing that Unity's input manager applies through
                    // GetAxis.
                    if (settingsManager.RawLookInput)
                    {
                        lookAxis.x = UnityEngine.Input.GetAxisRaw("WXRightStickX");
                        lookAxis.y = UnityEngine.Input.GetAxisRaw("WXRightStickY");
                    }
                    else
                    {
                        lookAxis.x = UnityEngine.Input.GetAxis("WXRightStickX");
                        lookAxis.y = UnityEngine.Input.GetAxis("WXRightStickY");
                    }

                    float sqrMagnitude = lookAxis.sqrMagnitude;
                    // 0.0025 is 0.05 squared, so a stick offset shorter than 0.05 reads as zero:
                    // (0.03, 0.03) has squared length 0.0018 and is dropped. Readings longer than
                    // 1 are scaled to length 1, so (1, 1) becomes about (0.707, 0.707).
                    if (sqrMagnitude < 0.0025000002f)
                    {
                        lookAxis.x = 0f;
                        lookAxis.y = 0f;
                    }
                    else if (sqrMagnitude > 1f)
                    {
                        lookAxis = lookAxis.normalized;
                    }
                }
                else
                {
                    if (settingsManager.RawLookInput)
                    {
                        // Raw mouse look comes from lookAction, whose processor scales the mouse
                        // delta by 0.05 on both axes. The smoothed path uses the legacy Mouse X
                        // and Mouse Y axes.
                        lookAxis = lookAction.ReadValue<Vector2>();
                    }
                    else
                    {
                        lookAxis.x = UnityEngine.Input.GetAxis("Mouse X");
                        lookAxis.y = UnityEngine.Input.GetAxis("Mouse Y");
                    }
                }

                return lookAxis;
            }

            private void UpdateMovement(float deltaTime)
            {
                // Gamepad movement uses the same 0.05 deadzone and unit-length cap as look.
                // ApplyFriction skips this mode, so the axis follows the stick directly each
                // frame.
                if (usingGamepad)
                {
                    // Get Raw Axis
                    moveAxis.x = UnityEngine.Input.GetAxisRaw("Horizontal");
                    moveAxis.y = UnityEngine.Input.GetAxisRaw("Vertical");

                    float sqrMagnitude = moveAxis.sqrMagnitude;
                    if (sqrMagnitude < 0.0025000002f)
                    {
                        moveAxis.x = 0f;
                        moveAxis.y = 0f;
                    }
                    else if (sqrMagnitude > 1f)
                    {
                        moveAxis = moveAxis.normalized;
                    }
                }
                else
                {
                    // Get Inherent Axis from Movement Impulses
                    if (IsPressed(InputActions.MoveForward))
                    {
                        moveImpulse.y += 1;
                    }

                    if (IsPressed(InputActions.MoveBackward))
                    {
                        moveImpulse.y -= 1;
                    }

                    if (IsPressed(InputActions.MoveRight))
                    {
                        moveImpulse.x += 1;
                    }

                    if (IsPressed(InputActions.MoveLeft))
                    {
                        moveImpulse.x -= 1;
                    }

                    // Only axes with a net push are accelerated, then clamped to -1..1. With
                    // deltaTime 0.02 and W held from rest, y goes 0.24, 0.48, 0.72, 0.96, then
                    // clamps at 1. Holding W and S together gives impulse 0, so the axis only
                    // decays.
                    if (moveImpulse.x != 0.0f)
                    {
                        moveAxis.x = Mathf.Clamp(moveAxis.x + (impulseAcceleration * moveImpulse.x) * deltaTime, -1.0f, 1.0f);
                    }

                    if (moveImpulse.y != 0.0f)
                    {
                        moveAxis.y = Mathf.Clamp(moveAxis.y + (impulseAcceleration * moveImpulse.y) * deltaTime, -1.0f, 1.0f);
                    }
                }
            }

            private void ApplyFriction(float deltaTime)
            {
                if (usingGamepad)
                {
                    return;
                }

                // Friction treats each sign separately: a positive axis decays when the push is
                // zero or negative, and the clamp stops it at 0 without crossing. Friction stacks
                // with acceleration from the opposite key: with x at 0.5, A held and deltaTime
                // 0.02, acceleration brings it to 0.26 and friction to 0.18.
                if (moveImpulse.x <= 0.0f && moveAxis.x > 0.0f)
                {
                    moveAxis.x = Mathf.Clamp(moveAxis.x - impulseFriction * deltaTime, 0.0f, moveAxis.x);
                }

                if (moveImpulse.x >= 0.0f && moveAxis.x < 0.0f)
                {
                    moveAxis.x = Mathf.Clamp(moveAxis.x + impulseFriction * deltaTime, moveAxis.x, 0.0f);
                }

                if (moveImpulse.y <= 0.0f && moveAxis.y > 0.0f)
                {
                    moveAxis.y = Mathf.Clamp(moveAxis.y - impulseFriction * deltaTime, 0.0f, moveAxis.y);
                }

                if (moveImpulse.y >= 0.0f && moveAxis.y < 0.0f)
                {
                    moveAxis.y = Mathf.Clamp(moveAxis.y + impulseFriction * deltaTime, moveAxis.y, 0.0f);
                }
            }

            /// <summary>
            /// Resets both snapshots and the look and impulse values, but leaves moveAxis as it is.
            /// Both snapshots must already exist.
            /// </summary>
            public static void ClearInput()
            {
                previousState.Clear();
                currentState.Clear();

                lookAxis.x = 0.0f;
                lookAxis.y = 0.0f;
                moveImpulse.x = 0.0f;
                moveImpulse.y = 0.0f;
            }

            /// <summary>
            /// Builds both snapshots anew from the list, so every button object is new and indices
            /// match the list again.
            /// </summary>
            public void RefreshInputStates()
            {
                currentState = new InputState(keybinds);
                previousState = new InputState(keybinds);
            }

            /// <summary>
            /// Marks the current button so that press queries skip it until OnUpdate sees a new
            /// press edge; releases are still reported. Unbound actions are ignored.
            /// </summary>
            public static void SetWaitForRelease(InputActions action, bool value)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton currentInput = currentState.GetButton(inputKeybind);
                    currentInput.WaitForRelease = value;
                }
            }

            /// <summary>
            /// Unbound actions read 0, the same as an input at rest.
            /// </summary>
            public static float GetAxis(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton currentInput = currentState.GetButton(inputKeybind);
                    return currentInput.ButtonValue;
                }

                return 0.0f;
            }

            /// <summary>
            /// Get the current input button state for the specified action
            /// </summary>
            /// <param name="action">The action to evaluate for</param>
            /// <returns>The current input button state</returns>
            public static InputButton GetButtonState(InputActions action)
            {
                // Returns null, not InputButton.None, when the action has no valid binding, so
                // callers must check for null.
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    return currentState.GetButton(inputKeybind);
                }

                return null;
            }

            /// <summary>
            /// Gets the current button state and the last button state and assigns the states and changes (deltas) to the returned InputButtonDelta struct
            /// </summary>
            /// <param name="action">The button action</param>
            /// <returns>An input button delta struct value with the correct state and delta flags</returns>
            public static InputButtonDelta GetButtonDelta(InputActions action)
            {
                // An unbound action yields this default value, with no flags and zero times.
                InputButtonDelta state = new InputButtonDelta();

                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    InputButton inputPrevious = previousState.GetButton(inputKeybind);

                    state.waitForRelease = inputCurrent.WaitForRelease;

                    // While a wait is active, the pressed flags and press time are withheld. A
                    // release is still flagged below, so letting go of a waited key is still seen.
                    if (!state.waitForRelease)
                    {
                        if (inputCurrent.IsPressed)
                        {
                            state.pressFlags |= InputPressFlags.IsPressed;
                        }

                        if (inputCurrent.IsPressed && !inputPrevious.IsPressed)
                        {
                            state.pressFlags |= InputPressFlags.WasPressed;
                        }
                    }

                    if (!inputCurrent.IsPressed && inputPrevious.IsPressed)
                    {
                        state.pressFlags |= InputPressFlags.WasReleased;
                    }

                    state.timePressed = !inputCurrent.WaitForRelease ? inputCurrent.TimePressed : 0.0f;
                    state.timeReleased = inputCurrent.TimeReleased;
                }

                return state;
            }

            /// <summary>
            /// Check if input is active based on the input parameters
            /// </summary>
            /// <param name="inputParams">Input parameters type struct</param>
            public static bool IsActive(InputParams inputParams)
            {
                InputActions action = inputParams.action;
                InputActivateTypes inputType = inputParams.inputType;
                // The hold flag overrides minTime. InputParams built with the Hold type always
                // test against 0.3 seconds, even when the four- or six-argument constructor was
                // given another minTime.
                float minTime = inputParams.inputHoldTime ? inputHoldTime : inputParams.minTime;
                float maxTime = inputParams.maxTime;
                float minValue = inputParams.minValue;
                float maxValue = inputParams.maxValue;

                float inputTime = 0.0f;
                float inputAxis = 0.0f;

                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    InputButton inputPrevious;

                    switch (inputType)
                    {
                        case InputActivateTypes.Axis:
                            {
                                inputAxis = inputCurrent.ButtonValue;
                                // && binds tighter than ||, so each bound applies only when it is
                                // above zero, and a bound of 0 disables that side. With minValue
                                // 0.5, a value of 0.3 fails; with both bounds at 0, the check
                                // passes even at rest.
                                if (minValue > 0.0f && inputAxis < minValue || maxValue > 0.0f && inputAxis > maxValue)
                                {
                                    return false;
                                }

                                return true;
                            }
                        // Press and Hold share one path; which behaviour applies depends only on
                        // minTime.
                        case InputActivateTypes.Press:
                        case InputActivateTypes.Hold:
                            {
                                if (inputCurrent.WaitForRelease)
                                {
                                    return false;
                                }

                                // Timed case: passes on every frame the press time is strictly
                                // above minTime and, when maxTime is set, strictly below it, so it
                                // is a lasting condition rather than a one-frame edge. At
                                // deltaTime 0.04 with minTime 0.3, the 8th held frame (0.32) is
                                // the first to pass.
                                if (minTime > 0.0f)
                                {
                                    inputTime = inputCurrent.HasBeenPressed ? inputCurrent.TimePressed : 0.0f;
                                    if (inputTime <= minTime || maxTime > 0.0f && inputTime >= maxTime)
                                    {
                                        return false;
                                    }
                                    return true;
                                }

                                // Untimed case: true only on the frame the input goes from up to
                                // down.
                                inputPrevious = previousState.GetButton(inputKeybind);

                                return inputCurrent.IsPressed && !inputPrevious.IsPressed;
                            }
                        case InputActivateTypes.Release:
                            {
                                // A never-pressed input cannot count as released, even on the
                                // first frames.
                                if (!inputCurrent.HasBeenPressed)
                                {
                                    return false;
                                }

                                if (minTime > 0.0f)
                                {
                                    // Same window test, on the release timer. With minTime 0.5, it
                                    // passes once the input has been up for more than half a
                                    // second, and keeps passing until the input is pressed again
                                    // or maxTime is reached.
                                    inputTime = inputCurrent.TimeReleased;
                                    if (inputTime <= minTime || maxTime > 0.0f && inputTime >= maxTime)
                                    {
                                        return false;
                                    }

                                    return true;
                                }

                                inputPrevious = previousState.GetButton(inputKeybind);
                                return !inputCurrent.IsPressed && inputPrevious.IsPressed;
                            }
                    }
                }
                // Unbound actions and unmatched types fall through to false.
                return false;
            }

            /// <summary>
            /// Ignores waits, so a key held under SetWaitForRelease still reads as pressed here,
            /// and keyboard movement keeps going.
            /// </summary>
            public static bool IsPressed(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                return inputKeybind.IsValid && currentState.GetButton(inputKeybind).IsPressed;
            }

            /// <summary>
            /// Edge query that honours a wait; false for unbound actions.
            /// </summary>
            public static bool WasPressed(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    if (inputCurrent.WaitForRelease)
                    {
                        return false;
                    }

                    InputButton inputPrevious = previousState.GetButton(inputKeybind);
                    return !inputPrevious.IsPressed && inputCurrent.IsPressed;
                }

                return false;
            }

            /// <summary>
            /// Reports the release edge whether or not a wait is set.
            /// </summary>
            public static bool WasReleased(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    InputButton inputPrevious = previousState.GetButton(inputKeybind);

                    return inputPrevious.IsPressed && !inputCurrent.IsPressed;
                }

                return false;
            }

            /// <summary>
            /// Seconds held so far: 0 while waiting, before the first press, and once released.
            /// </summary>
            public static float TimePressed(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    if (inputCurrent.WaitForRelease)
                    {
                        return 0.0f;
                    }

                    if (!inputCurrent.HasBeenPressed)
                    {
                        return 0.0f;
                    }

                    return inputCurrent.TimePressed;
                }

                return 0.0f;
            }

            /// <summary>
            /// Seconds since the last release: 0 before the first press and while held.
            /// </summary>
            public static float TimeReleased(InputActions action)
            {
                InputKeybind inputKeybind = GetKeybind(action);
                if (inputKeybind.IsValid)
                {
                    InputButton inputCurrent = currentState.GetButton(inputKeybind);
                    if (!inputCurrent.HasBeenPressed)
                    {
                        return 0.0f;
                    }

                    return inputCurrent.TimeReleased;
                }

                return 0.0f;
            }

            /// <summary>
            /// Stores one entry per bound input in list order, paired with its forward-map action.
            /// With no bindings the stored array is left as it was, but settings are saved anyway.
            /// </summary>
            private void SaveKeybinds()
            {
                if (keybindDict.Count > 0)
                {
                    settingsManager.Keybinds = new InputKeybindData[keybinds.Count];
                    for (int i = 0; i < keybinds.Count; i++)
                    {
                        settingsManager.Keybinds[i] = new InputKeybindData(keybinds[i], keybindDict[keybinds[i]]);
                    }
                }

                settingsManager.SaveSettings();
            }

            /// <summary>
            /// Static, so it reads settings through GameManager rather than the instance field.
            /// Each entry goes through SetKeybind, so a None action is skipped and later entries
            /// for the same action take over the reverse map. Both snapshots are rebuilt even when
            /// nothing was stored.
            /// </summary>
            private static void LoadKeybinds()
            {
                InputKeybindData[] data = GameManager.SettingsManager.Keybinds;
                if (data.Length > 0)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        SetKeybind(data[i].bind, data[i].action);
                    }
                }

                previousState = new InputState(keybinds);
                currentState = new InputState(keybinds);
            }

            /// <summary>
            /// Console and escape keys, rebound on every reload. Start, SetGamepadMode and
            /// SetDefaultKeybinds all call this first, so these keys exist in both modes.
            /// </summary>
            private static void SetFixedKeybinds()
            {
                SetKeybind(KeyCode.Escape, InputActions.Escape);
                SetKeybind(KeyCode.BackQuote, InputActions.Console);
                SetKeybind(KeyCode.UpArrow, InputActions.ConsoleUp);
                SetKeybind(KeyCode.DownArrow, InputActions.ConsoleDown);
                SetKeybind(KeyCode.Return, InputActions.ConsoleSubmit);
            }

            /// <summary>
            /// Fills defaults only for actions with no input yet, then rebuilds the snapshots.
            /// SetFixedKeybinds always runs before this, so Escape is already taken and the gamepad
            /// Start mapping here never applies.
            /// </summary>
            private static void TestKeybinds()
            {
                if (usingGamepad)
                {
                    TestSetKeybind(GamepadCode.Start, InputActions.Escape);

                    TestSetKeybind(GamepadCode.LeftBumper, InputActions.LeanLeft);
                    TestSetKeybind(GamepadCode.RightBumper, InputActions.LeanRight);
                    TestSetKeybind(GamepadCode.Button_3, InputActions.Jump);
                    TestSetKeybind(GamepadCode.LeftTrigger, InputActions.Sneak);
                    TestSetKeybind(GamepadCode.RightStick, InputActions.Crouch);
                    TestSetKeybind(GamepadCode.Button_0, InputActions.Interact);

                    TestSetKeybind(GamepadCode.RightTrigger, InputActions.PrimaryFire);

                    TestSetKeybind(GamepadCode.Button_2, InputActions.ReloadWeapon);
                    TestSetKeybind(GamepadCode.Button_1, InputActions.HolsterWeapon);

                    TestSetKeybind(GamepadCode.Back, InputActions.Inventory);
                    TestSetKeybind(GamepadCode.LeftStick, InputActions.Lantern);
                }
                else
                {
                    TestSetKeybind(MouseCode.Mouse, InputActions.MoveCamera);
                    TestSetKeybind(KeyCode.W, InputActions.MoveForward);
                    TestSetKeybind(KeyCode.S, InputActions.MoveBackward);
                    TestSetKeybind(KeyCode.A, InputActions.MoveLeft);
                    TestSetKeybind(KeyCode.D, InputActions.MoveRight);

                    TestSetKeybind(KeyCode.Q, InputActions.LeanLeft);
                    TestSetKeybind(KeyCode.E, InputActions.LeanRight);
                    TestSetKeybind(KeyCode.Home, InputActions.CenterView);

                    TestSetKeybind(KeyCode.LeftShift, InputActions.Sneak);
                    TestSetKeybind(KeyCode.Space, InputActions.Jump);
                    TestSetKeybind(KeyCode.LeftControl, InputActions.Crouch);
                    TestSetKeybind(KeyCode.F, InputActions.Interact);

                    TestSetKeybind(KeyCode.Tab, InputActions.Inventory);
                    TestSetKeybind(KeyCode.J, InputActions.Journal);
                    TestSetKeybind(KeyCode.V, InputActions.Lantern);
                    TestSetKeybind(KeyCode.Z, InputActions.Zoom);

                    TestSetKeybind(MouseCode.WheelUp, InputActions.NextWeapon);
                    TestSetKeybind(MouseCode.WheelDown, InputActions.PreviousWeapon);
                    TestSetKeybind(KeyCode.X, InputActions.LastWeapon);
                    TestSetKeybind(KeyCode.H, InputActions.HolsterWeapon);
                    TestSetKeybind(KeyCode.R, InputActions.ReloadWeapon);
                    TestSetKeybind(KeyCode.C, InputActions.ChangeAmmoType);
                    TestSetKeybind(MouseCode.Button_0, InputActions.PrimaryFire);
                    TestSetKeybind(MouseCode.Button_1, InputActions.AlternateFire);


                    TestSetKeybind(KeyCode.Alpha0, InputActions.Weapon0);
                    TestSetKeybind(KeyCode.Alpha1, InputActions.Weapon1);
                    TestSetKeybind(KeyCode.Alpha2, InputActions.Weapon2);
                    TestSetKeybind(KeyCode.Alpha3, InputActions.Weapon3);
                    TestSetKeybind(KeyCode.Alpha4, InputActions.Weapon4);
                    TestSetKeybind(KeyCode.Alpha5, InputActions.Weapon5);
                    TestSetKeybind(KeyCode.Alpha6, InputActions.Weapon6);
                    TestSetKeybind(KeyCode.Alpha7, InputActions.Weapon7);
                    TestSetKeybind(KeyCode.Alpha8, InputActions.Weapon8);
                    TestSetKeybind(KeyCode.Alpha9, InputActions.Weapon9);

                    TestSetKeybind(KeyCode.F12, InputActions.Screenshot);
                    TestSetKeybind(KeyCode.F6, InputActions.Quicksave);
                    TestSetKeybind(KeyCode.F9, InputActions.Quickload);
                    TestSetKeybind(KeyCode.M, InputActions.Map);
                }

                previousState = new InputState(keybinds);
                currentState = new InputState(keybinds);
            }

            /// <summary>
            /// Discards every binding, then binds fixed keys and the current mode's defaults with
            /// SetKeybind, which overwrites instead of skipping. On gamepad, Escape keeps the
            /// Escape key in the forward map while the reverse map points at Start, so Escape
            /// queries read the Start button. The keyboard set also binds the left and right arrows
            /// to turning.
            /// </summary>
            public static void SetDefaultKeybinds()
            {
                keybindDict.Clear();
                keybindActionDict.Clear();
                keybinds.Clear();

                SetFixedKeybinds();

                if (usingGamepad)
                {
                    SetKeybind(GamepadCode.Start, InputActions.Escape);

                    SetKeybind(GamepadCode.LeftBumper, InputActions.LeanLeft);
                    SetKeybind(GamepadCode.RightBumper, InputActions.LeanRight);
                    SetKeybind(GamepadCode.Button_3, InputActions.Jump);
                    SetKeybind(GamepadCode.LeftTrigger, InputActions.Sneak);
                    SetKeybind(GamepadCode.RightStick, InputActions.Crouch);
                    SetKeybind(GamepadCode.Button_0, InputActions.Interact);

                    SetKeybind(GamepadCode.RightTrigger, InputActions.PrimaryFire);

                    SetKeybind(GamepadCode.Button_2, InputActions.ReloadWeapon);
                    SetKeybind(GamepadCode.Button_1, InputActions.HolsterWeapon);

                    SetKeybind(GamepadCode.Back, InputActions.Inventory);
                    SetKeybind(GamepadCode.LeftStick, InputActions.Lantern);
                }
                else
                {
                    SetKeybind(MouseCode.Mouse, InputActions.MoveCamera);
                    SetKeybind(KeyCode.W, InputActions.MoveForward);
                    SetKeybind(KeyCode.S, InputActions.MoveBackward);
                    SetKeybind(KeyCode.A, InputActions.MoveLeft);
                    SetKeybind(KeyCode.D, InputActions.MoveRight);

                    SetKeybind(KeyCode.LeftArrow, InputActions.TurnLeft);
                    SetKeybind(KeyCode.RightArrow, InputActions.TurnRight);
                    SetKeybind(KeyCode.Q, InputActions.LeanLeft);
                    SetKeybind(KeyCode.E, InputActions.LeanRight);
                    SetKeybind(KeyCode.Home, InputActions.CenterView);

                    SetKeybind(KeyCode.LeftShift, InputActions.Sneak);
                    SetKeybind(KeyCode.Space, InputActions.Jump);
                    SetKeybind(KeyCode.LeftControl, InputActions.Crouch);
                    SetKeybind(KeyCode.F, InputActions.Interact);

                    SetKeybind(KeyCode.Tab, InputActions.Inventory);
                    SetKeybind(KeyCode.J, InputActions.Journal);
                    SetKeybind(KeyCode.V, InputActions.Lantern);
                    SetKeybind(KeyCode.Z, InputActions.Zoom);

                    SetKeybind(MouseCode.WheelUp, InputActions.NextWeapon);
                    SetKeybind(MouseCode.WheelDown, InputActions.PreviousWeapon);
                    SetKeybind(KeyCode.X, InputActions.LastWeapon);
                    SetKeybind(KeyCode.H, InputActions.HolsterWeapon);
                    SetKeybind(KeyCode.R, InputActions.ReloadWeapon);
                    SetKeybind(KeyCode.C, InputActions.ChangeAmmoType);
                    SetKeybind(MouseCode.Button_0, InputActions.PrimaryFire);
                    SetKeybind(MouseCode.Button_1, InputActions.AlternateFire);


                    SetKeybind(KeyCode.Alpha0, InputActions.Weapon0);
                    SetKeybind(KeyCode.Alpha1, InputActions.Weapon1);
                    SetKeybind(KeyCode.Alpha2, InputActions.Weapon2);
                    SetKeybind(KeyCode.Alpha3, InputActions.Weapon3);
                    SetKeybind(KeyCode.Alpha4, InputActions.Weapon4);
                    SetKeybind(KeyCode.Alpha5, InputActions.Weapon5);
                    SetKeybind(KeyCode.Alpha6, InputActions.Weapon6);
                    SetKeybind(KeyCode.Alpha7, InputActions.Weapon7);
                    SetKeybind(KeyCode.Alpha8, InputActions.Weapon8);
                    SetKeybind(KeyCode.Alpha9, InputActions.Weapon9);

                    SetKeybind(KeyCode.F12, InputActions.Screenshot);
                    SetKeybind(KeyCode.F6, InputActions.Quicksave);
                    SetKeybind(KeyCode.F9, InputActions.Quickload);
                    SetKeybind(KeyCode.M, InputActions.Map);
                }

                previousState = new InputState(keybinds);
                currentState = new InputState(keybinds);
            }

            /// <summary>
            /// Empties the list and both maps but leaves the snapshots untouched. Callers rebuild
            /// them afterwards, as SetGamepadMode does through TestKeybinds.
            /// </summary>
            public static void ClearKeybinds()
            {
                keybindDict.Clear();
                keybindActionDict.Clear();
                keybinds.Clear();
            }

            /// <summary>
            /// Forward-map lookup; an empty list or an unbound input gives None.
            /// </summary>
            public InputActions FindKeybindAction(InputKeybind keybind)
            {
                if (keybinds.Count == 0)
                {
                    return InputActions.None;
                }

                if (keybindDict.TryGetValue(keybind, out InputActions action))
                {
                    return action;
                }

                return InputActions.None;
            }

            /// <summary>
            /// Every query goes through here; an empty list or an unbound action yields
            /// InputKeybind.None.
            /// </summary>
            public static InputKeybind GetKeybind(InputActions action)
            {
                if (keybinds.Count == 0)
                {
                    return InputKeybind.None;
                }

                if (keybindActionDict.TryGetValue(action, out InputKeybind keybind))
                {
                    return keybind;
                }
                return InputKeybind.None;
            }

            /// <summary>
            /// Text ids are resolved by InputStrings, and ids it cannot match are ignored.
            /// </summary>
            public static void SetKeybind(string id, InputActions action)
            {
                InputKeybind keybind = InputStrings.FindKeybind(id);
                if (keybind != InputKeybind.None)
                {
                    SetKeybind(keybind, action);
                }
            }

            public static void SetKeybind(KeyCode keyCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(keyCode);
                SetKeybind(keybind, action);
            }

            public static void SetKeybind(MouseCode mouseCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(mouseCode);
                SetKeybind(keybind, action);
            }

            public static void SetKeybind(GamepadCode gamepadCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(gamepadCode);
                SetKeybind(keybind, action);
            }

            /// <summary>
            /// None actions are ignored. The list only gains inputs it lacks, so rebinding an input
            /// keeps its position and snapshot index. An input taken from another action leaves
            /// that action's reverse entry still pointing at it. Snapshots are not rebuilt here.
            /// </summary>
            public static void SetKeybind(InputKeybind keybind, InputActions action)
            {
                if (action != InputActions.None)
                {
                    if (!keybinds.Contains(keybind))
                    {
                        keybinds.Add(keybind);
                    }

                    keybindDict[keybind] = action;
                    keybindActionDict[action] = keybind;
                }
            }

            private static void TestSetKeybind(KeyCode keyCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(keyCode);
                TestSetKeybind(keybind, action);
            }

            private static void TestSetKeybind(MouseCode mouseCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(mouseCode);
                TestSetKeybind(keybind, action);
            }

            private static void TestSetKeybind(GamepadCode gamepadCode, InputActions action)
            {
                InputKeybind keybind = new InputKeybind(gamepadCode);
                TestSetKeybind(keybind, action);
            }

            /// <summary>
            /// Skips the action if any input maps to it in the forward map, even one the reverse
            /// map no longer points to.
            /// </summary>
            private static void TestSetKeybind(InputKeybind keybind, InputActions action)
            {
                if (!keybindDict.ContainsValue(action))
                {
                    SetKeybind(keybind, action);
                }
            }

            private void ClearKeybind(KeyCode code)
            {
                InputKeybind keybind = new InputKeybind(code);
                ClearKeybind(keybind);
            }

            private void ClearKeybind(GamepadCode code)
            {
                InputKeybind keybind = new InputKeybind(code);
                ClearKeybind(keybind);
            }

            /// <summary>
            /// Finds the input through the reverse map, so only the action's latest input is
            /// removed.
            /// </summary>
            public void ClearKeybind(InputActions action)
            {
                InputKeybind keybind = GetKeybind(action);
                if (keybind.IsValid)
                {
                    ClearKeybind(keybind);
                }
            }

            public void ClearKeybind(InputKeybind keybind)
            {
                // The reverse entry is removed when it points at this key, and the states are
                // rebuilt so their indices match the updated keybinds list.
                if (keybindDict.ContainsKey(keybind))
                {
                    InputActions boundAction = keybindDict[keybind];
                    if (keybindActionDict.TryGetValue(boundAction, out InputKeybind boundKeybind) && boundKeybind == keybind)
                    {
                        keybindActionDict.Remove(boundAction);
                    }
                    keybindDict.Remove(keybind);
                    keybinds.Remove(keybind);
                    RefreshInputStates();
                }
            }
        }

        /// <summary>
        /// Arguments for IsActive. A zero minTime, maxTime, minValue or maxValue turns that bound
        /// off, and inputHoldTime makes IsActive use InputManager.inputHoldTime as the minimum.
        /// </summary>
        [System.Serializable]
        public struct InputParams
        {
            public InputActions action;
            public InputActivateTypes inputType;
            public bool inputHoldTime;
            public float minTime;
            public float maxTime;
            public float minValue;
            public float maxValue;

            /// <summary>
            /// Untimed press: IsActive is true only on the frame the input goes down.
            /// </summary>
            public InputParams(InputActions action)
            {
                this.action = action;
                inputType = InputActivateTypes.Press;
                inputHoldTime = false;
                minTime = 0.0f;
                maxTime = 0.0f;
                minValue = 0.0f;
                maxValue = 0.0f;
            }

            /// <summary>
            /// Hold gets the 0.3-second minimum and the hold flag; other types get no time bound.
            /// </summary>
            public InputParams(InputActions action, InputActivateTypes inputType)
            {
                this.action = action;
                this.inputType = inputType;
                inputHoldTime = inputType == InputActivateTypes.Hold;
                minTime = inputType == InputActivateTypes.Hold ? InputManager.inputHoldTime : 0.0f;
                maxTime = 0.0f;
                minValue = 0.0f;
                maxValue = 0.0f;
            }

            /// <summary>
            /// For Hold the flag is set, so IsActive uses 0.3 seconds and the passed minTime has no
            /// effect; other types use minTime as given.
            /// </summary>
            public InputParams(InputActions action, InputActivateTypes inputType, float minTime, float maxTime)
            {
                this.action = action;
                this.inputType = inputType;
                this.minTime = minTime;
                this.maxTime = maxTime;
                inputHoldTime = inputType == InputActivateTypes.Hold;
                minValue = 0.0f;
                maxValue = 0.0f;
            }

            public InputParams(InputActions action, InputActivateTypes inputType, float minTime, float maxTime, float minValue, float maxValue)
            {
                this.action = action;
                this.inputType = inputType;
                this.minTime = minTime;
                this.maxTime = maxTime;
                inputHoldTime = inputType == InputActivateTypes.Hold;
                this.minValue = minValue;
                this.maxValue = maxValue;
            }
        }

        /// <summary>
        /// Holds one InputButton per bound input, in the order of the list given to the
        /// constructor, so index i matches keybinds[i] only until that list changes.
        /// </summary>
        public class InputState
        {
            // Since we need to access the state of buttons by index, we're just going to use a list for this
            private List<InputButton> buttons;

            public InputState(List<InputKeybind> keybinds)
            {
                buttons = new List<InputButton>();
                for (int i = 0; i < keybinds.Count; i++)
                {
                    buttons.Add(new InputButton(keybinds[i]));
                }
            }

            /// <summary>
            /// Index access used by OnUpdate's loops; an index past the end throws, as List does.
            /// </summary>
            public InputButton this[int index]
            {
                get { return buttons[index]; }
                set { buttons[index] = value; }
            }

            public int Count { get { return buttons.Count; } }

            /// <summary>
            /// Linear search by input. Returns InputButton.None when no button here matches, for
            /// instance for an input added to the list after this snapshot was built.
            /// </summary>
            public InputButton GetButton(InputKeybind keybind)
            {
                if (buttons.Count > 0)
                {
                    for (int i = 0; i < buttons.Count; i++)
                    {
                        if (buttons[i].keybind == keybind)
                        {
                            return buttons[i];
                        }
                    }
                }

                return InputButton.None;
            }

            /// <summary>
            /// Clears each button in place; the list keeps its length and order.
            /// </summary>
            public void Clear()
            {
                if (buttons.Count > 0)
                {
                    for (int i = 0; i < buttons.Count; i++)
                    {
                        buttons[i].Clear();
                    }
                }
            }
        }
    }
}
