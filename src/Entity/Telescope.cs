/*
 * Lets a first-person player look through a telescope. StartInteract switches the control mode,
 * fades to black, swaps the player's cameras for a dedicated view camera and hides chosen
 * renderers, and StopInteract undoes this through a matching exit coroutine. While viewing,
 * OnUpdate turns look and scroll input into clamped angles and a clamped field of view, plays turn
 * and zoom sounds with cooldowns, and exits on Interact or Escape; LateUpdate then applies the
 * results. A 0.5 s delayTimer set on entry and exit blocks input and re-entry during transitions,
 * and the entity stays awake while viewing or while any timer runs.
 */
using System.Collections;
using Elnevel.Cameras;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Sound;

namespace Elnevel.Entity
{
	public class Telescope : EntityBehaviour
	{
		[SerializeField]
		private Camera viewCamera;
		[SerializeField]
		private RendererGroup[] renderersToDisableWhileActive;

		[SerializeField]
		private float transitionTime = 0.5f;
		[SerializeField]
		private float lensFadeTime = 0.25f;
		/// <summary>
		/// Largest offset in degrees either way from the start rotation: x limits pitch and y
		/// limits yaw, and a value of 0 pins that axis at 0.
		/// </summary>
		[SerializeField]
		private Vector2 cameraBounds = new Vector2(100, 100);
		[SerializeField]
		private float cameraTurnSpeed = 1f;
		[SerializeField]
		private float cameraZoomSpeed = 1f;
		/// <summary>
		/// Offsets added to the camera's starting field of view to form the zoom range; for
		/// example, a start of 60 with (-10, 10) keeps zoom within 50 to 70.
		/// </summary>
		[SerializeField]
		private Vector2 cameraZoomBounds = new Vector2(-10, 10);

		[Header("Sound")]
		[SerializeField]
		private SoundSource soundSource;
		[SerializeField]
		private SoundAsset enterSound;
		[SerializeField]
		private SoundAsset turnSound;
		[SerializeField]
		private SoundAsset zoomSound;
		[SerializeField]
		private SoundAsset exitSound;
		/// <summary>
		/// Compared against the squared length of the look input, not the length itself.
		/// </summary>
		[SerializeField]
		private float turnSoundThreshold = 0.2f;

		[Header("Events")]
		[SerializeField]
		private UnityEvent OnEnterTelescope;
		[SerializeField]
		private UnityEvent OnExitTelescope;

		private bool isViewing;
		private float delayTimer;


		private float transitionTimer;
		private float zoomAmount;
		private float startZoomAmount;

		private float turnSoundTimer;
		private float zoomSoundTimer;

		private Vector2 lookInput;
		private Vector2 lastLookInput;
		private Vector2 cursorPosition;

		private Vector3 cameraAngles;
		private Quaternion startRotation;

		private PlayerEntity viewer;

		private static PropertyName entityTypeId = "entity_telescope";

		private UIManager UIManager => GameManager.UIManager;
		private InGameHUD InGameHUD => UIManager.inGameHUD;

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		protected override void OnInitialize()
		{
			// Records the authored rotation and FOV once; later rotation is applied as an offset
			// from startRotation, and the zoom limits are measured from startZoomAmount.
			startRotation = viewCamera.transform.rotation;

			cameraAngles = Vector3.zero;

			startZoomAmount = viewCamera.fieldOfView;
			zoomAmount = startZoomAmount;
		}

