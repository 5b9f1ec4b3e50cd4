/*
 * Entity that generates power, optionally gated by fuel held in an ItemReceptacle. It drives
 * everything wired to it: a wheel, sounds, a light, frob links, registered circuits and
 * ElectricalBehaviour dependants. isPowered is the requested state, canPower reflects fuel, and
 * isRunning is true only when both hold; SetPowered recomputes isRunning and broadcasts the
 * change. While awake, OnUpdate counts down a timeout that turns power back on and drains fuel for
 * dependants that are using it. The requested state, the timer and the instigator are saved.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;
using Elnevel.World.Lighting;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	public class ElectricalSource : EntityBehaviour, ISaveComponent
	{
		[SerializeField] private bool startPowered = true;
		/// <summary>
		/// Copied into the timer by StartTimeOutTimer, and OnUpdate powers the source back on when
		/// the timer reaches zero. At -1 the timer starts non-positive and never counts down.
		/// </summary>
		[SerializeField] private float timeOutDuration = -1f;
		
		[SerializeField] private FrobEntity[] frobLinks;
		[SerializeField] private WheelEntity wheel;
		[SerializeField] private LightSource lightSource;
		[SerializeField] private SoundSource fxSound;
		[SerializeField] private SoundSource loopSound;

		[Header("Fuel")]
		[SerializeField] private ItemReceptacle fuelReceptacle;

		//events
		[Header("Events")]
		[SerializeField] private UnityEvent<GameObject> OnPoweredOn;
		[SerializeField] private UnityEvent<GameObject> OnPoweredOff;
		[SerializeField] private UnityEvent<GameObject> OnLoadPowerOn;
		[SerializeField] private UnityEvent<GameObject> OnLoadPowerOff;

		private bool isPowered;
		private float timeOutTimer;

		private bool canPower;
		private bool isRunning;
		private GameObject instigator;

		private List<ElectricalCircuit> circuits;
		private List<ElectricalBehaviour> dependants;
		private List<ElectricalBehaviour> fuelDependants;

		/// <summary>
		/// Before the first SetPowered, startPowered stands in for isPowered; in both cases fuel
		/// must allow power.
		/// </summary>
		public bool IsPowered => (canPower && (isPowered || (!HasSetPowerState && startPowered)));
		public bool IsRunning => (isRunning);

		private bool HasSetPowerState
		{
			get;
			set;
		}

		private bool HasCircuits
		{
			get;
			set;
		}

		private bool HasDependants
		{
			get;
			set;
		}

		private bool HasFuelDependants
		{
			get;
			set;
		}

		public bool CanPower => canPower;

		//save
		public bool ShouldSave => !(isPowered == startPowered);

		public string LoadID => loadId;
		private const string loadId = "electricSource";

		public SaveVersion SaveVersion => saveVersion;
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		public object SaveData()
		{
			StateData stateData = new StateData();

			stateData.powered = isPowered;
			// The remaining timeout is saved so that a pending restart can continue after loading.
			stateData.timer = timeOutTimer;

			if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out SaveObjectId instigatorId))
			{
				stateData.instigatorId = instigatorId;
			}

			return stateData;
		}

		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;

			timeOutTimer = stateData.timer;

			if (SaveLoadManager.TryFindGameObject(stateData.instigatorId, out GameObject savedInstigator))
			{
				instigator = savedInstigator;
			}
			else
			{
				instigator = gameObject;
			}

			// Fuel is checked first so that canPower is current before SetPowered works out
			// isRunning; the call is instant and sends neither dependant updates nor events.
			UpdateFuelState(false);
			SetPowered(stateData.powered, true, false, false, instigator);
			OnPowerLoadedFromSave();

			if (IsRunning)
			{
				OnLoadPowerOn.Invoke(gameObject);
			}
			else
			{
				OnLoadPowerOff.Invoke(gameObject);
			}

			// A positive timer means a timeout was still counting when the game was saved.
			if (timeOutTimer > 0f)
			{
				enabled = true;
			}
		}

		private struct StateData
		{
			public bool powered;
			public float timer;
			public SaveObjectId instigatorId;
		}

		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		#region EntityBehaviour
		private static PropertyName entityTypeId = "entity_electrical";

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			isPowered = startPowered;
			instigator = gameObject;

			// With a fuel receptacle, canPower starts false until UpdateFuelState checks the
			// receptacle's contents in Start or LoadData.
			canPower = !HasFuelRequirement();

			SaveLoadManager.AddSaveComponent(this, this);
		}

		private void Start()
		{
			UpdateFuelState(false);

			// Skipped when LoadData has already set the power state.
			if (!HasSetPowerState)
			{
				SetPowered(startPowered, true, false, false, instigator);
			}

			// The entity is put to sleep here; StartTimeOutTimer and
			// ElectricalBehaviour.SetFuelUsage wake it when it needs to update.
			SetSleeping(true);
		}

		/// <summary>
		/// For example, with fuel dependants using 0.5 and 1.5 per second, where only the second is
		/// using fuel, a 0.1 s frame removes 0.15 fuel.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (timeOutTimer > 0f)
			{
				timeOutTimer -= deltaTime;
				if (timeOutTimer <= 0f)
				{
					// When the timeout ends, power is turned on in full: not instant, with
					// dependants updated and events raised.
					SetPowered(true, false, true, true, instigator);
				}
			}

			if (HasFuelDependants)
			{
				float totalFuelUsage = 0f;

				for (int i = 0; i < fuelDependants.Count; i++)
				{
					if (fuelDependants[i].IsUsingFuel)
					{
						totalFuelUsage += fuelDependants[i].FuelUsage;
					}
				}

				RemoveFuelQuantity(totalFuelUsage * deltaTime);
			}
		}

		/// <summary>
		/// The source stays awake while a timeout is pending, or while any fuel dependant is
		/// registered, even one that is not currently using fuel.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (timeOutTimer > 0f)
			{
				return false;
			}

			if (HasFuelDependants && fuelDependants.Count > 0)
			{
				return false;
			}

			return true;
		}
		#endregion

		public bool HasConditions(ElectricalConditionFlags conditions)
		{
			TryInitialize();

			// Any flag other than the three listed is treated like Powered.
			switch (conditions)
			{
				case ElectricalConditionFlags.Powered:

					return isRunning;

				case ElectricalConditionFlags.Unpowered:

					return !isRunning;

				case ElectricalConditionFlags.None:

					return true;

				default:

					return isRunning;
			}
		}

		public void SetInstigator(GameObject instigator)
		{
			this.instigator = instigator;
		}

		public void SetPowered(bool powered)
		{
			// Sets power as a non-instant change that updates dependants and raises events, with
			// this object as the instigator.
			SetPowered(powered, false, true, true, gameObject);
		}

		/// <summary>
		/// Without a receptacle, canPower is true; with one, canPower is true only while the
		/// receptacle holds items. attemptToPower re-applies the current request. For example, if
		/// isPowered is true and the receptacle empties, canPower becomes false and
		/// SetPowered(true) leaves isRunning false.
		/// </summary>
		public void UpdateFuelState(bool attemptToPower)
		{
			if (HasFuelRequirement())
			{
				if (SatisfiesFuelRequirement())
				{
					canPower = true;
				}
				else
				{
					canPower = false;
				}
			}
			else
			{
				canPower = true;
			}

			if (attemptToPower)
			{
				SetPowered(isPowered);
			}
		}

		public bool HasFuelRequirement()
		{
			if (fuelReceptacle != null)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool SatisfiesFuelRequirement()
		{
			return (fuelReceptacle && fuelReceptacle.HasItemCount);
		}

		/// <summary>
		/// instant skips the stop sound and passes through to the wheel and light.
		/// includeDependents updates the light, frob links, circuits and dependants. includeEvents
		/// raises OnPoweredOn or OnPoweredOff.
		/// </summary>
		public void SetPowered(bool powered, bool instant, bool includeDependents, bool includeEvents, GameObject instigator)
		{
			SetInstigator(instigator);

			bool wasRunning = isRunning;

			isPowered = powered;

			if (!canPower || !powered)
			{
				isRunning = false;
			}
			else
			{
				isRunning = true;
			}

			bool updateState = true;
			// Once a state has been set, a call that leaves isRunning unchanged skips the wheel,
			// the sounds and the dependants. Events still fire if requested, and the immediate
			// notification still runs.
			if (wasRunning == isRunning && HasSetPowerState)
			{
				updateState = false;
				includeDependents = false;
			}

			if (includeEvents)
			{
				if (isRunning)
				{
					OnPoweredOn?.Invoke(instigator);
				}
				else
				{
					OnPoweredOff?.Invoke(instigator);
				}
			}

			if (updateState)
			{
				if (wheel)
				{
					wheel.SetRotateLoop(isRunning, instigator, instant, !instant);
				}

				// The stop sound plays only on a shut-off that is not instant.
				if (!instant && !isRunning && fxSound)
				{
					fxSound.Play();
				}

				if (loopSound)
				{
					if (isRunning)
					{
						loopSound.Play();
					}
					else
					{
						loopSound.Stop();
					}
				}
			}

			if (includeDependents)
			{
				if (lightSource)
				{
					lightSource.SetLit(isRunning, instigator, instant);
				}

				if (frobLinks.Length > 0)
				{
					foreach (FrobEntity frobLink in frobLinks)
					{
						frobLink.SetState(isRunning);
					}
				}

				if (HasCircuits)
				{
					int count = circuits.Count;
					for (int i = 0; i < count; i++)
					{
						// Circuits follow the running state: they are opened while the source runs
						// and closed when it stops, and they pass the change on to their own
						// dependants.
						circuits[i].SetOpen(isRunning, includeDependents, instigator);
					}
				}

				if (HasDependants)
				{
					int count = dependants.Count;
					ElectricalBehaviour dependant;

					for (int i = 0; i < count; i++)
					{
						dependant = dependants[i];
						dependant.OnPowerChanged?.Invoke(instigator);

						if (isRunning)
						{
							// This is raised with the source's game object, separately from
							// whatever OnPowerChanged triggers inside the dependant.
							dependant.OnPowerOn?.Invoke(gameObject);
						}
						else
						{
							dependant.OnPowerOff?.Invoke(gameObject);
						}
					}
				}
			}

			// Runs on every call, even when nothing changed, so circuits record the instigator and
			// dependants refresh their visuals.
			OnPowerChangedImmediate();

			HasSetPowerState = true;
		}

		public void OnPowerLoadedFromSave()
		{
			if (HasDependants)
			{
				int count = dependants.Count;
				for (int i = 0; i < count; i++)
				{
					dependants[i].OnPowerLoadedFromSave?.Invoke();
				}
			}
		}

		/// <summary>
		/// Circuits are told with includeDependents false, so they only record the instigator; only
		/// dependants registered directly on this source get an immediate refresh from here.
		/// </summary>
		public void OnPowerChangedImmediate()
		{
			if (HasCircuits)
			{
				int count = circuits.Count;
				for (int i = 0; i < count; i++)
				{
					circuits[i].ApplyElectricSourcePowerChange(instigator, false);
				}
			}

			if (HasDependants)
			{
				int count = dependants.Count;
				for (int i = 0; i < count; i++)
				{
					dependants[i].OnPowerChangedImmediate?.Invoke();
				}
			}
		}

		/// <summary>
		/// Waking is needed because ShouldSleep keeps the entity awake only once the timer is
		/// positive and OnUpdate is running.
		/// </summary>
		public void StartTimeOutTimer()
		{
			timeOutTimer = timeOutDuration;

			Wake();
		}

		public void AddCircuit(ElectricalCircuit circuit)
		{
			// The list is created on first use, and later duplicates are ignored.
			if (!HasCircuits)
			{
				circuits = new List<ElectricalCircuit>();
				HasCircuits = true;
			}
			else if (circuits.Contains(circuit))
			{
				return;
			}

			circuits.Add(circuit);
		}

		public void RemoveCircuit(ElectricalCircuit circuit)
		{
			if (HasCircuits && circuits.Contains(circuit))
			{
				circuits.Remove(circuit);
			}
		}

		/// <summary>
		/// The fuel dependant list is created only if a receptacle exists at the first
		/// registration. A dependant joins it only if its FuelUsage is positive when it registers,
		/// so later changes to its usage do not affect membership.
		/// </summary>
		public void AddDependant(ElectricalBehaviour electrical)
		{
			if (!HasDependants)
			{
				dependants = new List<ElectricalBehaviour>();

				if (HasFuelRequirement())
				{
					fuelDependants = new List<ElectricalBehaviour>();
					HasFuelDependants = true;
				}

				HasDependants = true;
			}

			if (!dependants.Contains(electrical))
			{
				dependants.Add(electrical);

				if (HasFuelRequirement() && electrical.FuelUsage > 0f)
				{
					fuelDependants.Add(electrical);
				}
			}
		}

		public void RemoveDependant(ElectricalBehaviour electrical)
		{
			if (HasDependants)
			{
				if (dependants.Contains(electrical))
				{
					dependants.Remove(electrical);
				}

				if (fuelDependants != null && fuelDependants.Contains(electrical))
				{
					fuelDependants.Remove(electrical);
				}
			}
		}

		public void RemoveFuelQuantity(float quantity)
		{
			// Zero is passed on as-is when no dependant is using fuel.
			if (fuelReceptacle)
			{
				fuelReceptacle.RemoveItemQuantity(quantity);
			}
		}
	}
}
