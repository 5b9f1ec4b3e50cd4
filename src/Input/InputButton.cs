/*
 * Holds input state for one button: a keybind plus pressed flags, an analog value and press and
 * release times, all read and written through plain properties. InputButtonDelta packs press state
 * into a flag field that its properties test bit by bit, and InputEvent pairs input parameters
 * with the GameObject that produced them.
 */
using UnityEngine;

namespace Elnevel.Input
{
	public class InputButton
	{
		public InputKeybind keybind;

		bool waitForRelease;
		bool isPressed;
		bool beenPressed;

		float buttonValue;

		float timePressed;
		float timeReleased;

		/// <summary>
		/// Builds a new instance on every read, so two reads of None are separate objects and
		/// changing one leaves the other alone.
		/// </summary>
		public static InputButton None
		{
			get
			{
				return new InputButton(InputKeybind.None);
			}
		}

		public InputButton(InputKeybind keybind)
		{
			this.keybind = keybind;
		}

		public bool WaitForRelease
		{
			get
			{
				return waitForRelease;
			}
			set
			{
				waitForRelease = value;
			}
		}

		public bool IsPressed
		{
			get
			{
				return isPressed;
			}
			set
			{
				isPressed = value;
			}
		}

		public bool HasBeenPressed
		{
			get
			{
				return beenPressed;
			}
			set
			{
				beenPressed = value;
			}
		}

		public float ButtonValue {
			get
			{
				return buttonValue;
			}
			set
			{
				buttonValue = value;
			}
		}

		public float TimePressed
		{
			get
			{
				return timePressed;
			}
			set
			{
				timePressed = value;
			}
		}

		public float TimeReleased
		{
			get
			{
				return timeReleased;
			}
			set
			{
				timeReleased = value;
			}
		}

		/// <summary>
		/// Leaves waitForRelease and beenPressed as they were, so callers that rely on those must
		/// reset them separately.
		/// </summary>
		public void Clear()
		{
			isPressed = false;
			buttonValue = 0f;
			timePressed = 0f;
			timeReleased = 0f;
		}
	}

	public struct InputButtonDelta
	{
		public InputPressFlags pressFlags;
		public bool waitForRelease;
		public float timePressed;
		public float timeReleased;

		public bool WasPressed
		{
			get
			{
				return pressFlags.HasFlag(InputPressFlags.WasPressed);
			}
		}

		public bool IsPressed
		{
			get
			{
				return pressFlags.HasFlag(InputPressFlags.IsPressed);
			}
		}

		public bool WasReleased
		{
			get
			{
				return pressFlags.HasFlag(InputPressFlags.WasReleased);
			}
		}

		/// <summary>
		/// Zeroes only the flags; waitForRelease and both times keep their values.
		/// </summary>
		public void ClearFlags()
		{
			pressFlags = 0;
		}
	}

	[System.Serializable]
	public class InputEvent
	{
		public InputParams input;
		public GameObject instigator;

		public InputEvent(InputParams input, GameObject instigator)
		{
			this.input = input;
			this.instigator = instigator;
		}
	}
}
