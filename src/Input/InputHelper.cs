/*
 * Classifies mouse and gamepad codes, reads one mouse value through the legacy UnityEngine.Input
 * API, and converts between the three modifier flags and their keys. GetMouseInput uses
 * GetMouseInputType to choose how each code is read.
 */
using Elnevel;
using Elnevel.Input;
using UnityEngine;

namespace Elnevel.Input
{
	public static class InputHelper
    {
		/// <summary>
		/// None and Mouse are matched first, then the two axes and three wheel codes; every other
		/// code falls through to Button.
		/// </summary>
		public static MouseInputType GetMouseInputType(MouseCode mouseCode)
        {
			if (mouseCode == MouseCode.None)
            {
				return MouseInputType.None;
            }
		
			if (mouseCode == MouseCode.Mouse)
            {
				return MouseInputType.Analog;
            }

			if (mouseCode == MouseCode.MouseX || mouseCode == MouseCode.MouseY)
            {
				return MouseInputType.Axis;
            }

			if (mouseCode == MouseCode.Wheel || mouseCode == MouseCode.WheelUp || mouseCode == MouseCode.WheelDown)
            {
				return MouseInputType.Wheel;
            }

			return MouseInputType.Button;
		}

		/// <summary>
		/// Only stick, D-pad and trigger axes return true; every button returns false.
		/// </summary>
		public static bool IsGamepadAxis(GamepadCode gamepadCode)
        {
			return gamepadCode switch
			{
				GamepadCode.LeftStick_X or GamepadCode.LeftStick_Y or GamepadCode.RightStick_X or GamepadCode.RightStick_Y or GamepadCode.DPad_X or GamepadCode.DPad_Y or GamepadCode.RightTrigger or GamepadCode.LeftTrigger => true,
				_ => false,
			};
		}

		public static float GetMouseInput(MouseCode mouseCode)
        {
			if (mouseCode == MouseCode.None)
			{
				return 0.0f;
			}

			float val = 0.0f;
			int codeIndex = (int)mouseCode;
			// The enum's integer value indexes MOUSE_NAMES, so that table must follow MouseCode
			// order.
			string axisName = InputStrings.MOUSE_NAMES[codeIndex];
			var inputType = GetMouseInputType(mouseCode);

			switch (inputType)
			{
				case MouseInputType.Analog:
					// This is the sum of the pointer's screen x and y coordinates, not a delta.
					val = UnityEngine.Input.mousePosition.x+UnityEngine.Input.mousePosition.y;
					break;
				case MouseInputType.Axis:
					val = UnityEngine.Input.GetAxis(axisName);
					break;
				case MouseInputType.Wheel:
					float wheelAmount = UnityEngine.Input.GetAxis("Mouse Scrollwheel");
					// WheelUp and WheelDown report only their own direction as a positive
					// magnitude. For example, a scroll of -0.1 gives 0.1 for WheelDown and 0 for
					// WheelUp, while Wheel keeps the sign.
					if ((mouseCode == MouseCode.WheelUp && wheelAmount > 0.0f) || (mouseCode == MouseCode.WheelDown && wheelAmount < 0.0f))
                    {
						val = Mathf.Abs(wheelAmount);
                    }
					else if (mouseCode == MouseCode.Wheel)
					{
						val = wheelAmount;
					}
						
					break;
				case MouseInputType.Button:
					val = UnityEngine.Input.GetButton(axisName) ? 1.0f : 0.0f;
					break;
			}

			return val;
		}

		/// <summary>
		/// Only the left-hand keys map to a modifier, so right-hand keys give None.
		/// </summary>
		public static KeyModifiers GetModifier(KeyCode keyCode)
        {
			return keyCode switch
			{
				KeyCode.LeftControl => KeyModifiers.Control,
				KeyCode.LeftAlt => KeyModifiers.Alt,
				KeyCode.LeftShift => KeyModifiers.Shift,
				_ => KeyModifiers.None,
			};
		}

		/// <summary>
		/// Always yields the left-hand key, or KeyCode.None for any other flag.
		/// </summary>
		public static KeyCode GetModifierCode(KeyModifiers keyModifier)
        {
			return keyModifier switch
			{
				KeyModifiers.Control => KeyCode.LeftControl,
				KeyModifiers.Alt => KeyCode.LeftAlt,
				KeyModifiers.Shift => KeyCode.LeftShift,
				_ => KeyCode.None,
			};
		}
	}
}