		protected override void OnUpdate(float deltaTime)
		{
			if (turnSoundTimer > 0)
			{
				turnSoundTimer -= deltaTime;
			}
			if (zoomSoundTimer > 0)
			{
				zoomSoundTimer -= deltaTime;
			}

			// While a transition delay runs, look, zoom and exit input are all ignored.
			if (delayTimer > 0)
			{
				delayTimer -= deltaTime;
			}
			else
			{
				if (isViewing)
				{
					lastLookInput = lookInput;
					lookInput = InputManager.LookAxis;
					cursorPosition = InputManager.MousePosition;

					int width = Screen.width;
					int height = Screen.height;

					float cameraWidthDivisor = (cameraBounds.x == 0) ? 0f : 1f / cameraBounds.x;
					float cameraHeightDivisor = (cameraBounds.y == 0) ? 0f : 1f / cameraBounds.y;

					// The player's look sensitivity scaled by cameraTurnSpeed, applied equally to
					// both axes.
					float sensitivity = (viewer.Camera.LookSensitivity * cameraTurnSpeed);
					if (GameManager.SettingsManager.LookInvertY)
					{
						lookInput.y = -lookInput.y;
					}

					lookInput = Vector2.Scale(lookInput, new Vector2(sensitivity, sensitivity));

					// Calculate camera X angle by taking 360 degree to equal the object's rotation. Then limit it to 360 degrees.
					cameraAngles.x -= lookInput.y;

					// Wraps at most once per frame before clamping; with bounds under 360 the
					// clamp decides, for example with a bound of 100 an angle of -105 ends at
					// -100.
					if (cameraAngles.x <= -360.0f)
					{
						cameraAngles.x += 360.0f;
					}
					else if (cameraAngles.x >= 360.0f)
					{
						cameraAngles.x -= 360.0f;
					}

					cameraAngles.x = Mathf.Clamp(cameraAngles.x, -cameraBounds.x, cameraBounds.x);

					// Calculate camera Y angle by taking 360 degree to equal the object's rotation. Then limit it to 360 degrees.
					cameraAngles.y += lookInput.x;

					if (cameraAngles.y <= -360.0f)
					{
						cameraAngles.y += 360.0f;
					}
					else if (cameraAngles.y >= 360.0f)
					{
						cameraAngles.y -= 360.0f;
					}

					cameraAngles.y = Mathf.Clamp(cameraAngles.y, -cameraBounds.y, cameraBounds.y);

					float mouseScroll = InputManager.MouseWheelScroll;
					// A positive scroll value lowers the field of view; for example, scroll 1 at
					// speed 2 from 60 gives 58, then the result is clamped to the zoom range.
					zoomAmount += -mouseScroll * cameraZoomSpeed;
					zoomAmount = Mathf.Clamp(zoomAmount, startZoomAmount + cameraZoomBounds.x, startZoomAmount + cameraZoomBounds.y);

					// Play sounds
					if (soundSource)
					{
						// Fires only on the frame the scaled look input rises above the threshold
						// from below it, then waits 0.5 s, so steady turning does not retrigger
						// it.
						if (turnSoundTimer <= 0
							&& turnSound
							&& lookInput.sqrMagnitude > turnSoundThreshold
							&& lastLookInput.sqrMagnitude < turnSoundThreshold)
						{
							soundSource.Play(turnSound, viewer.gameObject);
							turnSoundTimer = 0.5f;
						}

						// Needs scroll input this frame and a zoomAmount that differs from the
						// view camera's current FOV, with its own 0.5 s cooldown.
						if (mouseScroll != 0
							&& zoomSoundTimer <= 0
							&& viewCamera.fieldOfView != zoomAmount
							&& zoomSound)
						{
							soundSource.Play(zoomSound, viewer.gameObject);
							zoomSoundTimer = 0.5f;
						}
					}

					// Play exit sound and leave overlay
					if (InputManager.WasPressed(InputActions.Interact)
						|| InputManager.WasPressed(InputActions.Escape))
					{
						// StopInteract sets delayTimer, which keeps this branch from running again
						// for 0.5 s; isViewing stays true until the exit coroutine clears it.
						StopInteract();
					}
				}
			}
		}

		private void LateUpdate()
		{
			if (isViewing)
			{
				if (cameraAngles.sqrMagnitude != 0f)
				{
					viewCamera.transform.rotation = startRotation * Quaternion.Euler(cameraAngles);
				}

				// The FOV goes through the viewer's camera controller every frame instead of being
				// set on viewCamera.
				viewer.Camera.SetOverrideCameraFOV(zoomAmount);
			}

			// Called every frame; ShouldSleep keeps the entity awake while viewing or while any of
			// the three timers is still above zero.
			TrySleep();
		}

		protected override bool ShouldSleep()
		{
			if (turnSoundTimer > 0
				|| zoomSoundTimer > 0
				|| delayTimer > 0)
			{
				return false;
			}

			if (isViewing)
			{
				return false;
			}

			return true;
		}

