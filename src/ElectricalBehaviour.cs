/*
 * Represents a powered device that takes its power from an ElectricalSource or an
 * ElectricalCircuit. Awake registers it with whichever is assigned, so they can invoke its
 * OnPowerChanged, OnPowerLoadedFromSave and OnPowerChangedImmediate delegates. Awake also binds
 * each delegate to a handler here that recomputes IsPowered and switches VFX, renderer materials
 * and the damage trigger to match; the full change handler also raises the UnityEvents. Only the
 * on/off flag is saved, and whichever of LoadData or Start runs first does the first
 * initialisation, guarded by HasInitialized. TryInteract and HasPowerRequirements test the device
 * against its powerRequirement flag.
 */
using System;
using System.Collections.Generic;
using Elnevel.Saving;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	public class ElectricalBehaviour : MonoBehaviour, ISaveComponent
	{
		//events
		public Action<GameObject> OnPowerChanged;
		/// <summary>
		/// Invoked by the owning source or circuit after it loads from save; Awake binds it to
		/// OnPowerLoaded, which raises the UnityEvents only when playFromLoad is set.
		/// </summary>
		public Action OnPowerLoadedFromSave;
		/// <summary>
		/// Invoked for refreshes that must not raise events; Awake binds it to
		/// OnPowerUpdateImmediate, which only updates visuals and damage.
		/// </summary>
		public Action OnPowerChangedImmediate;

		[SerializeField] private ElectricalSource electricSource;
		[SerializeField] private ElectricalCircuit electricCircuit;

		[Header("Components")]
		[SerializeField] private VFXSystem fxSystem;
		[SerializeField] private VFXGroup fxGroup;
		[SerializeField] private DamageTrigger damageTrigger;
		[SerializeField] private bool startOn = true;
		/// <summary>
		/// With None, HasPowerRequirements and TryInteract treat the device as satisfied even while
		/// it is switched off.
		/// </summary>
		[SerializeField] private ElectricalConditionFlags powerRequirement = ElectricalConditionFlags.Powered;
		/// <summary>
		/// When false, power changes never toggle the damage trigger, but TryInteract can still
		/// apply damage through it.
		/// </summary>
		[SerializeField] private bool updateDamage = true;
		/// <summary>
		/// Optional; when set, child renderers using a material from the atlas are swapped between
		/// that group's on and off materials.
		/// </summary>
		[SerializeField] private ElectricalMaterialGroupAtlas electricalMaterialAtlas;

		[Header("Fuel")]
		[Tooltip("Fuel usage per second")]
		[SerializeField] private float fuelUsage;

		/// <summary>
		/// Set only through SetFuelUsage(bool); the source adds FuelUsage to its per-frame drain
		/// only for dependants with this flag set.
		/// </summary>
		private bool isUsingFuel;

		[Header("Events")]
		[Tooltip("Should the Power Events play when loading from save")]
		[SerializeField] private bool playFromLoad;
		/// <summary>
		/// Raised after a change when HasPower is true, meaning the source is running or the
		/// circuit is powered, which is not the same test as IsPowered.
		/// </summary>
		public UnityEvent<GameObject> OnPowerOn;
		public UnityEvent<GameObject> OnPowerOff;
		/// <summary>
		/// Raised after a change when IsPowered holds, that is, when powerRequirement is met.
		/// </summary>
		public UnityEvent<GameObject> OnValidPowerRequirements;
		public UnityEvent<GameObject> OnInvalidPowerRequirements;

		//Electrical Materials
		private List<Renderer> electricalRenderers;
		/// <summary>
		/// Kept parallel to electricalRenderers: entry i is the material pair for renderer i.
		/// </summary>
		private List<ElectricalMaterialGroup> electricalMaterialGroups;

		//state
		private bool isOn;

		/// <summary>
		/// Until Start or LoadData has run, startOn is reported, so queries made before
		/// initialisation see the starting state instead of the default false.
		/// </summary>
		public bool IsOn => (isOn || (!HasInitialized && startOn));
		public bool IsPowered => HasPowerRequirements();
		public bool RequiresPower => (powerRequirement != ElectricalConditionFlags.None);
		public bool IsUsingFuel => isUsingFuel;
		public float FuelUsage => fuelUsage;
		public ElectricalSource ElectricSource => electricSource;

		private bool HasInitialized { get; set; }

		//save
		public bool ShouldSave => !(isOn == startOn);

		public string LoadID => loadId;
		private const string loadId = "electricBehaviour";

		public SaveVersion SaveVersion => saveVersion;
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		/// <summary>
		/// Only isOn is written; whether the device has power is worked out again from the source
		/// or circuit after loading.
		/// </summary>
		public object SaveData()
		{
			StateData stateData = new StateData();

			stateData.on = isOn;
			return stateData;
		}

		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;

			// Must come before UpdateFX, because ToggleElectricalMaterials does nothing while the
			// renderer list is still null.
			FindElectricalMaterials();

			isOn = stateData.on;
			// Setting this here makes Start skip its own initialisation, so a loaded state is not
			// overwritten by startOn; it is set before IsOn is read so startOn no longer counts.
			HasInitialized = true;

			UpdateFX(IsOn && IsPowered);

			if (updateDamage && damageTrigger)
			{
				damageTrigger.SetDamageable(IsOn && IsPowered);
			}
		}

		/// <summary>
		/// SaveData boxes this struct as object and LoadData casts it back, so the saved data must
		/// be this exact type.
		/// </summary>
		private struct StateData
		{
			public bool on;
		}

		/// <summary>
		/// The handlers are bound before the device registers with its source or circuit, so any
		/// notification from them reaches a subscribed delegate.
		/// </summary>
		private void Awake()
		{
			OnPowerChanged += OnPowerUpdate;
			OnPowerLoadedFromSave += OnPowerLoaded;
			OnPowerChangedImmediate += OnPowerUpdateImmediate;

			if (electricSource)
			{
				electricSource.AddDependant(this);
			}

			if (electricCircuit)
			{
				electricCircuit.AddDependant(this);
			}

			SaveLoadManager.AddSaveComponent(gameObject, this);
		}

		private void Start()
		{
			// Skipped when LoadData has already run, so the loaded isOn is not replaced by
			// startOn.
			if (!HasInitialized)
			{
				FindElectricalMaterials();

				isOn = startOn;

				UpdateFX(IsOn && IsPowered);
				if (updateDamage && damageTrigger)
				{
					damageTrigger.SetDamageable(IsOn && IsPowered);
				}
			}

			HasInitialized = true;
		}

		/// <summary>
		/// Collects each child renderer whose shared material belongs to an atlas group. For
		/// example, with three child renderers of which two use atlas materials, both lists end
		/// with two entries at matching indexes. Without an atlas the lists stay null.
		/// </summary>
		private void FindElectricalMaterials()
		{
			if (electricalMaterialAtlas == null)
			{
				return;
			}

			Renderer[] renderers = GetComponentsInChildren<Renderer>();

			electricalRenderers = new List<Renderer>();
			electricalMaterialGroups = new List<ElectricalMaterialGroup>();

			for (int i = 0; i < renderers.Length; i++)
			{
				// The atlas maps both the on and the off material of a group, so a renderer is
				// found whichever state it is currently showing.
				if (electricalMaterialAtlas.TryGetMaterialGroup(renderers[i].sharedMaterial, out ElectricalMaterialGroup matGroup))
				{
					electricalRenderers.Add(renderers[i]);
					electricalMaterialGroups.Add(matGroup);
				}
			}
		}

		/// <summary>
		/// Swaps each collected renderer to the on or off material of its group by assigning
		/// sharedMaterial. Does nothing if no renderers were collected.
		/// </summary>
		private void ToggleElectricalMaterials(bool power)
		{
			if (electricalRenderers == null || electricalRenderers.Count == 0)
			{
				return;
			}

			if (power)
			{
				for (int i = 0; i < electricalRenderers.Count; i++)
				{
					electricalRenderers[i].sharedMaterial = electricalMaterialGroups[i].materialPowerOn;
				}
			}
			else
			{
				for (int i = 0; i < electricalRenderers.Count; i++)
				{
					electricalRenderers[i].sharedMaterial = electricalMaterialGroups[i].materialPowerOff;
				}
			}
		}
		public void TurnOn()
		{
			TurnOn(gameObject);
		}

		/// <summary>
		/// isOn is set before the delegate runs so that OnPowerUpdate reads the new state through
		/// IsPowered. The delegate is invoked without a null check, so Awake must have run first.
		/// </summary>
		public void TurnOn(GameObject instigator)
		{
			isOn = true;
			OnPowerChanged(instigator);
		}

		public void TurnOff()
		{
			TurnOff(gameObject);
		}

		public void TurnOff(GameObject instigator)
		{
			isOn = false;
			OnPowerChanged(instigator);
		}

		/// <summary>
		/// Each visual part is optional. The VFX system and group play when power is true and stop
		/// otherwise, and the material swap only runs when an atlas is assigned.
		/// </summary>
		private void UpdateFX(bool power)
		{
			if (fxSystem)
			{
				if (power)
				{
					fxSystem.Play();
				}
				else
				{
					fxSystem.Stop();
				}
			}

			if (fxGroup)
			{
				if (power)
				{
					fxGroup.Play();
				}
				else
				{
					fxGroup.Stop();
				}
			}

			if (electricalMaterialAtlas)
			{
				ToggleElectricalMaterials(power);
			}
		}

		/// <summary>
		/// Decides whether an interaction succeeds. With no requirement it always succeeds. With
		/// Powered it succeeds only when the device is on and its source is running or its circuit
		/// is powered. With Unpowered it succeeds only without that power; otherwise it damages the
		/// instigator's entity, if one is found, and fails. Any other flag returns false.
		/// </summary>
		public bool TryInteract(GameObject instigator)
		{
			if (powerRequirement != ElectricalConditionFlags.None)
			{
				bool hasPower = false;
				// Reads the isOn field rather than IsOn, so startOn does not count here before
				// initialisation.
				if (isOn)
				{
					// When both a source and a circuit are assigned, the source takes precedence.
					if (electricSource)
					{
						hasPower = electricSource.IsRunning;
					}
					else if (electricCircuit)
					{
						hasPower = electricCircuit.IsPowered;
					}
				}

				switch (powerRequirement)
				{
					case ElectricalConditionFlags.Powered:

						return hasPower;

					case ElectricalConditionFlags.Unpowered:

						if (hasPower)
						{
							if (damageTrigger && instigator && instigator.TryFindEntity(out Elnevel.Entity.EntityBehaviour entity))
							{
								damageTrigger.ApplyDamage(entity);
							}
						}
						else
						{
							return true;
						}

						return false;
				}

				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Backs IsPowered. With a requirement, the device must be on, and the source or circuit
		/// must meet the requirement flag. If neither is linked, the result is true. For example,
		/// with requirement Unpowered, the device on and its circuit closed,
		/// circuit.HasConditions(Unpowered) returns true.
		/// </summary>
		public bool HasPowerRequirements()
		{
			if (powerRequirement != ElectricalConditionFlags.None)
			{
				if (IsOn)
				{
					if (electricSource)
					{
						return electricSource.HasConditions(powerRequirement);
					}
					else if (electricCircuit)
					{
						return electricCircuit.HasConditions(powerRequirement);
					}
					else
					{
						return true;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// False when the device is off, and also when neither a source nor a circuit is linked.
		/// </summary>
		public bool HasPower()
		{
			if (IsOn)
			{
				if (electricSource)
				{
					return electricSource.IsRunning;
				}
				else if (electricCircuit)
				{
					return electricCircuit.IsPowered;
				}
			}

			return false;
		}

		/// <summary>
		/// Unlike HasPowerRequirements, this returns false for any flag, None included, when the
		/// device is off or unlinked.
		/// </summary>
		public bool HasConditions(ElectricalConditionFlags conditions)
		{
			if (IsOn)
			{
				if (electricSource)
				{
					return electricSource.HasConditions(conditions);
				}
				else if (electricCircuit)
				{
					return electricCircuit.HasConditions(conditions);
				}
			}

			return false;
		}

		/// <summary>
		/// Waking the source lets its OnUpdate run and drain fuel for this device.
		/// </summary>
		public void SetFuelUsage(bool isUsing)
		{
			isUsingFuel = isUsing;

			if (isUsingFuel && electricSource)
			{
				electricSource.Wake();
			}
		}

		public void SetFuelUsage(float newFuelUsage)
		{
			// Negative values are ignored, so the previous usage is kept.
			if (newFuelUsage >= 0f)
			{
				fuelUsage = newFuelUsage;
			}
		}

		#region Events
		/// <summary>
		/// Full change handler. It updates visuals and damage from IsPowered, then raises OnPowerOn
		/// or OnPowerOff from HasPower, then raises the valid or invalid requirement event from
		/// IsPowered.
		/// </summary>
		private void OnPowerUpdate(GameObject instigator)
		{
			bool canPower = IsPowered;

			UpdateFX(canPower);
			if (updateDamage && damageTrigger)
			{
				damageTrigger.SetDamageable(canPower);
			}

			if (HasPower())
			{
				OnPowerOn?.Invoke(instigator);
			}
			else
			{
				OnPowerOff?.Invoke(instigator);
			}

			if (canPower)
			{
				OnValidPowerRequirements.Invoke(instigator);
			}
			else
			{
				OnInvalidPowerRequirements.Invoke(instigator);
			}
		}

		/// <summary>
		/// Runs after a save is loaded. Visuals and damage are always brought in line, but the
		/// UnityEvents fire only when playFromLoad is set, with this object as the instigator.
		/// </summary>
		private void OnPowerLoaded()
		{
			bool canPower = IsPowered;

			UpdateFX(canPower);
			if (updateDamage && damageTrigger)
			{
				damageTrigger.SetDamageable(canPower);
			}

			if (playFromLoad)
			{
				if (HasPower())
				{
					OnPowerOn.Invoke(gameObject);
				}
				else
				{
					OnPowerOff.Invoke(gameObject);
				}

				if (canPower)
				{
					OnValidPowerRequirements.Invoke(gameObject);
				}
				else
				{
					OnInvalidPowerRequirements.Invoke(gameObject);
				}
			}
		}

		/// <summary>
		/// Event-free refresh of visuals and damage, used when a source or circuit changes state
		/// without notifying dependants.
		/// </summary>
		private void OnPowerUpdateImmediate()
		{
			bool canPower = IsPowered;

			UpdateFX(canPower);
			if (updateDamage && damageTrigger)
			{
				damageTrigger.SetDamageable(canPower);
			}
		}

		#endregion

		/// <summary>
		/// Unregisters from the source and circuit. Clearing the atlas empties its shared lookup
		/// for every user; the next TryGetMaterialGroup rebuilds it.
		/// </summary>
		private void OnDestroy()
		{
			if (electricSource)
			{
				electricSource.RemoveDependant(this);
			}

			if (electricCircuit)
			{
				electricCircuit.RemoveDependant(this);
			}

			if (electricalMaterialAtlas)
			{
				electricalMaterialAtlas.ClearAtlasData();
			}

			OnPowerChanged -= OnPowerUpdate;
			OnPowerLoadedFromSave -= OnPowerLoaded;

			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
