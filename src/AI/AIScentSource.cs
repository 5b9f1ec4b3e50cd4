/*
 * Scent source that AI can sense: it registers itself with the AI manager while enabled and alive,
 * and reports position, sense level and range from its config. Its scent can be switched off for a
 * timed delay, after which Update turns it back on. It records which AI entities have already
 * investigated it, and saves scent state, pending delay and instigator only when they differ from
 * the defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Saving;

namespace Elnevel.AI
{
	public class AIScentSource : MonoBehaviour, ISaveComponent
	{
		[SerializeField] private AIScentConfig config;
		[SerializeField] private bool startScented = true;

		public bool HasScent => hasScent;

		public AIDetectLevel SenseLevel => config.SenseLevel;
		public float SenseRange => config.SenseRange;
		/// <summary>
		/// Squared range, so callers can compare against squared distances without taking a square
		/// root.
		/// </summary>
		public float SenseRangeSq => (config.SenseRange * config.SenseRange);

		public Vector3 Position => tr.position;
		public GameObject Instigator => instigator;

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		private bool hasInstigator;
		private bool hasScent;
		private bool hasPhysics;
		private float scentDelayTimer;
		private bool wasEnabled;
		private EntityBehaviour owner;
		private PhysicsBehaviour physics;
		private GameObject instigator;
		private HashSet<AIEntity> investigators;
		private Transform tr;
		private AIManager AIManager => GameManager.AIManager;

		private const string loadId = "scent";
		public string LoadID => loadId;

		/// <summary>
		/// False while the state matches a fresh spawn: scent equals startScented, no delay is
		/// pending, and no instigator was set.
		/// </summary>
		public bool ShouldSave => (hasScent != startScented) || (scentDelayTimer > 0f) || (hasInstigator);

		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		public object SaveData()
		{
			StateData dataOut = new StateData();
			dataOut.scent = hasScent;
			dataOut.delayTimer = scentDelayTimer;
			dataOut.hasInstigator = hasInstigator;

			if (hasInstigator)
			{
				// If the instigator has no save id, the instigator field is left at its default,
				// but hasInstigator is still written as true.
				if (SaveLoadManager.TryGetGameObjectSaveId(instigator, out var instigatorId) == true)
				{
					dataOut.instigator = instigatorId;
				}
			}

			return dataOut;
		}

		public void LoadData(object dataIn)
		{
			StateData data = (StateData)dataIn;

			hasScent = data.scent;
			hasInstigator = data.hasInstigator;
			scentDelayTimer = data.delayTimer;

			if(hasInstigator)
			{
				// If the instigator cannot be found, the instigator field keeps its earlier value,
				// which Awake sets to this object.
				if(SaveLoadManager.TryFindGameObject(data.instigator, out GameObject instigator) == true)
				{
					this.instigator = instigator;
				}
			}
		}

		private void Awake()
		{
			tr = GetComponent<Transform>();

			if (startScented)
			{
				SetScented(startScented);
			}

			if(!hasInstigator)
			{
				// With no instigator set, the source counts as its own instigator.
				instigator = gameObject;
			}

			// Created here, so the investigator methods throw if they are called before Awake.
			investigators = new HashSet<AIEntity>();

			if (gameObject.TryFindEntity(out EntityBehaviour _owner))
			{
				owner = _owner;

				if(_owner.TryGetComponent(out EntityHealth health))
				{
					health.OnKilled += OnKilled;
				}

				if (owner.TryGetComponent(out physics))
				{
					hasPhysics = true;
				}
			}

			SaveLoadManager.AddSaveComponent(gameObject, this);
		}

		// Start is called before the first frame update
		void Start()
		{
			AIManager.AddScentSource(this);
		}

		private void Update()
		{
			// Update runs only while the component is enabled, so a disabled source's delay is
			// paused. Example: with DelayTime 2 and 0.5 s frames, scent returns on the fourth
			// frame. The timer may end below zero, and the check above then stops further ticks.
			if (scentDelayTimer > 0f)
			{
				scentDelayTimer -= Time.deltaTime;

				if (scentDelayTimer <= 0f)
				{
					SetScented(true);
				}
			}
		}

		public void SetScented(bool scented)
		{
			hasScent = scented;
		}

		public void DelayScent()
		{
			hasScent = false;
			scentDelayTimer = config.DelayTime;
		}

		public void SetInstigator(GameObject instigator)
		{
			this.instigator = instigator;
			hasInstigator = true;
		}

		public bool HasInvestigated(AIEntity ai) => investigators.Contains(ai);

		public void AddInvestigator(AIEntity ai)
		{
			investigators.Add(ai);
		}

		public void RemoveInvestigators(AIEntity ai)
		{
			investigators.Remove(ai);
		}

		private void OnEnable()
		{
			// wasEnabled is false on the first enable. On a later re-enable, an active scent with
			// no pending delay is hidden again for DelayTime.
			if(wasEnabled && hasScent && scentDelayTimer <= 0f)
			{
				DelayScent();
			}

			wasEnabled = true;

			AIManager.AddScentSource(this);
		}

		private void OnDisable()
		{
			AIManager.RemoveScentSource(this);
		}

		private void OnKilled(DamageEventInfo damageEvent)
		{
			// Only unregisters; the component stays and registers again if it is re-enabled.
			AIManager.RemoveScentSource(this);
		}

		private void OnDestroy()
		{
			if(owner && owner.TryGetComponent(out EntityHealth health))
			{
				health.OnKilled -= OnKilled;
			}

			AIManager.RemoveScentSource(this);
			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		private struct StateData
		{
			public bool scent;
			public float delayTimer;
			public bool hasInstigator;
			public SaveObjectId instigator;
		}
	}
}
