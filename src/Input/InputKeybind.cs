using System;
using UnityEngine;

namespace Elnevel.Input
{
	/// <summary>
	/// One binding: a keyboard key, a mouse code or a gamepad code, with an optional modifier key.
	/// All codes None (the default value) is InputKeybind.None. Used as a dictionary key, so two
	/// bindings with the same codes are equal.
	/// </summary>
	[Serializable]
	public struct InputKeybind : IEquatable<InputKeybind>
	{
		public KeyCode keyCode;
		public MouseCode mouseCode;
		public GamepadCode gamepadCode;
		public KeyModifiers keyModifier;

		public static InputKeybind None => default;

		public InputKeybind(KeyCode keyCode)
		{
			this.keyCode = keyCode;
			mouseCode = MouseCode.None;
			gamepadCode = GamepadCode.None;
			keyModifier = KeyModifiers.None;
		}

		public InputKeybind(MouseCode mouseCode)
		{
			keyCode = KeyCode.None;
			this.mouseCode = mouseCode;
			gamepadCode = GamepadCode.None;
			keyModifier = KeyModifiers.None;
		}

		public InputKeybind(GamepadCode gamepadCode)
		{
			keyCode = KeyCode.None;
			mouseCode = MouseCode.None;
			this.gamepadCode = gamepadCode;
			keyModifier = KeyModifiers.None;
		}

		/// <summary>
		/// A modifier alone does not make a binding valid.
		/// </summary>
		public bool IsValid => keyCode != KeyCode.None || mouseCode != MouseCode.None || gamepadCode != GamepadCode.None;

		/// <summary>
		/// Current value of the bound input: 1 or 0 for keys and buttons, the axis value for axes.
		/// Keyboard wins over mouse and mouse over gamepad, as in the binding's name. A binding
		/// with a modifier reads 0 unless the modifier key is held.
		/// </summary>
		public float GetInput()
		{
			if (keyModifier != KeyModifiers.None && !UnityEngine.Input.GetKey(InputHelper.GetModifierCode(keyModifier)))
			{
				return 0f;
			}

			if (keyCode != KeyCode.None)
			{
				return UnityEngine.Input.GetKey(keyCode) ? 1f : 0f;
			}

			if (mouseCode != MouseCode.None)
			{
				return InputHelper.GetMouseInput(mouseCode);
			}

			if (gamepadCode != GamepadCode.None)
			{
				string inputName = InputStrings.GAMEPAD_WINDOWS_NAMES[(int)gamepadCode];

				if (InputHelper.IsGamepadAxis(gamepadCode))
				{
					return UnityEngine.Input.GetAxisRaw(inputName);
				}

				return UnityEngine.Input.GetButton(inputName) ? 1f : 0f;
			}

			return 0f;
		}

		public bool Equals(InputKeybind other)
		{
			return keyCode == other.keyCode && mouseCode == other.mouseCode && gamepadCode == other.gamepadCode && keyModifier == other.keyModifier;
		}

		public override bool Equals(object obj)
		{
			return obj is InputKeybind other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(keyCode, mouseCode, gamepadCode, keyModifier);
		}

		public static bool operator ==(InputKeybind a, InputKeybind b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(InputKeybind a, InputKeybind b)
		{
			return !a.Equals(b);
		}

		/// <summary>
		/// The untranslated name, e.g. "W", "Shift + Mouse0" or "None"; the same text the settings
		/// file stores.
		/// </summary>
		public override string ToString()
		{
			return InputStrings.GetRawKeybindName(this);
		}
	}
}
