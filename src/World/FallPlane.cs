/*
 * Returns the player to a recent safe spot when they drop below this object's height. While the
 * player stands firmly on ground, FixedUpdate samples their position every safePositionDelay
 * seconds and keeps the last two accepted samples. Falling below the plane starts a fade or mirror
 * transition. Its midpoint callback resets velocity and teleports the player to the older sample
 * or to a start marker, and its end callback clears isFading.
 */
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Players;
using Elnevel.Entity;

namespace Elnevel.World
{
	public class FallPlane : MonoBehaviour
	{
		[Tooltip("Amount of time the player must be grounded before their position is considered to be safe.")]
		[SerializeField] private float safePositionDelay = 0.2f;

		[Header("Position reset")]
		[Tooltip("Optional. If set, only positions above the safety plane's transform will be considered safe.")]
		[SerializeField] private Transform safetyPlane;
		[SerializeField] private bool alwaysResetToStartMarker;

		[Header("Transition")]
		[SerializeField] private LevelTransitionType transitionType = LevelTransitionType.Mirror;
		[SerializeField] private float transitionDuration = 0.2f;

		[Header("Events")]
		[SerializeField] private UnityEvent<GameObject> OnActivate;

		private Vector3 safePosition;
		private Vector3 lastSafePosition;

		private float safePositionTimer;
		private bool isFading;
		private bool initialized;

		private void FixedUpdate()
		{
			PlayerEntity playerEntity = GameManager.Player;
			if (!playerEntity || isFading)
				return;

			Vector3 position = playerEntity.transform.position;
			// Grounded here needs both ground checks to pass and the player not to be sliding, so
			// a slope the player slides on never gives a safe position.
			bool groundedState = playerEntity.movement.IsGrounded && playerEntity.movement.IsNearGrounded && !playerEntity.movement.IsSliding;

			if (!alwaysResetToStartMarker && groundedState)
			{
				safePositionTimer += Time.deltaTime;

				if (safePositionTimer >= safePositionDelay)
				{
					// Subtracting rather than zeroing keeps the overshoot. With a 0.2 delay and a
					// 0.02 fixed step, a sample is taken every 10 ticks.
					safePositionTimer -= safePositionDelay;

					// Distance is measured from the older sample. Before any sample is accepted,
					// that sample is the zero vector.
					bool distanceState = Vector3.Distance(lastSafePosition, position) >= 2.0f;
					bool planeState = !safetyPlane || position.y >= safetyPlane.position.y;

					if (distanceState && planeState)
					{
						// Accepted samples shift back one slot, so the reset target is the sample
						// before the latest one. The first accepted sample fills both slots.
						lastSafePosition = safePosition;
						safePosition = position;

						if (!initialized)
						{
							lastSafePosition = position;
							initialized = true;
						}
					}
				}
			}
			else
			{
				safePositionTimer = 0.0f;
			}

			if (position.y <= transform.position.y)
			{
				// fade out then put player in last safe position, fade in

				switch (transitionType)
				{
					case LevelTransitionType.Fade:		GameManager.UIManager.FadeFX.FadeToBlack(transitionDuration, OnFadeIn); break;
					case LevelTransitionType.Mirror:	GameManager.UIManager.MirrorFX.FadeIn(transitionDuration, OnFadeIn); break;
				}

				OnActivate?.Invoke(playerEntity.gameObject);

				// Set after the transition starts, so FixedUpdate stops sampling and cannot
				// trigger again until OnFadeOut runs.
				isFading = true;
			}
		}

		private bool TryFindStartMarker(out EntityMarker foundMarker)
		{
			if (EntityMarker.ActiveMarkers.Count > 0)
			{
				// The first active marker with the start flag wins, in the collection's iteration
				// order.
				foreach (EntityMarker entityMarker in EntityMarker.ActiveMarkers)
				{
					if (entityMarker.HasMarkerFlags(MarkerFlags.Start))
					{
						foundMarker = entityMarker;
						return true;
					}
				}
			}

			foundMarker = null;
			return false;
		}

		private void OnFadeIn()
		{
			isFading = true;

			PlayerEntity player = GameManager.Player;
			if (player)
			{
				player.movement.ResetVelocity();

				if (initialized && !alwaysResetToStartMarker)
				{
					// reset position
					player.movement.Teleport(lastSafePosition);
				}
				else
				{
					// if there is no safe position yet, send them back to the start marker instead.
					if (TryFindStartMarker(out var marker))
					{
						marker.SetPlayer(player);
					}
				}
			}

			switch (transitionType)
			{
				case LevelTransitionType.Fade:		GameManager.UIManager.FadeFX.FadeFromBlack(transitionDuration, OnFadeOut); break;
				case LevelTransitionType.Mirror:	GameManager.UIManager.MirrorFX.FadeOut(transitionDuration, OnFadeOut); break;
			}
		}

		private void OnFadeOut() => isFading = false;
	}
}
