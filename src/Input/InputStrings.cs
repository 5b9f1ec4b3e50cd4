/*
 * Converts between the text names of input actions and bindings and their enum values, and builds
 * display text for keybinds. Every conversion works by array position: an enum value cast to int
 * indexes the matching name array, and a name found at index i is cast back to that enum. This
 * only works while each array's order matches its enum. FindAction and FindKeybind parse names,
 * for example from saved settings or console input. GetRawKeybindName builds unlocalized text.
 * GetKeybindName builds "KEY_"-prefixed content IDs and resolves them through the LanguageManager.
 */
using System;
using Elnevel.Languages;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Elnevel.Input
{
    /// <summary>
    /// Static class for input related strings
    /// </summary>
    public static class InputStrings
    {
        /// <summary>
        /// Prefix for the localization content IDs built in GetKeybindName, such as "KEY_Shift" or
        /// "KEY_MOUSE0".
        /// </summary>
        private const string keyId = "KEY_";

        public const string ESCAPE = "Escape";
        public const string CONSOLE = "Console";
        public const string CONSOLE_UP = "ConsoleUp";
        public const string CONSOLE_DOWN = "ConsoleDown";
        public const string CONSOLE_SUBMIT = "ConsoleSubmit";
        public const string SCREENSHOT = "Screenshot";
        public const string QUICKSAVE = "Quicksave";
        public const string QUICKLOAD = "Quickload";
        public const string HORIZONTAL = "Horizontal";
        public const string VERTICAL = "Vertical";
        public const string MOVE_FORWARD = "MoveForward";
        public const string MOVE_BACKWARD = "MoveBackward";
        public const string MOVE_LEFT = "MoveLeft";
        public const string MOVE_RIGHT = "MoveRight";
        public const string MOVE_CAMERA = "MoveCamera";
        public const string LOOK_UP = "LookUp";
        public const string LOOK_DOWN = "LookDown";
        public const string TURN_LEFT = "TurnLeft";
        public const string TURN_RIGHT = "TurnRight";
        public const string LEAN_LEFT = "LeanLeft";
        public const string LEAN_RIGHT = "LeanRight";
        public const string CENTER_VIEW = "CenterView";
        public const string SNEAK = "Sneak";
        public const string JUMP = "Jump";
        public const string CROUCH = "Crouch";
        public const string INTERACT = "Interact";
        public const string INVENTORY = "Inventory";
        public const string JOURNAL = "Journal";
        public const string LANTERN = "Lantern";
        public const string ZOOM = "Zoom";
        public const string NEXT_WEAPON = "NextWeapon";
        public const string PREVIOUS_WEAPON = "PreviousWeapon";
        public const string LAST_WEAPON = "LastWeapon";
        public const string HOLSTER_WEAPON = "HolsterWeapon";
        public const string RELOAD_WEAPON = "ReloadWeapon";
        public const string CHANGE_AMMO_TYPE = "ChangeAmmoType";
        public const string PRIMARY_FIRE = "PrimaryFire";
        public const string ALTERNATE_FIRE = "AlternateFire";
        public const string WEAPON_0 = "Weapon0";
        public const string WEAPON_1 = "Weapon1";
        public const string WEAPON_2 = "Weapon2";
        public const string WEAPON_3 = "Weapon3";
        public const string WEAPON_4 = "Weapon4";
        public const string WEAPON_5 = "Weapon5";
        public const string WEAPON_6 = "Weapon6";
        public const string WEAPON_7 = "Weapon7";
        public const string WEAPON_8 = "Weapon8";
        public const string WEAPON_9 = "Weapon9";
        public const string MAP = "Map";

        /// <summary>
        /// First entry of the modifier, mouse and Windows gamepad arrays, so that index 0 of those
        /// enums maps to it. GetActionName and GetRawKeybindName also return it when there is no
        /// action or the keybind is invalid.
        /// </summary>
        public const string NONE = "None";

        /// <summary>
        /// These serve as display text in GetRawKeybindName and, without case change, as the suffix
        /// of modifier localization keys.
        /// </summary>
        public const string MODIFIER_SHIFT = "Shift";
        public const string MODIFIER_ALT = "Alt";
        public const string MODIFIER_CONTROL = "Control";

        public const string MOUSE = "Mouse";
        /// <summary>
        /// Mouse axis names contain spaces; GetKeybindName turns spaces into underscores before
        /// uppercasing, so "Mouse Scrollwheel" becomes the key "KEY_MOUSE_SCROLLWHEEL".
        /// </summary>
        public const string MOUSE_X = "Mouse X";
        public const string MOUSE_Y = "Mouse Y";
        public const string MOUSE_WHEEL_SCROLL = "Mouse Scrollwheel";
        public const string MOUSE_WHEEL_UP = "MouseWheelUp";
        public const string MOUSE_WHEEL_DOWN = "MouseWheelDown";
        public const string MOUSE_BUTTON_0 = "Mouse0";
        public const string MOUSE_BUTTON_1 = "Mouse1";
        public const string MOUSE_BUTTON_2 = "Mouse2";
        public const string MOUSE_BUTTON_3 = "Mouse3";
        public const string MOUSE_BUTTON_4 = "Mouse4";
        public const string MOUSE_BUTTON_5 = "Mouse5";
        public const string MOUSE_BUTTON_6 = "Mouse6";

        public const string WX_LEFT_STICK = "WXLeftStickButton";
        public const string WX_LEFT_STICK_X = "WXLeftStickX";
        public const string WX_LEFT_STICK_Y = "WXLeftStickY";
        public const string WX_RIGHT_STICK = "WXRightStickButton";
        public const string WX_RIGHT_STICK_X = "WXRightStickX";
        public const string WX_RIGHT_STICK_Y = "WXRightStickY";
        public const string WX_DPAD_X = "WXDPadX";
        public const string WX_DPAD_Y = "WXDPadY";
        public const string WX_BUTTON_0 = "WXButton0";
        public const string WX_BUTTON_1 = "WXButton1";
        public const string WX_BUTTON_2 = "WXButton2";
        public const string WX_BUTTON_3 = "WXButton3";
        public const string WX_BACK = "WXBack";
        public const string WX_START = "WXStart";
        public const string WX_LEFT_BUMPER = "WXLeftBumper";
        public const string WX_LEFT_TRIGGER = "WXLeftTrigger";
        public const string WX_RIGHT_BUMPER = "WXRightBumper";
        public const string WX_RIGHT_TRIGGER = "WXRightTrigger";

        public const string MX_LEFT_STICK = "MXLeftStickButton";
        public const string MX_LEFT_STICK_X = "MXLeftStickX";
        public const string MX_LEFT_STICK_Y = "MXLeftStickY";
        public const string MX_RIGHT_STICK = "MXRightStickButton";
        public const string MX_RIGHT_STICK_X = "MXRightStickX";
        public const string MX_RIGHT_STICK_Y = "MXRightStickY";
        public const string MX_DPAD_X = "MXDPadX";
        public const string MX_DPAD_Y = "MXDPadY";
        public const string MX_BUTTON_0 = "MXButton0";
        public const string MX_BUTTON_1 = "MXButton1";
        public const string MX_BUTTON_2 = "MXButton2";
        public const string MX_BUTTON_3 = "MXButton3";
        public const string MX_BACK = "MXBack";
        public const string MX_START = "MXStart";
        public const string MX_LEFT_BUMPER = "MXLeftBumper";
        public const string MX_LEFT_TRIGGER = "MXLeftTrigger";
        public const string MX_RIGHT_BUMPER = "MXRightBumper";
        public const string MX_RIGHT_TRIGGER = "MXRightTrigger";

        /// <summary>
        /// Comparison used to match strings
        /// </summary>
        static StringComparison nameComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// The position of each name is its InputActions value: FindAction returns (InputActions)i
        /// for a match and GetActionName indexes this array with (int)action. Inserting or
        /// reordering entries changes which action every name maps to.
        /// </summary>
        public static string[] ACTION_NAMES = { ESCAPE, CONSOLE, CONSOLE_UP, CONSOLE_DOWN, CONSOLE_SUBMIT, MOVE_CAMERA, MOVE_FORWARD, MOVE_BACKWARD, MOVE_LEFT, MOVE_RIGHT, LOOK_UP, LOOK_DOWN, 
                                                               TURN_LEFT, TURN_RIGHT, LEAN_LEFT, LEAN_RIGHT, CENTER_VIEW, SNEAK, JUMP, CROUCH, INTERACT, INVENTORY, JOURNAL, 
                                                               LANTERN, ZOOM, NEXT_WEAPON, PREVIOUS_WEAPON, LAST_WEAPON, HOLSTER_WEAPON, RELOAD_WEAPON, CHANGE_AMMO_TYPE, PRIMARY_FIRE, 
                                                               ALTERNATE_FIRE, WEAPON_0, WEAPON_1, WEAPON_2, WEAPON_3, WEAPON_4, WEAPON_5, WEAPON_6, WEAPON_7, WEAPON_8, WEAPON_9, 
                                                               SCREENSHOT, QUICKSAVE, QUICKLOAD, MAP };

        /// <summary>
        /// Indexed by (int)KeyModifiers, so the order must follow that enum, with NONE at index 0.
        /// </summary>
        public static string[] KEY_MODIFIER_NAMES = { NONE, MODIFIER_SHIFT, MODIFIER_ALT, MODIFIER_CONTROL };

        /// <summary>
        /// Indexed by (int)MouseCode in both directions, with NONE at index 0. FindKeybind searches
        /// this array before any other, so a name listed here always resolves to a mouse code.
        /// </summary>
        public static string[] MOUSE_NAMES = { NONE, MOUSE, MOUSE_X, MOUSE_Y, MOUSE_WHEEL_SCROLL, MOUSE_WHEEL_UP, MOUSE_WHEEL_DOWN, MOUSE_BUTTON_0, MOUSE_BUTTON_1, MOUSE_BUTTON_2, 
                                               MOUSE_BUTTON_3, MOUSE_BUTTON_4, MOUSE_BUTTON_5, 
                                               MOUSE_BUTTON_6 };

        /// <summary>
        /// Indexed by (int)GamepadCode. Both display methods read gamepad names from this array
        /// only.
        /// </summary>
        public static string[] GAMEPAD_WINDOWS_NAMES = { NONE, WX_LEFT_STICK, WX_LEFT_STICK_X, WX_LEFT_STICK_Y, WX_RIGHT_STICK, WX_RIGHT_STICK_X, WX_RIGHT_STICK_Y, 
                                                         WX_DPAD_X, WX_DPAD_Y, WX_BUTTON_0, WX_BUTTON_1, WX_BUTTON_2, WX_BUTTON_3, WX_BACK, WX_START, 
                                                         WX_LEFT_BUMPER, WX_LEFT_TRIGGER, WX_RIGHT_BUMPER, WX_RIGHT_TRIGGER };

        public static string[] GAMEPAD_OSX_NAMES = { MX_LEFT_STICK, MX_LEFT_STICK_X, MX_LEFT_STICK_Y, MX_RIGHT_STICK, MX_RIGHT_STICK_X, MX_RIGHT_STICK_Y, MX_DPAD_X, MX_DPAD_Y, 
                                                     MX_BUTTON_0, MX_BUTTON_1, MX_BUTTON_2, MX_BUTTON_3, MX_BACK, MX_START, MX_LEFT_BUMPER, MX_LEFT_TRIGGER, MX_RIGHT_BUMPER, MX_RIGHT_TRIGGER };

        /// <summary>
        /// Does a linear, case-insensitive search of ACTION_NAMES and returns the index of the
        /// first match as an InputActions. An empty name, or a name that matches nothing, gives
        /// InputActions.None.
        /// </summary>
        public static InputActions FindAction(string actionName)
        {
            if (actionName != string.Empty)
            {
                for (int i = 0; i < ACTION_NAMES.Length; i++)
                {
                    // With OrdinalIgnoreCase, "moveforward" and "MOVEFORWARD" both match
                    // "MoveForward".
                    if (actionName.Equals(ACTION_NAMES[i], nameComparison))
                    {
                        return (InputActions)i;
                    }
                }
            }

            return InputActions.None;
        }

        /// <summary>
        /// Tries, in order, a mouse name, a Windows gamepad name, and then a Unity KeyCode name. It
        /// fills only the first field that matches and leaves the rest as in InputKeybind.None.
        /// Null or empty input returns InputKeybind.None directly.
        /// </summary>
        public static InputKeybind FindKeybind(string keybindName)
        {
            if (String.IsNullOrEmpty(keybindName))
            {
                return InputKeybind.None;
            }

            InputKeybind inputKeybind = InputKeybind.None;

            // Because MOUSE_NAMES[0] is "None", the input "none" matches here and sets mouseCode
            // to the value 0 before the gamepad or key lookups are reached.
            for (int i = 0; i < MOUSE_NAMES.Length; i++)
            {
                if (keybindName.Equals(MOUSE_NAMES[i], nameComparison))
                {
                    inputKeybind.mouseCode = (MouseCode)i;
                    return inputKeybind;
                }
            }

            // A name is only checked here if it matched no mouse name; for example, "wxbutton0"
            // sets gamepadCode to 9.
            for (int i = 0; i < GAMEPAD_WINDOWS_NAMES.Length; i++)
            {
                if (keybindName.Equals(GAMEPAD_WINDOWS_NAMES[i], nameComparison))
                {
                    inputKeybind.gamepadCode = (GamepadCode)i;
                    return inputKeybind;
                }
            }

            KeyCode keyCode = KeyCode.None;
            // Enum.Parse with ignoreCase accepts "escape" for KeyCode.Escape, and it also accepts
            // numeric strings. A name that is not a KeyCode member throws ArgumentException to the
            // caller instead of returning None.
            keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), keybindName, true);
            inputKeybind.keyCode = keyCode;

            return inputKeybind;
        }

        /// <summary>
        /// Inverse of FindAction. It indexes ACTION_NAMES by the enum's integer value, so any
        /// action other than None must lie within the array's range.
        /// </summary>
        public static string GetActionName(InputActions action)
        {
            if (action != InputActions.None)
            {
                return ACTION_NAMES[(int)action];
            }

            return NONE;
        }

        /// <summary>
        /// Builds unlocalized text in the form "[Modifier + ]Input". For example, a modifier
        /// indexing "Shift" together with KeyCode.E gives "Shift + E". An invalid keybind yields
        /// "None".
        /// </summary>
        public static string GetRawKeybindName(InputKeybind keybind)
        {
            string keybindName = String.Empty;
            int index = 0;

            KeyCode keyCode = keybind.keyCode;
            MouseCode mouseCode = keybind.mouseCode;
            GamepadCode gamepadCode = keybind.gamepadCode;
            KeyModifiers keyModifier = keybind.keyModifier;

            if (keybind.IsValid)
            {
                if (keyModifier != KeyModifiers.None)
                {
                    keybindName += KEY_MODIFIER_NAMES[(int)keyModifier] + " + ";
                }

                // Only one input is named, with the key taking precedence over the mouse and the
                // mouse over the gamepad. A bind with several codes set shows only the first of
                // these.
                if (keyCode != KeyCode.None)
                {
                    keybindName += keyCode.ToString();
                }
                else if (mouseCode != MouseCode.None)
                {
                    index = (int)mouseCode;
                    keybindName += MOUSE_NAMES[index];
                }
                else if (gamepadCode != GamepadCode.None)
                {
                    index = (int)gamepadCode;
                    keybindName += GAMEPAD_WINDOWS_NAMES[index];
                }
            }
            else
            {
                keybindName = NONE;
            }

            return keybindName;
        }

        /// <summary>
        /// Localized counterpart of GetRawKeybindName. Each part becomes a "KEY_" content ID that
        /// is looked up through the LanguageManager. Unlike the raw version, an invalid keybind
        /// returns an empty string rather than "None".
        /// </summary>
        public static string GetKeybindName(InputKeybind keybind)
        {
            if (!keybind.IsValid)
            {
                return string.Empty;
            }

            string keybindName = String.Empty;

            KeyCode keyCode = keybind.keyCode;
            MouseCode mouseCode = keybind.mouseCode;
            GamepadCode gamepadCode = keybind.gamepadCode;
            KeyModifiers keyModifier = keybind.keyModifier;

            LanguageManager languageManager = GameManager.LanguageManager;

            // localize key modifier
            if (keyModifier != KeyModifiers.None)
            {
                // The modifier name is not uppercased, so the ID is "KEY_Shift" and not
                // "KEY_SHIFT".
                string key = keyId + KEY_MODIFIER_NAMES[(int)keyModifier];
                keybindName = languageManager.GetLocalizedContent(key) + " + ";
            }

            // localize keyboard/mouse/gamepad combination
            if (keyCode != KeyCode.None)
            {
                // KeyCode.LeftShift produces the ID "KEY_LEFTSHIFT".
                string key = keyId + keyCode.ToString().ToUpperInvariant();
                keybindName += languageManager.GetLocalizedContent(key);
            }
            else if (mouseCode != MouseCode.None)
            {
                // "Mouse X" becomes "KEY_MOUSE_X"; "Mouse0" becomes "KEY_MOUSE0".
                string key = keyId + MOUSE_NAMES[(int)mouseCode].Replace(" ", "_").ToUpperInvariant();
                keybindName += languageManager.GetLocalizedContent(key);
            }
            else if (gamepadCode != GamepadCode.None)
            {
                // For example, "WXLeftTrigger" becomes "KEY_WXLEFTTRIGGER".
                string key = keyId + GAMEPAD_WINDOWS_NAMES[(int)gamepadCode].ToUpperInvariant();
                keybindName += languageManager.GetLocalizedContent(key);
            }
            else
            {
                // Reached when the bind is valid but has no key, mouse or gamepad code. This
                // returns only the "KEY_None" text and drops any modifier prefix built above.
                return languageManager.GetLocalizedContent("KEY_None");
            }

            return keybindName;
        }
    }
}
