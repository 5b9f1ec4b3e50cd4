/*
 * Rebinding menu with one button per action in KeybindOrder. Start builds the buttons. AssignBind
 * opens the prompt and runs WaitForKeyPress, which waits for the next input and cancels on Escape.
 * Otherwise it builds a keybind from the scroll wheel, then the keyboard, then the mouse buttons.
 * If that input already belongs to another listed action, the two actions swap bindings; otherwise
 * the rebound action's old binding is cleared. hasChanged records edits so that closing the menu
 * refreshes input states.
 */
using System.Collections;
using System.Collections.Generic;
using Elnevel.Input;
using Elnevel.Languages;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI {
    public class InputMappingMenu : MenuWindow {
        #region GLOBAL_VARIABLES
        public ScrollRect scrollRect;
        public Transform keybindParent;
        public KeybindButton keybindPrefab;
        public GameObject bindPromptPopUp;
        public TextMeshProUGUI bindPrompt;
        #endregion
        #region PRIVATE_VARIABLES
        /// <summary>
        /// Localization ids for the prompt, reset and bound messages.
        /// </summary>
        private const string bindPromptID = "BINDINGS_PROMPT";
        private const string bindResetID = "BINDINGS_RESET";
        private const string bindID = "BINDINGS_BIND";
        /// <summary>
        /// Buttons are created in this order under keybindParent, so this sets the list order. Only
        /// these actions get buttonDict entries, so only they take part in swaps.
        /// </summary>
        private readonly InputActions[] KeybindOrder = new InputActions[] {
                    InputActions.MoveForward,       InputActions.MoveBackward,      InputActions.MoveLeft,
            InputActions.MoveRight,     InputActions.LeanLeft,
            InputActions.LeanRight,       InputActions.Jump,          InputActions.Crouch,
            InputActions.Sneak,        InputActions.Interact,      InputActions.Inventory,
            InputActions.Journal,       InputActions.Map,           InputActions.Lantern,
            InputActions.Zoom,          InputActions.NextWeapon,    InputActions.PreviousWeapon,
            InputActions.LastWeapon,    InputActions.HolsterWeapon,     InputActions.ReloadWeapon,
            InputActions.ChangeAmmoType,  InputActions.PrimaryFire,        InputActions.AlternateFire,
            InputActions.Weapon0,         InputActions.Weapon1,           InputActions.Weapon2,
            InputActions.Weapon3,         InputActions.Weapon4,           InputActions.Weapon5,
            InputActions.Weapon6,         InputActions.Weapon7,           InputActions.Weapon8,
            InputActions.Weapon9,         InputActions.Screenshot,        InputActions.Quicksave,
            InputActions.Quickload
                                                                            };
        /// <summary>
        /// Checked in this order after the keyboard; the first button with input wins.
        /// </summary>
        private readonly MouseCode[] MouseBinds = new MouseCode[] { MouseCode.Button_0, MouseCode.Button_1, MouseCode.Button_2, MouseCode.Button_3, MouseCode.Button_4, MouseCode.Button_5, MouseCode.Button_6, MouseCode.WheelUp, MouseCode.WheelDown };
        private bool initialized;
        private bool hasChanged;
        /// <summary>
        /// True while WaitForKeyPress is waiting. AssignBind and ResetDefaultBinds do nothing while
        /// it is set.
        /// </summary>
        private bool waitingForInput;
        private List<KeybindButton> buttonList;
        private Dictionary<InputActions, KeybindButton> buttonDict;
        #endregion
        #region REFERENCES
        private InputManager inputManager;
        private LanguageManager langManager;
        #endregion
        #region GETTERS
        public bool HasChanged => hasChanged;
        public bool WaitingForInput => waitingForInput;
        #endregion
        #region MONOBEHAVIOUR_METHODS
        protected override void Awake() {
            base.Awake();
            // Initialize can also run from RefreshText. The flag keeps it to one run so the button
            // list and map are not replaced.
            if( !initialized ) {
                Initialize();
            }
        }
        private void Initialize() {
            buttonList = new List<KeybindButton>();
            buttonDict = new Dictionary<InputActions, KeybindButton>();
            inputManager = GameManager.InputManager;
            langManager = GameManager.LanguageManager;
            initialized = true;
        }
        /// <summary>
        /// Runs after Awake, so buttonList and buttonDict already exist.
        /// </summary>
        private void Start() {
            // Generate bind elements
            for( int i = 0; i < KeybindOrder.Length; i++ ) {
                CreateBindButton( i, KeybindOrder[ i ] );
            }

            // Hide bind prompt
            bindPromptPopUp.SetActive( false );
        }
        #endregion

        #region PUBLIC_METHODS
        public override void OpenWindow() {
            base.OpenWindow();
            // Restores the scrolling and hidden prompt that WaitForKeyPress changes while it
            // waits.
            scrollRect.enabled = true;
            bindPromptPopUp.SetActive( false );
        }

        /// <summary>
        /// Refreshes the bind texts of all keybind buttons.
        /// </summary>
        public void RefreshText() {
            // Can run before Awake or Start; the list is empty until Start builds the buttons, so
            // nothing is refreshed then.
            if( !initialized ) {
                Initialize();
            }

            // Refresh bindings
            if( buttonList.Count > 0 ) {
                foreach( KeybindButton keybindMenuEntry in buttonList ) {
                    InputKeybind keybind = InputManager.GetKeybind( keybindMenuEntry.Action );
                    keybindMenuEntry.SetBindText( keybind.ToString() );
                }
            }
        }
        #endregion
        #region PRIVATE_FUNCTIONALITY
        /// <summary>
        /// Generates a button that maps individual actions to keybinds.
        /// </summary>
        private void CreateBindButton( int i, InputActions action ) {
            KeybindButton newBindButton = Instantiate( keybindPrefab, keybindParent, false );
            newBindButton.SetKeybind( action, InputManager.GetKeybind( action ) );
            buttonList.Add( newBindButton );
            // Dictionary.Add throws on a repeated key, so each action may appear only once in
            // KeybindOrder.
            buttonDict.Add( action, newBindButton );
        }
        /// <summary>
        /// Starts the binding process.  Sets bind prompt to the relevant info.
        /// </summary>
        public void AssignBind( KeybindButton button ) {
            // A second click while a bind is pending is ignored.
            if( !waitingForInput ) {
                bindPromptPopUp.SetActive( true );
                string bindPromptText = langManager.GetLocalizedContent( bindPromptID );
                bindPrompt.SetText( bindPromptText + " '" + button.ActionText + "'" );
                StartCoroutine( WaitForKeyPress( button ) );
                if( selectSound ) {
                    menuManager.PlaySound( selectSound );
                }
            }
        }
        public void ResetDefaultBinds() {
            if( waitingForInput ) {
                return;
            }
            // Restores default bindings, then rereads every button's text from InputManager.
            InputManager.SetDefaultKeybinds();
            RefreshText();
            string bindPromptText = langManager.GetLocalizedContent( bindResetID );
            bindPrompt.SetText( bindPromptText );
            if( selectSound ) {
                menuManager.PlaySound( selectSound );
            }
        }
        private IEnumerator WaitForKeyPress( KeybindButton button ) {
            scrollRect.StopMovement();
            scrollRect.enabled = false;

            // Waits 0.05 s of unscaled time first, so input from the frame that opened the prompt
            // has passed. WaitForSecondsRealtime still advances when Time.timeScale is 0.
            yield return new WaitForSecondsRealtime( 0.05f );
            // Ends on any key or mouse button press or any scroll. waitingForInput is set only
            // inside the loop, so it stays false if input is already present on the first check.
            while( !UnityEngine.Input.anyKeyDown && UnityEngine.Input.GetAxis( "Mouse Scrollwheel" ) == 0f ) {
                waitingForInput = true;
                yield return null;
            }
            waitingForInput = false;

            // Cancel binding
            if( InputManager.WasPressed( InputActions.Escape ) ) {
                scrollRect.enabled = true;
                bindPromptPopUp.SetActive( false );
                yield break;
            }
            // Create new keybind
            InputKeybind keybind = new InputKeybind();
            bool boundToAnything = false;
            // Check for scroll wheel input
            float scroll = UnityEngine.Input.GetAxis( "Mouse Scrollwheel" );
            // Scroll is checked first, so a scroll and a key press in the same frame bind the
            // wheel direction.
            if( scroll > 0f || scroll < 0f ) {
                keybind.mouseCode = scroll > 0f ? MouseCode.WheelUp : MouseCode.WheelDown;
                boundToAnything = true;
            }
            // Check for keyboard input
            if( !boundToAnything ) {
                // Scans every KeyCode in enum order and takes the first pressed. KeyCode also has
                // mouse button values, so a click GetKeyDown reports is bound here as a key.
                foreach( KeyCode keyCode in System.Enum.GetValues( typeof( KeyCode ) ) ) {
                    if( UnityEngine.Input.GetKeyDown( keyCode ) ) {
                        keybind.keyCode = keyCode;
                        boundToAnything = true;
                        break;
                    }
                }
            }
            // Check for mouse binds
            if( !boundToAnything ) {
                foreach( MouseCode mouseCode in MouseBinds ) {
                    // Fallback for mouse inputs reported through InputHelper rather than as a key
                    // press.
                    if( InputHelper.GetMouseInput( mouseCode ) > 0f ) {
                        keybind.mouseCode = mouseCode;
                        boundToAnything = true;
                        break;
                    }
                }
            }
            // Check to see if key was bound
            if( boundToAnything ) {

                // Get keybind of action being rebound
                InputActions prevKeybindActionToRebind = button.Action;
                InputKeybind prevKeybindToRebind = InputManager.GetKeybind( prevKeybindActionToRebind );

                // Get current action to which the new keybind is currently bound
                InputActions ogActionWithNewKeybind = inputManager.FindKeybindAction( keybind );

                // Check if the new keybind is bound to anything else
                if( ogActionWithNewKeybind != InputActions.None && buttonDict.ContainsKey( ogActionWithNewKeybind ) ) {
                    // Set keybind to action and update the button
                    InputManager.SetKeybind( prevKeybindToRebind, ogActionWithNewKeybind );
                    buttonDict[ ogActionWithNewKeybind ].SetBindText( prevKeybindToRebind.ToString() );
                } else {
                    // The target was unbound or not in this menu, so the rebound action's old
                    // binding is simply cleared.
                    inputManager.ClearKeybind( prevKeybindToRebind );
                }

                // Bind the new keybind
                InputManager.SetKeybind( keybind, prevKeybindActionToRebind );

                // Update the button
                button.SetBindText( keybind.ToString() );

                string bindPromptText = langManager.GetLocalizedContent( bindID );
                // Message reads: quoted action name, localized text, quoted new binding.
                bindPrompt.SetText( "'" + button.ActionText + "' " + bindPromptText + " '" + keybind.ToString() + "'" );
                if( selectSound ) {
                    menuManager.PlaySound( selectSound );
                }
                hasChanged = true;
                scrollRect.enabled = true;
                // Refreshes input states so the new binding takes effect at once.
                inputManager.RefreshInputStates();
                bindPromptPopUp.SetActive( false );
            }
        }
        public override void CloseWindow() {
            if( hasChanged ) {
                // Input states are refreshed on close only if a binding changed while this menu
                // existed.
                inputManager.RefreshInputStates();
            }
            bindPromptPopUp.SetActive( false );
            base.CloseWindow();
        }

        #endregion
    }
}
