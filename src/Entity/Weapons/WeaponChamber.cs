/*
 * Tracks one weapon chamber's ammo count and state, shows the bullet or casing model that matches
 * that state, and animates a bullet push and a casing ejection. Awake attaches the chamber to its
 * bone and hides both models. Start then records their resting poses, and Update runs the timers
 * that PushBullet and EjectCasing start. Model visibility depends on both the state and the render
 * flag, so SetState and SetRenderState each recompute it using the other.
 */
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class WeaponChamber : MonoBehaviour
	{
		[SerializeField] private WeaponChamberTypes chamberType;

		[SerializeField] private Transform chamberBone;
		[SerializeField] private Transform ejectBone;

		[SerializeField] private WeaponCartridge cartridge;
		
		[SerializeField] private bool ignoreOnReload;

		[SerializeField] private PhysicsSpawner shellSpawner;
		[SerializeField] private Transform bullet;
		[SerializeField] private Transform casing;

		[SerializeField] private int maxCapacity = 1;
		[SerializeField] private int feedLimit = 1;

		[SerializeField] private bool pushOnInsert;
		[SerializeField] private Vector3 pushAxis;
		[SerializeField] private float pushDistance;
		[SerializeField] private float pushSpeed;

		private float animationSpeed = 1f;
		private float animationTimer;
		private bool isRendered = true;
		private bool isEjecting;

		private WeaponChamberStates currentState;
		private int ammoCount;

		private float ejectTimer;
		private float physicsMuteTime;

		private Vector3 bulletStartPosition;
		private Vector3 bulletTargetPosition;

		private Vector3 casingStartPosition;
		private Quaternion casingStartRotation;

		private Transform tr;

		public bool IsEjecting => isEjecting;

		public bool IgnoreOnReload => ignoreOnReload;
		public bool PushOnInsert => pushOnInsert;

		public WeaponChamberTypes ChamberType => chamberType;
		public WeaponChamberStates State => currentState;
		public int AmmoCount => ammoCount;
		/// <summary>
		/// Free room up to maxCapacity; for example, a capacity of 1 holding 0 rounds gives 1.
		/// </summary>
		public int AmmoSpace => maxCapacity - ammoCount;

		public int FeedLimit => feedLimit;
		/// <summary>
		/// Room left under feedLimit, floored at zero: a limit of 1 holding 3 rounds gives max(-2,
		/// 0) = 0.
		/// </summary>
		public int FeedSpace => Mathf.Max(feedLimit - ammoCount, 0);

		public WeaponChamberData CreateChamberData()
		{
			return new WeaponChamberData()
			{
				ammoCount = ammoCount,
				state = currentState
			};
		}

		public WeaponChamberData RefreshChamberData(WeaponChamberData data)
		{
			data.ammoCount = ammoCount;
			data.state = currentState;
			return data;
		}

		public void ApplyChamberData(WeaponChamberData data)
		{
			SetAmmoCount(data.ammoCount);
			SetState(data.state);
		}

		private void Awake()
		{
			tr = GetComponent<Transform>();

			if (chamberBone)
			{
				tr.SetParent(chamberBone, true);
			}

			if (bullet)
			{
				bullet.gameObject.SetActive(false);
			}

			if (casing)
			{
				casing.gameObject.SetActive(false);
			}
		}

		private void Start()
		{
			if (bullet)
			{
				// Resting poses are captured here, and PushBullet, EjectCasing, ResetCasing and
				// ResetBulletPush all work relative to them.
				bulletStartPosition = bullet.transform.localPosition;
			}

			if (casing)
			{
				casingStartPosition = casing.localPosition;
				casingStartRotation = casing.localRotation;
			}
		}

		private void Update()
		{
			if (animationTimer > 0f)
			{
				// The timer runs from 1 down to 0 at animationSpeed per second, so a pushSpeed of
				// 4 finishes the push in 0.25 s. The lerp factor is 1 minus the timer.
				animationTimer -= Time.deltaTime * animationSpeed;

				if (animationTimer > 0f)
				{
					bullet.localPosition = Vector3.Lerp(bulletStartPosition, bulletTargetPosition, 1f - (animationTimer));
				}
				else
				{
					bullet.localPosition = bulletTargetPosition;
				}
			}

			if (isEjecting)
			{
				if (ejectTimer > 0f)
				{
					ejectTimer -= Time.deltaTime;

					// When the eject time runs out, the animated casing is returned and hidden,
					// and a physical shell is spawned in its place. A duration of zero or less
					// never reaches this point, so isEjecting stays set until ResetCasing is
					// called.
					if (ejectTimer <= 0f)
					{
						ResetCasing();
						SpawnPhysicsCasing();
					}
				}
			}
		}

		/// <summary>
		/// Flags may combine: Firing | Storage matches a chamber of either type, and no flags match
		/// nothing.
		/// </summary>
		public bool IsChamberType(WeaponChamberFlags chamberFlags)
		{
			if (chamberFlags.HasFlag(WeaponChamberFlags.Firing))
			{
				if (chamberType == WeaponChamberTypes.Firing)
				{
					return true;
				}
			}

			if(chamberFlags.HasFlag(WeaponChamberFlags.Storage))
			{
				if(chamberType == WeaponChamberTypes.Storage)
				{
					return true;
				}
			}

			return false;
		}

		public void SetRenderState(bool rendered)
		{
			isRendered = rendered;

			if (cartridge)
			{
				cartridge.SetRendered(rendered);
			}

			if (bullet)
			{
				bullet.gameObject.SetActive(rendered && currentState == WeaponChamberStates.Loaded);
			}

			if (casing)
			{
				casing.gameObject.SetActive(rendered && currentState == WeaponChamberStates.Casing);
			}
		}

		public void SetState(WeaponChamberStates state)
		{
			if (cartridge)
			{
				cartridge.SetCartridgeState(state);

				// After its state change, the cartridge is hidden again if the chamber isn't
				// rendered.
				if (!isRendered)
				{
					cartridge.SetRendered(false);
				}
			}

			// While the chamber is not rendered, the models are left as they are;
			// SetRenderState(true) later recomputes them from currentState.
			if (isRendered)
			{
				if (bullet)
				{
					bullet.gameObject.SetActive(state == WeaponChamberStates.Loaded);
				}

				if (casing)
				{
					casing.gameObject.SetActive(state == WeaponChamberStates.Casing);
				}
			}

			currentState = state;
		}

		/// <summary>
		/// Eject flags combine the same way: Casings | Loaded matches a spent or a loaded chamber,
		/// and an Empty chamber never matches.
		/// </summary>
		public bool ShouldEject(WeaponEjectFlags ejectFlags)
		{
			if (ejectFlags.HasFlag(WeaponEjectFlags.Casings))
			{
				if (currentState == WeaponChamberStates.Casing)
				{
					return true;
				}
			}

			if (ejectFlags.HasFlag(WeaponEjectFlags.Loaded))
			{
				if (currentState == WeaponChamberStates.Loaded)
				{
					return true;
				}
			}

			return false;
		}

		public void SetAmmoType(WeaponAmmoTypeConfig ammoType)
		{
			if (cartridge)
			{
				cartridge.SetAmmoType(ammoType);
			}
		}

		public void SetAmmoCount(int count)
		{
			ammoCount = count;
		}

		public void ModifyAmmoCount(int amount)
		{
			// Floored at zero, so 1 round plus -3 gives 0.
			ammoCount = Mathf.Max(ammoCount + amount, 0);
		}

		public void PushBullet()
		{
			// The target is an offset from the resting position rather than the current one, so
			// repeated pushes don't add up.
			bulletTargetPosition = bulletStartPosition + (pushAxis * pushDistance);
			animationSpeed = pushSpeed;
			animationTimer = 1f;
		}

		public void EjectCasing(float duration, float muteTime)
		{
			if (casing)
			{
				// The casing is reset to its resting pose and then handed to the eject bone with
				// its world pose kept, so it follows that bone until ResetCasing. Without a
				// casing, no ejection starts.
				casing.gameObject.SetActive(true);
				casing.localPosition = casingStartPosition;
				casing.localRotation = casingStartRotation;
				casing.SetParent(ejectBone, true);

				ejectTimer = duration;
				physicsMuteTime = muteTime;

				isEjecting = true;
			}
		}

		public void SpawnPhysicsCasing()
		{
			if (shellSpawner)
			{
				shellSpawner.Spawn(physicsMuteTime);
			}
		}

		public void ResetCasing()
		{
			if (casing)
			{
				// The parent is restored before the local pose is written, because the stored pose
				// is a local one.
				casing.SetParent(tr, true);
				casing.gameObject.SetActive(false);
				casing.localPosition = casingStartPosition;
				casing.localRotation = casingStartRotation;
			}

			isEjecting = false;
			ejectTimer = 0f;
		}

		public void ResetBulletPush()
		{
			if (bullet)
			{
				bullet.localPosition = bulletStartPosition;
			}

			animationTimer = 0f;
		}
	}
}