		public void StartInteract(GameObject instigator)
		{
			// Entry is refused within 0.5 s of a previous entry or exit.
			if (delayTimer > 0)
			{
				return;
			}

			if (instigator.TryFindPlayer(out viewer))
			{
				if (viewer.Control.ControlMode != PlayerControlModes.FirstPerson)
				{
					return;
				}

				delayTimer = 0.5f;
				StartCoroutine(ViewEnterTransition());

				isViewing = true;
				// Wakes the entity so its updates resume; afterwards isViewing keeps ShouldSleep
				// returning false.
				Wake();
			}
		}

		public void StopInteract()
		{
			// Does nothing if no player was ever found by StartInteract.
			if (viewer)
			{
				delayTimer = 0.5f;
				StartCoroutine(ViewExitTransition());
			}
		}

		IEnumerator ViewEnterTransition()
		{
			// Play entry sound
			if (soundSource && enterSound)
			{
				soundSource.Play(enterSound, viewer.gameObject);
			}

			if (viewer.Equipment.IsLuggageOpen)
			{
				viewer.Equipment.CloseInventory();
			}
			viewer.Control.SetControlMode(PlayerControlModes.Telescope);

			UIManager.FadeFX.FadeToBlack(transitionTime);
			// Waits one frame, then transitionTime plus 0.1 s before swapping cameras, so the swap
			// comes after a fade of transitionTime length; with the default 0.5 that is 0.6 s.
			yield return 0;

			float transitionTimer = transitionTime + 0.1f;
			while (transitionTimer > 0)
			{
				transitionTimer -= Time.deltaTime;
				yield return null;
			}

			InGameHUD.ShowOverlays(HUDOverlayFlags.Telescope);

			viewer.Camera.SetOverrideCamera(viewCamera);
			viewer.Camera.SetCameraRendering(CameraTypes.Main, false);
			viewer.Camera.SetCameraRendering(CameraTypes.Viewmodel, false);
			viewer.Camera.SetCameraRendering(CameraTypes.Flare, false);
			UIManager.FadeFX.FadeToClear(lensFadeTime);

			// Rendering is centred on the telescope camera while viewing; the exit coroutine and
			// OnPreDestroy reset it.
			RenderManager.SetOverrideRenderPosition(viewCamera.transform.position);
			foreach (var renderer in renderersToDisableWhileActive)
			{
				renderer.SetRendered(false);
			}

			OnEnterTelescope?.Invoke();
		}

		IEnumerator ViewExitTransition()
		{
			// Play exit sound
			if (soundSource && exitSound)
			{
				soundSource.Play(exitSound, viewer.gameObject);
			}

			// The exit fades out over lensFadeTime, restores the player's view after lensFadeTime
			// plus 0.1 s, and then fades back in over transitionTime.
			UIManager.FadeFX.FadeToBlack(lensFadeTime);

			float transitionTimer = lensFadeTime + 0.1f;
			while (transitionTimer > 0)
			{
				transitionTimer -= Time.deltaTime;
				yield return null;
			}

			InGameHUD.HideOverlays(HUDOverlayFlags.Telescope);

			viewer.Camera.ClearOverrideCamera();
			viewer.Camera.SetCameraRendering(CameraTypes.Main, true);
			viewer.Camera.SetCameraRendering(CameraTypes.Viewmodel, true);
			viewer.Camera.SetCameraRendering(CameraTypes.Flare, true);
			viewer.Control.SetControlMode(PlayerControlModes.FirstPerson);
			UIManager.FadeFX.FadeToClear(transitionTime);

			RenderManager.ResetOverrideRenderPosition();
			// Cleared only after the restore, so LateUpdate keeps applying the telescope rotation
			// and FOV throughout the exit fade.
			isViewing = false;
			foreach (var renderer in renderersToDisableWhileActive)
			{
				renderer.SetRendered(true);
			}

			OnExitTelescope?.Invoke();
		}

		protected override void OnPreDestroy()
		{
			// If the telescope is destroyed mid-view, the override render position is reset here
			// so it does not outlive the telescope.
			if (isViewing)
			{
				RenderManager.ResetOverrideRenderPosition();
			}
		}
	}
}
