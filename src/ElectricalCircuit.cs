/*
 * Models a switchable link between one ElectricalSource and a set of ElectricalBehaviour
 * dependants; the circuit is powered only while it is open and the source is running. In Awake the
 * circuit registers with its source. When the source changes power, it calls SetOpen or
 * ApplyElectricSourcePowerChange, and the circuit passes the change on by invoking its dependants'
 * delegates. The open flag and the last instigator are saved.
 */
using Elnevel.Saving;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel
{
	public class ElectricalCircuit : MonoBehaviour, ISaveComponent
	{
		public Action<GameObject> OnPowerChanged;

		//state
		[SerializeField] private ElectricalSource electricSource;

		[SerializeField] private bool startOpen = true;

		private bool isOpen;

		private GameObject lastInstigator;

		private List<ElectricalBehaviour> dependants;

		/// <summary>
		/// Here "open" means conducting: an open circuit on a running source is powered, and
		/// without a source it never is.
		/// </summary>
		public bool IsPowered => (electricSource) ? (IsOpen && electricSource.IsRunning) : false;

		/// <summary>
		/// Before Awake, startOpen is reported in place of the not-yet-set field.
		/// </summary>
		public bool IsOpen => (isOpen || (!HasInitialized && startOpen));

		private bool HasDependants { get; set; }

		private bool HasInitialized { get; set; }

		/// <summary>
		/// Set by SetOpen so that a state applied before Awake, such as from a load, is not
		/// replaced by startOpen.
		/// </summary>
		private bool HasSetOpen { get; set; }

		//save
		public bool ShouldSave => !(isOpen == startOpen);

		public string LoadID => loadId;
		private const string loadId = "electricCircuit";

		public SaveVersion SaveVersion => saveVersion;
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		public object SaveData()
		{
			StateData stateData = new StateData();
			stateData.open = isOpen;

			// The instigator id is written only when the instigator is registered with the save
			// system; otherwise it keeps its default value.
			if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId instigatorId))
			{
				stateData.instigatorId = instigatorId;
			}

			return stateData;
		}

		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;

			GameObject instigator;
			if (SaveLoadManager.TryFindGameObject(stateData.instigatorId, out GameObject savedInstigator))
			{
				instigator = savedInstigator;
			}
			else
			{
				// If the saved instigator cannot be resolved, the circuit itself stands in as the
				// instigator.
				instigator = gameObject;
			}

			// includeDependents is false, so dependants get no change events, only the immediate
			// refresh inside SetOpen and then the load notification.
			SetOpen(stateData.open, false, instigator);
			OnPowerLoaded();
		}

		private struct StateData
		{
			public bool open;
			public SaveObjectId instigatorId;
		}

		private void Awake()
		{
			if (!HasSetOpen)
			{
				isOpen = startOpen;
			}

			HasInitialized = true;

			if (electricSource)
			{
				electricSource.AddCircuit(this);
			}

			SaveLoadManager.AddSaveComponent(gameObject, this);
		}

		/// <summary>
		/// Without a source, every flag returns false, None included. For example, when the circuit
		/// is open and the source is running, Powered is true and Unpowered is false. Any flag
		/// other than the three listed also returns false.
		/// </summary>
		public bool HasConditions(ElectricalConditionFlags conditions)
		{
			if (electricSource)
			{
				switch (conditions)
				{
					case ElectricalConditionFlags.Powered:

						return IsOpen && electricSource.IsRunning;

					case ElectricalConditionFlags.Unpowered:

						return !IsOpen || !electricSource.IsRunning;

					case ElectricalConditionFlags.None:

						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The list is created on first use, and duplicates are not checked, so a dependant added
		/// twice is notified twice.
		/// </summary>
		public void AddDependant(ElectricalBehaviour electrical)
		{
			if (!HasDependants)
			{
				dependants = new List<ElectricalBehaviour>();
				HasDependants = true;
			}

			dependants.Add(electrical);
		}

		public void RemoveDependant(ElectricalBehaviour electrical)
		{
			if (HasDependants)
			{
				dependants.Remove(electrical);
			}
		}

		public void Open(GameObject instigator)
		{
			SetOpen(true, true, instigator);
		}

		public void Close(GameObject instigator)
		{
			SetOpen(false, true, instigator);
		}

		public void SetOpen(bool open)
		{
			SetOpen(open, true, gameObject);
		}

		/// <summary>
		/// When includeDependents is true, each dependant receives OnPowerChanged and then
		/// OnPowerChangedImmediate; otherwise only the immediate refresh is sent. The source calls
		/// this with its running state, so the circuit's open flag follows the source.
		/// </summary>
		public void SetOpen(bool open, bool includeDependents, GameObject instigator)
		{
			isOpen = open;
			lastInstigator = instigator;

			if (includeDependents)
			{
				OnPowerUpdate(instigator);
			}

			OnPowerUpdateImmediate();

			HasInitialized = true;
			HasSetOpen = true;
		}

		/// <summary>
		/// Records the instigator and, if asked, notifies dependants, but leaves isOpen unchanged.
		/// </summary>
		public void ApplyElectricSourcePowerChange(GameObject instigator, bool includeDependents)
		{
			lastInstigator = instigator;

			if (includeDependents)
			{
				OnPowerUpdate(instigator);
			}
		}

		private void OnPowerUpdate(GameObject instigator)
		{
			lastInstigator = instigator;

			if (HasDependants)
			{
				int count = dependants.Count;
				for (int i = 0; i < count; i++)
				{
					dependants[i].OnPowerChanged?.Invoke(instigator);
				}
			}
		}

		private void OnPowerLoaded()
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

		private void OnPowerUpdateImmediate()
		{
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
		/// Removes the circuit from the save system; it does not unregister from its source.
		/// </summary>
		private void OnDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
