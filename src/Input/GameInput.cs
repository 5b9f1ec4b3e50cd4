/*
 * Declares the input vocabulary: gamepad and mouse controls, gamepad platform, the full list of
 * game actions, narrower action groups for movement, weapons and inventory, activation and press
 * bits, and key modifiers. Nothing here runs. The narrower groups restart numbering at 0, so their
 * values do not match InputActions and cannot be cast across.
 */
namespace Elnevel.Input
{
    /// <summary>
    /// Button_0 here is 9 while MouseCode.Button_0 is 7, so codes from the two devices must not be
    /// mixed.
    /// </summary>
    public enum GamepadCode
    {
        None = 0,

        LeftStick = 1,
        LeftStick_X = 2,
        LeftStick_Y = 3,
        RightStick = 4,
        RightStick_X = 5,
        RightStick_Y = 6,
        DPad_X = 7,
        DPad_Y = 8,
        Button_0 = 9,
        Button_1 = 10,
        Button_2 = 11,
        Button_3 = 12,
        Back = 13,
        Start = 14,
        LeftBumper = 15,
        LeftTrigger = 16,
        RightBumper = 17,
        RightTrigger = 18,
    }

    public enum GamepadType
    {
        Windows = 0,
        OSX = 1,
        Linux = 2,
    }

    /// <summary>
    /// None is -1, so a default (zero) action is Escape; code meaning no action must set None.
    /// Values run without gaps from 0 to 46.
    /// </summary>
    public enum InputActions
    {
        None = -1,
        Escape = 0,
        Console = 1,
        ConsoleUp = 2,
        ConsoleDown = 3,
        ConsoleSubmit = 4,
        MoveCamera = 5,
        MoveForward = 6,
        MoveBackward = 7,
        MoveLeft = 8,
        MoveRight = 9,
        LookUp = 10,
        LookDown = 11,
        TurnLeft = 12,
        TurnRight = 13,
        LeanLeft = 14,
        LeanRight = 15,
        CenterView = 16,
        Sneak = 17,
        Jump = 18,
        Crouch = 19,
        Interact = 20,
        Inventory = 21,
        Journal = 22,
        Lantern = 23,
        Zoom = 24,
        NextWeapon = 25,
        PreviousWeapon = 26,
        LastWeapon = 27,
        HolsterWeapon = 28,
        ReloadWeapon = 29,
        ChangeAmmoType = 30,
        PrimaryFire = 31,
        AlternateFire = 32,
        Weapon0 = 33,
        Weapon1 = 34,
        Weapon2 = 35,
        Weapon3 = 36,
        Weapon4 = 37,
        Weapon5 = 38,
        Weapon6 = 39,
        Weapon7 = 40,
        Weapon8 = 41,
        Weapon9 = 42,
        Screenshot = 43,
        Quicksave = 44,
        Quickload = 45,
        Map = 46
    }

    /// <summary>
    /// Each activation kind is its own bit, so Press | Release = 10 listens for both.
    /// </summary>
    public enum InputActivateTypes
    {
        None = 0,
        Axis = 1 << 0,
        Press = 1 << 1,
        Hold = 1 << 2,
        Release = 1 << 3
    }

    public enum InputInventoryActions
    {
        Lantern = 0,
        Zoom = 1,
        Inventory = 2,
        Journal = 3,
        NextItem = 4,
        LastItem = 5,
        NextCategory = 6,
        LastCategory = 7,
    }

    /// <summary>
    /// MoveForward is 0 here but 6 in InputActions.
    /// </summary>
    public enum InputMoveActions
    {
        MoveForward = 0,
        MoveBackward = 1,
        MoveLeft = 2,
        MoveRight = 3,
        LeanLeft = 4,
        LeanRight = 5,
        Jump = 6,
        Sneak = 7,
        Crouch = 8,
        Interact = 9,
    }

    /// <summary>
    /// Bits start at 2 and no member is 0, so a cleared value means no press state.
    /// </summary>
    public enum InputPressFlags
    {
        WasPressed = 1 << 1,
        IsPressed = 1 << 2,
        WasReleased = 1 << 3,
    }

    public enum InputWeaponActions
    {
        PrimaryFire = 0,
        AlternateFire = 1,
        Reload = 2,
        Holster = 3,
        NextWeapon = 4,
        LastWeapon = 5,
    }

    /// <summary>
    /// These are counted, not bits: Shift | Control is 3, which equals Alt, so a value holds only
    /// one modifier.
    /// </summary>
    public enum KeyModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 3
    }

    public enum MouseCode
    {
	    None = 0,

	    Mouse = 1,
	    MouseX = 2,
	    MouseY = 3,
	    Wheel = 4,
	    WheelUp = 5,
	    WheelDown = 6,
	    Button_0 = 7,
	    Button_1 = 8,
	    Button_2 = 9,
        Button_3 = 10,
	    Button_4 = 11,
	    Button_5 = 12,
	    Button_6 = 13,
    }

    /// <summary>
    /// MouseInputType.Axis is 3 while MouseCode.MouseY is 3, so these two enums must not be
    /// compared directly.
    /// </summary>
    public enum MouseInputType
    {
        None = 0,
        Analog = 1,
        Button = 2,
        Axis = 3,
        Wheel = 4,
    }
}
