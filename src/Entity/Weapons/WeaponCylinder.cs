/*
 * Rotates a wheel transform in fixed angular steps and tracks which step it is on, wrapping the
 * index within 0 to turnIncrements - 1. Turn starts a timed rotation of one step from the wheel's
 * current rotation. SetTurnIndex snaps to an absolute step measured from the rotation captured at
 * initialization. LateUpdate drives the wheel only after SetControl(true), and initialization runs
 * lazily so that calls made before Awake still see the start rotation.
 */
using Elnevel.Sound;

using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponCylinder : MonoBehaviour
	{
		[SerializeField] private int turnIncrements = 6;
		[SerializeField] private Vector3 turnAxis = Vector3.right;
		[SerializeField] private float turnAngle = 60;
		[SerializeField] private float turnTime = 0.5f;

		[SerializeField] private Transform wheel;

		[Space]
		[SerializeField] private SoundAsset turnSound;
		[SerializeField] private SoundSource soundSource;

		private float turnSpeed = 1f;

		private bool isControlled;
		private bool isTurning;
		private float startAngle;
		private float turnTimer;
		private int turnIndex;

		private Quaternion startRotation;
		private Quaternion lastRotation;
		private Quaternion targetRotation;

		private bool HasInitialized { get; set; }

		public int TurnIndex => turnIndex;
		public int TurnIncrements => turnIncrements;

		private void Awake()
		{
			if (!HasInitialized)
			{
				Initialize();
			}
		}

		private void LateUpdate()
		{
			// While controlled, the wheel is written on every LateUpdate, either animating toward
			// the target or held on it.
			if (isControlled)
			{
				if (isTurning && wheel)
				{
					if (turnTimer < turnTime)
					{
						// turnTimer grows at turnSpeed per second, so a turnTime of 0.5 at speed 2
						// finishes in 0.25 s.
						turnTimer += (Time.deltaTime * turnSpeed);
						wheel.localRotation = Quaternion.Slerp(lastRotation, targetRotation, turnTimer / turnTime);
					}
					else
					{
						wheel.localRotation = targetRotation;
						isTurning = false;
					}
				}
				else
				{
					wheel.localRotation = targetRotation;
				}
			}
		}

		private void Initialize()
		{
			if (wheel)
			{
				startRotation = wheel.localRotation;
				lastRotation = startRotation;
				targetRotation = startRotation;
			}

			HasInitialized = true;
		}

		public void SetControl(bool doControl)
		{
			isControlled = doControl;
		}

		public void Turn()
		{
			Turn(1f);
		}

		public void Turn(float turnSpeed)
		{
			this.turnSpeed = turnSpeed;
			Turn(1, turnSpeed, false);
		}

		public void Turn(int direction)
		{
			Turn(direction, 1f, false);
		}

		public void Turn(WeaponCylinderConfig config)
		{
			if (!HasInitialized)
			{
				Initialize();
			}

			// An instant turn snaps first, and an animated turn in TurnDirection can still follow
			// from the snapped pose.
			if (config.InstantTurn)
			{
				SetControl(true);

				int newTurnIndex = config.TurnIndex;

				if (config.RelativeTurnIndex)
				{
					newTurnIndex = (turnIndex + config.TurnIndex);
				}

				if (newTurnIndex < 0)
				{
					newTurnIndex = turnIncrements - 1;
				}
				else if (newTurnIndex > (turnIncrements - 1))
				{
					newTurnIndex = 0;
				}

				SetTurnIndex(newTurnIndex);
			}

			if (config.TurnDirection != 0)
			{
				Turn(config.TurnDirection, config.TurnSpeed, config.PlaySound);
			}
		}

		public void Turn(int direction, float speed, bool playSound)
		{
			if (!HasInitialized)
			{
				Initialize();
			}

			if (wheel)
			{
				lastRotation = wheel.localRotation;
			}

			turnSpeed = speed;
			// The target is built from the wheel's current rotation, so a turn issued halfway
			// through a 60° step lands at 90°, not 120°.
			targetRotation = lastRotation * Quaternion.Euler(turnAxis * turnAngle * direction);
			turnTimer = 0f;

			turnIndex += direction;

			// Wraps to the other end: with 6 increments, index 5 plus 1 becomes 0 and 0 minus 1
			// becomes 5.
			if (turnIndex < 0)
			{
				turnIndex = turnIncrements - 1;
			}
			else if (turnIndex > (turnIncrements - 1))
			{
				turnIndex = 0;
			}

			isTurning = true;

			if (turnSound && playSound)
			{
				soundSource.Play(turnSound);
			}
		}

		public void SetTurnIndex(int index)
		{
			if (!HasInitialized)
			{
				Initialize();
			}

			// Measured absolutely from startRotation, so index 2 with a 60° step gives 120°. If a
			// turn is still animating, LateUpdate now slerps toward this new target.
			float targetAngle = turnAngle * index;

			turnIndex = index;
			targetRotation = startRotation * Quaternion.Euler(turnAxis * targetAngle);

			if (wheel)
			{
				wheel.localRotation = targetRotation;
			}
		}
	}
}
