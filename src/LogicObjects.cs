/*
 * Holds three scene logic components. LogicAwake runs a task list on initialization when startup
 * flags, a global state and an optional condition allow it. It fires zero-delay tasks at once,
 * ticks the rest through the game loop by elapsed time, and saves its progress while running.
 * LogicBranch evaluates conditions into a stored boolean and fires a success or failure event, and
 * LogicCase fires every output matching an integer read from a counter or global.
 */
using Elnevel.Logic;
using Elnevel.Saving;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	namespace Logic
	{
		/// <summary>
		/// Registers itself as a save component, then plays once during initialization if allowed;
		/// while tasks are pending, isRunning keeps ShouldSleep false and each update advances
		/// runTimer.
		/// </summary>
		public class LogicAwake : GameLoopComponent, ISaveComponent
		{
			[System.Serializable]
			public struct StateData
			{
				public bool running;
				public float timer;
				public SaveObjectId targetId;
			}


			/// <summary>
			/// None disables this check; otherwise the game's start behaviour must carry this flag
			/// for the component to play.
			/// </summary>
			[SerializeField]
			[EnumMask]
			private GameStartupFlags startupRequirement = GameStartupFlags.NewGame;

			[SerializeField]
			private LogicCondition condition;

			[SerializeField]
			private string globalState;

			[SerializeField]
			private GameObject target;

			[SerializeField]
			private LogicTask[] tasks;

			private bool isRunning;
			private bool HasCachedRemainingTasks { get; set; }
			private float runTimer;

			private System.Collections.Generic.List<LogicTask> remainingTasks;


			// =========================================================================
			// Properties
			// =========================================================================
			private const string loadID = "logic_awake";

			private PersistentState PersistentState { get { return GameManager.SaveLoadManager.PersistentState; } }
			private GameStartBehaviour StartBehaviour { get { return GameManager.StartBehaviour; } }


			// =========================================================================
			// Serialization
			// =========================================================================
			public string LoadID { get { return loadID; } }
			/// <summary>
			/// Saves only while tasks are still pending; a finished or never-started run leaves
			/// nothing to restore.
			/// </summary>
			public bool ShouldSave { get { return isRunning; } }
			public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

			private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
			public SaveVersion SaveVersion { get { return saveVersion; } }

			/// Save the entity data.
			public object SaveData()
			{
				StateData data = new StateData
				{
					running = isRunning,
					timer = runTimer,
					targetId = new SaveObjectId()
				};

				// The target is stored by its save id rather than by reference, so it can be found
				// again after loading; without an id, the default set above is kept.
				if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId saveObjectId))
				{
					data.targetId = saveObjectId;
				}

				return data;
			}

			/// Load the entity data.
			public void LoadData(object dataIn)
			{
				if (dataIn is StateData)
				{
					StateData data = (StateData)dataIn;

					isRunning = data.running;
					runTimer = data.timer;

					if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject targetObject))
					{
						SetTarget(targetObject);
					}

					// The pending list is rebuilt from the configured tasks rather than saved: a
					// task stays pending while runTimer has not passed its delay. Example:
					// runTimer 1.5 with delays 1 and 2 keeps only the delay-2 task; a delay
					// exactly equal to runTimer is kept, matching the strict test in OnUpdate.
					int taskCount = tasks.Length;

					if (taskCount > 0)
					{
						if (HasCachedRemainingTasks)
						{
							remainingTasks.Clear();
						}
						else
						{
							remainingTasks = new System.Collections.Generic.List<LogicTask>();
							HasCachedRemainingTasks = true;
						}

						for (int i = 0; i < taskCount; i++)
						{
							LogicTask task = tasks[i];
							if (runTimer <= task.delay)
							{
								remainingTasks.Add(task);
							}
						}
					}

					Wake();
				}
			}


			// =========================================================================
			// Lifecycle
			// =========================================================================
			protected override void OnInitialize()
			{
				base.OnInitialize();

				// Save registration happens before the startup checks, so the component can still
				// be loaded when it does not play now.
				SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);

				if (startupRequirement != GameStartupFlags.None && !StartBehaviour.HasStartupFlag(startupRequirement))
				{
					return;
				}

				// When a global state name is configured, the persistent state must have that
				// global value set.
				if (globalState != string.Empty && !PersistentState.IsGlobalValueSet(globalState))
				{
					return;
				}

				Play(target);
			}

			public void SetTarget(GameObject target)
			{
				this.target = target;
			}

			protected override void OnUpdate(float deltaTime)
			{
				if (isRunning)
				{
					int tasksToRun = remainingTasks.Count;
					if (tasksToRun > 0)
					{
						// Time is added before the checks, so a task fires on the first update
						// whose accumulated time strictly exceeds its delay.
						runTimer += deltaTime;

						// Walks backwards so RemoveAt does not shift entries not yet visited;
						// tasks due in the same update fire from the highest index to the lowest.
						for (int i = tasksToRun - 1; i >= 0; i--)
						{
							LogicTask task = remainingTasks[i];
							if (runTimer > task.delay)
							{
								task.OnActivate?.Invoke(target);
								remainingTasks.RemoveAt(i);
								tasksToRun--;

								if (tasksToRun <= 0)
								{
									isRunning = false;
									break;
								}
							}
						}
					}
					else
					{
						isRunning = false;
					}
				}
			}

			protected override bool ShouldSleep()
			{
				if (isRunning)
				{
					return false;
				}

				return true;
			}


			// =========================================================================
			// Logic
			// =========================================================================
			private void Play(GameObject instigator)
			{
				// A configured condition that fails cancels the whole play, zero-delay tasks
				// included.
				if (condition && !condition.GetResult())
				{
					return;
				}

				int taskCount = tasks.Length;
				if (taskCount <= 0)
				{
					return;
				}

				// When no task has a positive delay, every task fires in list order and no run
				// state is kept.
				if (CanPlayInstantly())
				{
					for (int i = 0; i < taskCount; i++)
					{
						tasks[i].OnActivate?.Invoke(instigator);
					}
				}
				else
				{
					if (HasCachedRemainingTasks)
					{
						remainingTasks.Clear();
					}
					else
					{
						remainingTasks = new System.Collections.Generic.List<LogicTask>();
						HasCachedRemainingTasks = true;
					}

					for (int i = 0; i < taskCount; i++)
					{
						remainingTasks.Add(tasks[i]);
					}

					// Tasks with zero or negative delay fire immediately, highest index first.
					// Example: delays [0, 2, 0] fire tasks 2 and 0 now and leave task 1 pending
					// with isRunning set.
					for (int i = taskCount - 1; i >= 0; i--)
					{
						LogicTask task = remainingTasks[i];
						if (task.delay <= 0.0f)
						{
							task.OnActivate?.Invoke(instigator);
							remainingTasks.RemoveAt(i);
							taskCount--;
						}
					}

					if (taskCount > 0)
					{
						this.target = instigator;
						runTimer = 0.0f;

						isRunning = true;
					}
				}

				Wake();
			}

			private bool CanPlayInstantly()
			{
				int taskCount = tasks.Length;

				if (taskCount > 0)
				{
					for (int i = 0; i < taskCount; i++)
					{
						if (tasks[i].delay > 0.0f)
						{
							return false;
						}
					}
				}

				return true;
			}


			// =========================================================================
			// Lifecycle
			// =========================================================================
			protected override void OnPreDestroy()
			{
				SaveLoadManager.RemoveSaveObject(gameObject);
			}
		}


		/// <summary>
		/// Keeps a boolean that is either computed from conditions or set directly, and TryResult
		/// routes to OnSuccess or OnFailure by it.
		/// </summary>
		public class LogicBranch : MonoBehaviour, ILogicResult, ISaveComponent
		{
			[System.Serializable]
			public struct StateData
			{
				public bool value;
				public SaveObjectId targetId;
			}


			[SerializeField]
			private GameObject target;

			/// <summary>
			/// When this link holds an entity, the parameterless TryResult replaces target with
			/// that entity's GameObject.
			/// </summary>
			[SerializeField]
			private Elnevel.Entity.EntityLink targetLink;

			[SerializeField]
			private bool startValue;

			[SerializeField]
			private LogicCondition condition;

			[SerializeField]
			private LogicBooleanOperation conditionOperation;

			[SerializeField]
			private LogicCondition[] conditions;

			[Header("Events")]
			[SerializeField]
			private LogicEvent OnSuccess;

			[SerializeField]
			private LogicEvent OnFailure;

			private bool value;
			private bool HasSetup { get; set; }

			private bool HasInitialized { get; set; }


			// =========================================================================
			// Serialization
			// =========================================================================
			private const string loadID = "logic_branch";
			public string LoadID { get { return loadID; } }
			/// <summary>
			/// Saves only when the value has moved away from startValue; otherwise Start's default
			/// reproduces it.
			/// </summary>
			public bool ShouldSave { get { return value != startValue; } }

			private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
			public SaveVersion SaveVersion { get { return saveVersion; } }

			public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

			public object SaveData()
			{
				StateData data = new StateData
				{
					value = value
				};

				if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId saveObjectId))
				{
					data.targetId = saveObjectId;
				}

				return data;
			}

			public void LoadData(object dataIn)
			{
				if (dataIn is StateData)
				{
					StateData data = (StateData)dataIn;

					this.value = data.value;

					if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject target))
					{
						this.target = target;
					}

					// Marks setup done so that, if loading comes before Start, Start does not
					// overwrite the loaded value with startValue.
					HasSetup = true;
				}
			}


			// =========================================================================
			// Lifecycle
			// =========================================================================
			private void Awake()
			{
				TryInitialize();
			}

			private void Initialize()
			{
				SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);

				HasInitialized = true;
			}

			private void TryInitialize()
			{
				if (!HasInitialized)
				{
					Initialize();
				}
			}

			private void Start()
			{
				if (!HasSetup)
				{
					value = startValue;
					HasSetup = true;
				}
			}


			// =========================================================================
			// Mutators
			// =========================================================================
			public void SetValue(bool value)
			{
				this.value = value;
			}


			// =========================================================================
			// Trigger
			// =========================================================================
			public void TryResult()
			{
				if (targetLink && targetLink.HasEntity)
				{
					target = targetLink.EntityBehaviour.gameObject;
				}

				if (GetResult())
				{
					OnSuccess?.Invoke(target);
				}
				else
				{
					OnFailure?.Invoke(target);
				}
			}

			/// <summary>
			/// The given object is used only for the fired event; the conditions still evaluate
			/// against the target field.
			/// </summary>
			public void TryResult(GameObject target)
			{
				if (GetResult())
				{
					OnSuccess?.Invoke(target);
				}
				else
				{
					OnFailure?.Invoke(target);
				}
			}


			// =========================================================================
			// Logic
			// =========================================================================
			public bool GetResult()
			{
				// Each evaluation is stored in value, so SaveData and ShouldSave see the last
				// result; with no conditions at all, the stored value is returned unchanged.
				if (condition)
				{
					this.value = condition.GetResult();
				}

				int conditionCount = conditions.Length;

				// A non-empty list replaces the single condition's result. And starts true and
				// returns on the first false; Or starts false and returns on the first true.
				// Example: And over [true, false, true] returns false at the second entry.
				if (conditionCount > 0)
				{
					int i = 0;
					this.value = conditionOperation == LogicBooleanOperation.And ? true : false;

					for (; i < conditionCount; i++)
					{
						LogicCondition condition = conditions[i];

						if (target)
						{
							this.value = condition.GetResult(target);
						}
						else
						{
							this.value = condition.GetResult();
						}

						switch (conditionOperation)
						{
							case LogicBooleanOperation.And:
								if (value == false)
								{
									return value;
								}
								break;

							case LogicBooleanOperation.Or:
								if (value == true)
								{
									return value;
								}
								break;
						}
					}
				}

				return value;
			}


			// =========================================================================
			// Lifecycle
			// =========================================================================
			private void OnDestroy()
			{
				if (HasInitialized)
				{
					SaveLoadManager.RemoveSaveObject(gameObject);
				}
			}
		}


		/// <summary>
		/// Maps an integer to events: each output whose value equals the input fires with this
		/// GameObject.
		/// </summary>
		public class LogicCase : MonoBehaviour
		{
			[System.Serializable]
			private struct CaseOutput
			{
				public int value;
				public LogicEvent OnOutput;
			}


			[SerializeField]
			private LogicCounter counter;

			[SerializeField]
			private LogicGlobal global;

			[SerializeField]
			private CaseOutput[] outputs;


			// =========================================================================
			// Activation
			// =========================================================================
			public void Play()
			{
				// -1 marks that no source produced a value. The counter is preferred over the
				// global, and a global that yields no int leaves -1, so nothing fires.
				int value = -1;

				if (counter)
				{
					value = counter.Value;
				}
				else if (global && global.TryGetIntValue(out int intValue))
				{
					value = intValue;
				}

				if (value != -1)
				{
					Play(value);
				}
			}

			public void Play(int value)
			{
				// Every matching output fires in array order, so outputs sharing a value all run;
				// a value with no match fires nothing.
				foreach (CaseOutput output in outputs)
				{
					if (output.value == value)
					{
						output.OnOutput?.Invoke(this.gameObject);
					}
				}
			}
		}
	}
}
