/*
 * Waits delayTime seconds, then invokes OnKeyPress once when anyKey is set and any key is held,
 * after which it stops listening.
 */
using UnityEngine.Events;
using UnityEngine;
using Elnevel;
using Elnevel.RuntimeConsole;

namespace Elnevel.Input
{
	public class InputKeyListener : MonoBehaviour
    {
		public float delayTime;
		public bool anyKey;
		public UnityEvent OnKeyPress;

		private bool isListening = true;
		private bool wasPressed;
		private float delayTimer;
		private ConsoleController console;

		public bool ignoreConsole = true;

		private void Awake()
		{
			console = ConsoleController.Instance;
        }

		private void Start()
		{
			delayTimer = delayTime;
		}
		private void Update()
		{
			if (delayTimer > 0.0f)
			{
				delayTimer -= Time.deltaTime;
				return;
			}

			if (isListening && !wasPressed)
			{
				// With ignoreConsole set, input is skipped while the console is open or its toggle
				// is pressed, so opening the console does not fire the event.
				if (ignoreConsole && (console.IsOpen || InputManager.IsPressed(InputActions.Console)))
                {
					return;
                }

				if (anyKey && UnityEngine.Input.anyKey)
				{
					wasPressed = true;
				}

				if (wasPressed)
				{
					OnKeyPress?.Invoke();
					isListening = false;
				}
			}
		}
	}
}
