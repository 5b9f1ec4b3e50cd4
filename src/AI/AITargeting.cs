/*
 * Chooses and tracks what one AI entity attacks, and keeps a record of actors that have turned on
 * it. Each update, if the entity is alive, alert enough and not on a nav mesh link, it refreshes
 * threat records from sensed objects, drops stale targets, adds newly sensed hostile ones, then
 * sorts the list and applies the best one. Threats run before targeting because a Neutral object
 * counts as hostile only when its threat level is High. Betrayal records build a value from 0 to
 * 1; at 1 the actor becomes an active betrayer and can be targeted at once, and temporary
 * betrayals count down. The current target and the betrayal records go through the save system and
 * are rebuilt on load.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.Saving;

namespace Elnevel.AI
{
	public class AITargeting : EntityComponent, ISaveComponent
	{
		private static PropertyName componentId = "component_targeting";
		private static SaveVersion saveVersion  = new SaveVersion(0, 0, 0);

		[SerializeField] private bool          debugMode = false;
		[SerializeField] private AITargetingConfig config;
		public           bool                  ambusher  = false;

		/// <summary>
		/// Aggressive turns a Neutral AI-to-AI relation reported by AIManager into Enemy.
		/// </summary>
		public AIAttitudeType attitude = AIAttitudeType.Neutral;

		private const float targetUpdateTime  = 0.2f;
		private const float targetRefreshTime = 0.2f;
		/// <summary>
		/// A freshly picked target is held at least this many seconds before GetBestTarget
		/// re-sorts. The switch timer starts at this value, so the first pick is never delayed.
		/// </summary>
		private const float targetSwitchTimeMin = 10.0f;
		/// <summary>
		/// Always compared squared (20.25): close-range priority, and drawn-weapon threat.
		/// </summary>
		private const float targetCloseDistance = 4.5f;
		/// <summary>
		/// Compared squared (225); anything farther starts at Low priority.
		/// </summary>
		private const float targetFarDistance = 15.0f;
		private const float targetLOSTime = 0.1f;
		/// <summary>
		/// A threat record is dropped only when detection has fallen to None and contact is older
		/// than this.
		/// </summary>
		private const float threatClearTime   = 40.0f;
		/// <summary>
		/// UpdateTargets and LookForTargets compare against this constant directly, while the
		/// LostContactTime property prefers the config value.
		/// </summary>
		private const float lostContactTime   = 10.0f;
		private const float unreachTime       = 4.0f;
		/// <summary>
		/// Window in seconds after the last betrayal increment during which an incomplete betrayal
		/// reports InProgress.
		/// </summary>
		private const float activeBetrayalDelay = 1f;

		/// <summary>
		/// Cached flag that can go stale when the target object is destroyed; VerifyTarget repairs
		/// it when read.
		/// </summary>
		private bool  hasTarget;
		private bool  isInfighting;
		/// <summary>
		/// When true, AssessThreat treats the player as a High threat.
		/// </summary>
		private bool  foundPlayerInTerritory;
		
		/// <summary>
		/// targetSwitchTimer counts up to targetSwitchTimeMin in OnUpdate and is reset to zero on
		/// each fresh pick in GetBestTarget.
		/// </summary>
		private float targetRefreshTimer, targetSwitchTimer;
		private float targetTotalTime, targetTime;
		private float targetTotalTimer, lastTargetTime;

		/// <summary>
		/// targetList and targetDict hold the same objects; every add and remove touches both, and
		/// SortTarget indexes targetDict by list entries, so they must stay in step.
		/// </summary>
		private List<GameObject>                        targetList;
		private Dictionary<GameObject, AITargetInfo>    targetDict;
		/// <summary>
		/// Holds only records whose level rose above None, see SetThreat.
		/// </summary>
		private Dictionary<GameObject, AIThreatInfo>    threatDict;
		/// <summary>
		/// Reused scratch set, so UpdateTargets can mark removals while iterating targetList and
		/// remove them afterwards.
		/// </summary>
		private HashSet<GameObject>                     objsToRemove;
		/// <summary>
		/// The three betrayal collections are null until TryCreateBetrayerData runs. betrayalList
		/// keeps insertion order for saving and reverse iteration. betrayerSet holds actors whose
		/// value reached 1.
		/// </summary>
		private Dictionary<ActorEntity, BetrayalData>   betrayalDict;
		private HashSet<ActorEntity>                    betrayerSet;
		private List<ActorEntity>                       betrayalList;
		private float                                   friendlyHitBetrayalIncrement;
		private float                                   friendlyPlayerHitBetrayalIncrement;

		private GameObject     target;
		private Transform      targetTr;
		private EntityBehaviour targetEntity;
		private AIDetectInfo   targetInfo;
		private AIEntity       self;
		private PlayerEntity   player;

		private AIManager AIManager => GameManager.AIManager;

		/// <summary>
		/// Reading this can clear hasTarget as a side effect, through VerifyTarget.
		/// </summary>
		public bool HasTarget            => VerifyTarget();
		public bool HasNonPlayerTarget   => VerifyNonPlayerTarget();
		public float TargetTime          => GameManager.CurrentTime - targetTime;
		public float TargetTotalTime     => GameManager.CurrentTime - targetTotalTime;
		public float TimeSinceLastTarget => GameManager.CurrentTime - lastTargetTime;
		public int TargetCount           => targetList.Count;
		/// <summary>
		/// Falls back to 10 seconds when no config is assigned.
		/// </summary>
		public float LostContactTime     => !config ? lostContactTime : config.LostTargetTime;

		public bool HasCreatedBetrayerData { get; private set; }
		public bool HasBetrayers           => HasCreatedBetrayerData && betrayalDict.Count > 0;
		public bool HasActiveBetrayers     => HasCreatedBetrayerData && betrayerSet.Count > 0;

		/// <summary>
		/// Nothing is saved for an entity with no target and no betrayal records.
		/// </summary>
		public bool ShouldSave => hasTarget || (HasCreatedBetrayerData && betrayalList.Count > 0);
		
		private const string loadId = "target";
		public string LoadID                => loadId;
		public SaveVersion SaveVersion      => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
		
		public object SaveData()
		{
			StateData stateData = new StateData();

			// A current target that is not in targetDict, such as one set by a betrayal call,
			// saves a default distance and priority.
			if (target != null)
			{
				targetDict.TryGetValue(target, out AITargetInfo targetInfo);
				
				stateData.distanceSq = targetInfo.distanceSq;
				stateData.priority   = (int)targetInfo.priority;
				
				if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out var targetId))
					stateData.targetId = targetId;
			}

			if (HasCreatedBetrayerData)
			{
				// Array slots line up with betrayalList order. An actor with no save id gets a
				// default entry, and on load that entry restores nothing.
				int betrayerCount = betrayalList.Count;
				if (betrayerCount > 0)
				{
					BetrayerStateData[] betrayerData = new BetrayerStateData[betrayerCount];

					for (int i = 0; i < betrayerCount; i++)
					{
						if (betrayalDict.TryGetValue(betrayalList[i], out BetrayalData data))
						{
							if (SaveLoadManager.TryGetGameObjectSaveId(data.betrayer.gameObject, out SaveObjectId actorId))
							{
								betrayerData[i] = new BetrayerStateData
								{
									actorId        = actorId,
									betrayalValue  = data.betrayalValue,
									decayTimer     = data.decayTimer,
									betrayalFlags  = (int)data.flags,
								};
							}
							else
							{
								betrayerData[i] = new BetrayerStateData();
							}
						}
					}

					stateData.betrayerData = betrayerData;
				}
			}
			
			return stateData;
		}

		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;

			// The target is applied through SetTarget first, which fires OnChangeTarget and
			// captures detection. It is then registered in targetDict and targetList so the next
			// UpdateTargets revalidates it. GetRelationship runs before the insert, so the
			// relation is computed fresh rather than read from the cache.
			if (SaveLoadManager.TryFindGameObject(stateData.targetId, out GameObject target))
			{
				AITargetInfo targetInfo = new AITargetInfo
				{
					obj      = target,
					distanceSq = stateData.distanceSq,
					priority = (AITargetPriority)stateData.priority,
					relation = GetRelationship(target)
				};

				SetTarget(target);
				
				targetDict[target] = targetInfo;
				targetList.Add(target);
			}

			var betrayerData = stateData.betrayerData;
			if (betrayerData != null)
			{
				int betrayerCount = stateData.betrayerData.Length;
				if (betrayerCount > 0)
				{
					for (int i = 0; i < betrayerCount; i++)
					{
						BetrayerStateData replaceData = betrayerData[i];
						// The two-argument creator builds an empty record and subscribes to
						// kill/destroy events; the saved fields then overwrite it. Only restored
						// values of 1 or more re-enter betrayerSet.
						if (SaveLoadManager.TryFindGameObject(replaceData.actorId, out GameObject actorObj) && 
						    actorObj.TryFindEntity(out ActorEntity betrayer) && TryGetOrCreateBetrayerData(betrayer, out BetrayalData data))
						{
							data.betrayalValue = replaceData.betrayalValue;
							data.decayTimer    = replaceData.decayTimer;
							data.flags         = (AIBetrayalTypeFlags)replaceData.betrayalFlags;
							betrayalDict[betrayer] = data;
							if (data.betrayalValue >= 1.0f)
								betrayerSet.Add(betrayer);
						}
					}
				}
			}
		}

		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}
		
		public override PropertyName GetComponentId()
		{
			return componentId;
		}


		#region init
		/// <summary>
		/// Many methods rely on self being an AIEntity set here. Example with the fallbacks: two AI
		/// hits of 0.5 make an active betrayer, while one player hit of 1.0 is enough.
		/// </summary>
		protected override void OnEntityInitialize()
		{
			self   = entityBehaviour as AIEntity;
			player = GameManager.Player;

			targetSwitchTimer = targetSwitchTimeMin;
			targetList        = new List<GameObject>();
			targetDict        = new Dictionary<GameObject, AITargetInfo>();
			threatDict        = new Dictionary<GameObject, AIThreatInfo>();
			objsToRemove      = new HashSet<GameObject>();

			friendlyHitBetrayalIncrement       = config ? config.FriendlyHitBetrayalIncrement : 0.5f;
			friendlyPlayerHitBetrayalIncrement = config ? config.FriendlyPlayerHitBetrayalIncrement : 1.0f;
			
			SaveLoadManager.AddSaveComponent(entityBehaviour, this);
		}
		#endregion

		#region update
		protected override void OnUpdate(float deltaTime)
		{
			// The timer stops once it reaches the minimum and is not reset here; it can overshoot
			// by one frame's delta.
			if (targetSwitchTimer < targetSwitchTimeMin)
				targetSwitchTimer += deltaTime;
			
			// Only hasTarget is cleared; the target field is kept, so GetTarget still returns the
			// last object.
			if (self.IsDummy || 
				(self.HasComponent(AIComponentFlags.Health) && !self.Health.IsAlive))
			{
				hasTarget = false;
				return;
			}

			// Betrayal decay runs ahead of the alert gate, so temporary betrayals keep counting
			// down while the entity is unalerted.
			if (HasCreatedBetrayerData)
				UpdateBetrayerData(deltaTime);

			if (self.HasComponent(AIComponentFlags.Sense))
			{
				// Below Low, or when surprised without having been attacked, the AI holds
				// no target. A hit lets it retaliate even while surprised.
				if (self.Sense.AlertLevel < AIAlertLevel.Low || 
				    (self.Sense.IsSurprised && !self.Sense.WasAttacked))
				{
					hasTarget = false;
					return;
				}
			}
			
			if (self.HasComponent(AIComponentFlags.Mobility))
			{
				// On a link the whole update is skipped: target, hasTarget and the timestamps stay
				// as they were.
				if (self.Mobility.IsOnNavMeshLink)
					return;
			}
			
			// Must come before SeekTarget, because hostility toward Neutral objects reads the
			// threat level set here.
			UpdateThreats();
			SeekTarget();

			float currentTime = GameManager.CurrentTime;
			bool wasTarget    = hasTarget;
			hasTarget         = GetTarget() != null;

			// Marks the start of continuous engagement, read through TargetTotalTime; losing the
			// target sets the TimeSinceLastTarget reference instead.
			if (!wasTarget && hasTarget) //acquired target
			{
				targetTotalTime = currentTime;
			}
			else if (wasTarget && !hasTarget) //lost target
			{
				lastTargetTime = currentTime;
			}
		}

		protected override bool ShouldSleep()
		{
			if (self.IsDummy)
				return true;
			
			if (self.HasComponent(AIComponentFlags.Health) &&
				(self.Health.IsDead))
				return true;

			return false;
		}
		#endregion

		#region targeting
		/// <summary>
		/// Prunes the list, adds newcomers, picks, then applies the pick. A null pick clears the
		/// target field, but SetTarget leaves targetTr and targetEntity holding the previous
		/// values.
		/// </summary>
		public GameObject SeekTarget()
		{
			UpdateTargets();
			LookForTargets();
			
			GameObject target = GetBestTarget();
			SetTarget(target);

			return target;
		}

		private bool VerifyTarget()
		{
			// The Unity null check on target also catches an object destroyed since hasTarget was
			// set.
			if (hasTarget)
			{
				if (target == null)
				{
					hasTarget = false;
					return false;
				}
				
				return true;
			}

			return false;
		}

		private bool VerifyNonPlayerTarget()
		{
			if (hasTarget)
			{
				if (target == null)
				{
					hasTarget = false;
					return false;
				}

				// If the target has no entity, targetEntity is null, the type checks all fail and
				// this reports Object, which counts as a non-player target.
				return GetTargetType(targetEntity) != AITargetTypes.Player;
			}

			return false;
		}

		private void UpdateTargets()
		{
			if (targetList.Count > 0)
			{
				float currentTime = Time.time;

				AITargetInfo targetInfo;

				// Each listed object is kept only while it is still hostile, still detected, was
				// in contact within 10 seconds and has a priority above None. Any other object is
				// marked for removal.
				foreach (GameObject obj in targetList)
				{
					targetInfo = targetDict[obj];

					if (IsValidTarget(obj) && self.Sense.TryGetDetection(obj, out AIDetectInfo detection))
					{
						float distanceSq = (obj.transform.position - self.Position).sqrMagnitude;

						bool closeLOS       = detection.LOS && distanceSq < targetCloseDistance * targetCloseDistance;
						AITargetPriority p  = GetTargetPriority(obj, distanceSq);

						if (detection.TimeSinceContact < lostContactTime && p > AITargetPriority.None)
						{
							targetInfo.distanceSq = distanceSq;
							targetInfo.priority   = p;

							targetDict[obj] = targetInfo;
							continue;
						}
					}

					objsToRemove.Add(obj);
				}

				// Removal waits until after the loop so targetList is not modified during foreach.
				if (objsToRemove.Count > 0)
				{
					foreach (GameObject obj in objsToRemove)
					{
						targetList.Remove(obj);
						targetDict.Remove(obj);

						// With the target field cleared, GetBestTarget's hold no longer applies,
						// so a replacement can be picked the same frame.
						if (target == obj)
						{
							if (self.HasComponent(AIComponentFlags.Sense))
								self.Sense.SetLostContact(true);

							target    = null;
							hasTarget = false;
						}
					}

					objsToRemove.Clear();
				}
			}
		}

		private void LookForTargets()
		{
			int detectedObjCount = self.Sense.GetDetectedObjects(out List<GameObject> objs);
			if (detectedObjCount > 0)
			{
				// Once a target is held, a newcomer must reach High rather than Low to
				// be added, so a weakly sensed object does not join the list.
				AIDetectLevel minDetectLevel = target ? AIDetectLevel.High : AIDetectLevel.Low;
				for (int t = 0; t < detectedObjCount; t++)
				{
					GameObject obj = objs[t];
					
					if (!targetDict.ContainsKey(obj) && IsValidTarget(obj) && self.Sense.TryGetDetection(obj, out AIDetectInfo info))
					{
						float distanceSq        = (obj.transform.position - self.Position).sqrMagnitude;
						AITargetPriority p      = GetTargetPriority(obj, distanceSq);

						// Only first-hand detections with contact within 10 seconds qualify;
						// reports passed on by others are ignored.
						if (info.WasFirstHand && 
						    info.level >= minDetectLevel && 
						    info.TimeSinceContact <= lostContactTime)
						{
							// && binds tighter than ||, so the object qualifies with a sightLevel
							// above 2 plus line of sight, or with a direct hit regardless of
							// sight.
							if ((int)info.sightLevel > 2 && info.LOS || info.hitFlags == AISenseHitFlags.Direct)
							{
								AITargetInfo targetInfo = new AITargetInfo
								{
									obj = obj,
									distanceSq = distanceSq,
									priority = p,
									relation = GetRelationship(obj)
								};

								targetList.Add(obj);
								targetDict.Add(obj, targetInfo);
							}
						}
						
					}
				}
			}
		}

		private GameObject GetBestTarget()
		{
			GameObject target     = GetTarget();
			GameObject bestTarget = null;

			// A target set by SetTarget alone, for example after a betrayal, survives here only
			// while the timer is below the minimum. After that it stays only if it has entered
			// targetList.
			if (target != null && targetSwitchTimer < targetSwitchTimeMin)
				return target;

			if (targetList.Count > 0)
			{
				// SortTarget orders ascending, so the best target ends up last. An empty list
				// returns null without resetting the timer.
				if (targetList.Count > 1)
					targetList.Sort(SortTarget);
				
				bestTarget         = targetList[targetList.Count - 1];
				targetSwitchTimer  = 0f;
			}
			
			return bestTarget;
		}

		private bool IsValidTarget(GameObject obj)
		{
			// Hostility covers the rest; see IsHostileTowards.
			return obj != self.gameObject && IsHostileTowards(obj);
		}

		public AITargetTypes GetTargetType(GameObject target)
		{
			if (target.TryFindEntity(out EntityBehaviour targetEntity))
			{
				return GetTargetType(targetEntity);
			}

			return AITargetTypes.Object;
		}

		public AITargetTypes GetTargetType(EntityBehaviour target)
		{
			// The checks run in order, so an entity matching none of them is reported as Object.
			if (target is PlayerEntity)
				return AITargetTypes.Player;
			
			if (target is AIEntity)
				return AITargetTypes.AI;
			
			if (target is Elnevel.World.Door)
				return AITargetTypes.Door;
			
			return AITargetTypes.Object;
		}

		public GameObject GetTarget()
		{
			return target;
		}

		public AIRelationType GetTargetRelationship()
		{
			// For an object in targetDict this returns the relation cached when it was added.
			if (target == null)
				return AIRelationType.None;
			
			return GetRelationship(target);
		}

		public bool TryGetTargetEntity(out EntityBehaviour targetEntity)
		{
			// Reads the cached flag directly rather than VerifyTarget, so the entity check guards
			// against a stale flag.
			if (hasTarget && this.targetEntity)
			{
				targetEntity = this.targetEntity;
				return true;
			}

			targetEntity = null;
			return false;
		}
		
		public bool TryGetAimTarget(EntityBehaviour target, out AimTarget aimTarget)
		{
			bool hasComponent = false;

			if (target)
			{
				//check for modified target
				if (config && config.TargetConfig && target.HasModel && 
				    target.Model.TryGetAimTarget(config.TargetConfig, out aimTarget))
				{
					hasComponent = true;
				}
				//fallback: aim at center
				else if (target.TryGetComponent(out aimTarget))
				{
					hasComponent = true;
				}
			}
			else
				aimTarget = null;

			return hasComponent;
		}

		public Vector3 GetTargetPosition()
		{
			GameObject target  = GetTarget();
			Vector3 targetPos  = Vector3.zero;

			// Uses the live transform only with line of sight, and the last sensed position
			// otherwise. With no target or no detection it returns Vector3.zero, which is also a
			// valid world position.
			if (target && self.HasComponent(AIComponentFlags.Sense) && 
				self.Sense.TryGetDetection(target, out AIDetectInfo detection))
			{
				if (detection.LOS)
				{
					targetPos = targetTr.position;
				}
				else
				{
					targetPos = detection.lastPosition;
				}
			}

			return targetPos;
		}

		private AITargetPriority GetTargetPriority(GameObject obj, float distanceSq)
		{
			// Example: at 10 m, distanceSq 100 lies between 20.25 and 225, so the start is
			// Moderate. For the player it is bumped to High; a Prey relation then caps it back at
			// Moderate, and a hidden object drops to Low. The bump and caps rely on the enum's
			// numeric order.
			AITargetPriority p;
			if (distanceSq > targetFarDistance * targetFarDistance)
				p = AITargetPriority.Low;
			else if (distanceSq < targetCloseDistance * targetCloseDistance) 
				p = AITargetPriority.High;
			else 
				p = AITargetPriority.Moderate;

			if (obj == player.gameObject)
			{
				p = p + 1;
				
				if (p > AITargetPriority.High)
					p = AITargetPriority.High;
			}

			switch (GetRelationship(obj))
			{
				case AIRelationType.Vermin:
					p = AITargetPriority.Low;
				break;

				case AIRelationType.Prey:
					if (p > AITargetPriority.Moderate)
						p = AITargetPriority.Moderate;
				break;

				case AIRelationType.Predator:
					p = AITargetPriority.High;
				break;

				case AIRelationType.Opportunity:
					if (p > AITargetPriority.Moderate)
						p = AITargetPriority.Moderate;
				break;
			}

			if (AIManager.IsHidden(obj))
				p = AITargetPriority.Low;

			return p;
		}

		private void SetTarget(GameObject obj)
		{
			GameObject oldTarget = target;
			
			target = obj;
			if (target)
			{
				targetTr = obj.transform;
				obj.TryFindEntity(out targetEntity);
			}

			// The stored detection snapshot is replaced only when a detection is found; otherwise
			// the previous one remains.
			if (target != null && self.HasComponent(AIComponentFlags.Sense) && 
				self.Sense.TryGetDetection(target, out AIDetectInfo targetInfo))
			{
				this.targetInfo = targetInfo;
			}

			// Fires only on a real change, including a change to null; targetTime marks when the
			// current target began.
			if (target != oldTarget)
			{
				targetTime = GameManager.CurrentTime;
				
				self.OnChangeTarget(target);
			}
		}

		/// <summary>
		/// Returns 1 when t0 is better, by higher priority or, on a tie, a smaller distance.
		/// Example: two Moderate targets at 9 and 49 squared sort with the 9 one last, where
		/// GetBestTarget takes it.
		/// </summary>
		private int SortTarget(GameObject t0, GameObject t1)
		{
			int value = 0;

			AITargetInfo info0 = targetDict[t0];
			AITargetInfo info1 = targetDict[t1];
			
			//primary criterium: priority
			if (info0.priority > info1.priority)
			{
				value = 1;
			}
			else if (info1.priority > info0.priority)
			{
				value = -1;
			}
			
			//secondiary criterium: distance
			if (value == 0)
			{
				if (info0.distanceSq < info1.distanceSq) 
				{
					value = 1;
				}
				else if (info1.distanceSq < info0.distanceSq)
				{
					value = -1;
				}
				else
				{
					value = 0;
				}
			}

			return value;
		}
		#endregion

		#region threats
		private AIThreatInfo GetThreat(GameObject obj)
		{
			AIThreatInfo threat;
			
			// A record not yet stored is built fresh with only obj set; it enters threatDict only
			// through SetThreat.
			if (threatDict.ContainsKey(obj))
			{
				threat = threatDict[obj];
			}
			else
			{
				threat = new AIThreatInfo
				{
					obj = obj
				};
			}

			return threat;
		}

		public void UpdateThreats()
		{
			if (self.HasComponent(AIComponentFlags.Sense))
			{
				int detectedObjCount = self.Sense.GetDetectedObjects(out List<GameObject> objs);
				if (detectedObjCount > 0)
				{
					for (int t = 0; t < detectedObjCount; t++)
					{
						GameObject obj = objs[t];
						if (self.Sense.TryGetDetection(obj, out AIDetectInfo info))
						{
							UpdateThreat(obj, info);
						}
					}
				}
			}
		}

		/// <summary>
		/// weaponDrawn and damagedSelf are only ever set to true here, so once stored they persist
		/// until the record is cleared.
		/// </summary>
		private void UpdateThreat(GameObject obj, AIDetectInfo detection)
		{
			if (obj == null)
				return;
			
			if (obj == self.gameObject)
				return;
			
			bool isPlayer        = obj == player.gameObject;
			AIThreatInfo threat  = GetThreat(obj);

			Vector3 pos = !isPlayer ? obj.transform.position : player.position;
			
			if (detection.level > AIDetectLevel.None)
			{
				AIThreatLevel level = AIThreatLevel.None;

				// Distance uses the last sensed position rather than the live one.
				threat.distanceSq = (detection.lastPosition - self.Position).sqrMagnitude;

				if (isPlayer && player.Equipment.IsWeaponDrawn)
				{
					threat.weaponDrawn = true;
				}

				if (detection.hitFlags != AISenseHitFlags.None)
				{
					threat.damagedSelf = true;
				}

				// assess always holds the latest assessment, while level only escalates and peak
				// keeps the highest level reached.
				level           = AssessThreat(threat);
				threat.assess  = level;
				
				if (level > threat.level) //escalate
				{
					threat.level = level;
					if (level > threat.peak)
						threat.peak = level;
				}

				SetThreat(obj, threat);
			}
			else
			{
				// Clearing needs both no current detection and more than 40 seconds since contact.
				if (detection.TimeSinceContact > threatClearTime)
				{
					ClearThreat(obj);
				}
			}
		}

		private AIThreatLevel AssessThreat(AIThreatInfo info)
		{
			AIThreatLevel level = AIThreatLevel.None;			
			bool isPlayer       = (info.obj == player.gameObject);
			
			if (info.weaponDrawn)
			{
				// A drawn weapon gives Low threat, or High inside 4.5 m. Being in territory
				// or any damage overrides this to High.
				level = info.distanceSq < targetCloseDistance * targetCloseDistance ? AIThreatLevel.High : AIThreatLevel.Low;
			}

			if (info.inTerritory || (isPlayer && foundPlayerInTerritory))
			{
				level = AIThreatLevel.High; 
			}

			if (info.damagedSelf || info.damagedAlly)
			{
				level = AIThreatLevel.High;
			}

			return level;
		}

		private void SetThreat(GameObject obj, AIThreatInfo info)
		{
			// Stored records are always overwritten, but a new one is added only when its level is
			// above None, so unthreatening objects take no space.
			if (threatDict.ContainsKey(obj))
			{
				threatDict[obj] = info;
			}
			else
			{
				if (info.level > AIThreatLevel.None)
					threatDict.Add(obj, info);
			}
		}

		private void ClearThreat(GameObject obj)
		{
			if (threatDict.ContainsKey(obj))
				threatDict.Remove(obj);
		}
		#endregion

		#region betrayal
		private bool TryCreateBetrayerData()
		{
			if (!HasCreatedBetrayerData)
			{
				betrayalList    = new List<ActorEntity>();
				betrayalDict    = new Dictionary<ActorEntity, BetrayalData>();
				betrayerSet     = new HashSet<ActorEntity>();
				
				HasCreatedBetrayerData = true;
			}

			// Always true once it has run; callers use it only to make sure the collections exist.
			return HasCreatedBetrayerData;
		}
		
		public bool IsBetrayer(ActorEntity target)
		{
			if (!HasActiveBetrayers)
				return false;
			
			// With a config, only entity kinds enabled in its BetrayalEntityFlag can count;
			// without one, any active betrayer counts.
			if (config)
			{
				AIBetrayalEntityFlag flag = target is PlayerEntity 
					? AIBetrayalEntityFlag.Player : AIBetrayalEntityFlag.AI;
				 
				if ((config.BetrayalEntityFlag & flag) == 0)
					return false;
			}
			
			return betrayerSet.Contains(target);
		}

		private void UpdateBetrayerData(float deltaTime)
		{
			int betrayerCount = betrayalList.Count;
			if (betrayerCount > 0)
			{
				// Iterates backwards because entries are removed by index during the loop.
				for (int i = betrayerCount - 1; i >= 0; i--)
				{
					ActorEntity betrayer = betrayalList[i];
					if (betrayalDict.TryGetValue(betrayer, out BetrayalData data))
					{
						// A decayTimer of zero marks a permanent record, which is never touched
						// here.
						if (data.decayTimer > 0)
						{
							data.decayTimer -= deltaTime;

							if (data.decayTimer > 0)
							{
								// Setting the timer to zero while the betrayer is a tracked target
								// turns a temporary betrayal permanent, because later passes skip
								// zero timers.
								if (targetDict.ContainsKey(betrayer.gameObject))
									data.decayTimer = 0;
								
								betrayalDict[betrayer] = data;
							}
							else
							{
								// ClearBetrayerData then also tries to remove the actor from the
								// list, which finds nothing after RemoveAt.
								betrayalList.RemoveAt(i);
								ClearBetrayerData(betrayer);
							}
						}
					}
				}
			}
		}

		public void AddBetrayalValue(ActorEntity actor, float betrayalValue, AIBetrayalTypeFlags flags)
		{
			TryCreateBetrayerData();
			if (TryGetOrCreateBetrayerData(actor, flags, betrayalValue, out BetrayalData data))
			{
				// betrayerSet only grows here; a value below 1 leaves the actor tracked but not
				// active.
				if (data.betrayalValue >= 1.0f)
				{
					betrayerSet.Add(actor);
				}
			}
		}
		
		public bool AddBetrayalHitCount(ActorEntity actor)
		{
			// Example: an AI ally hitting twice adds 0.5 each time, reaching 1.0 on the second
			// hit, after which this retargets at once. A player's single hit of 1.0 does it on the
			// first call.
			AddBetrayalHitCount(actor, 1);

			//immediate retarget when betrayed
			if (IsBetrayer(actor))
			{
				SetTarget(actor.gameObject);
				return true;
			}

			return false;
		}
		
		private void AddBetrayalHitCount(ActorEntity actor, int count)
		{
			if (actor == null)
				return;

			TryCreateBetrayerData();

			float betrayalValue = count * GetBetrayalHitIncrement(actor);
			AddBetrayalValue(actor, betrayalValue, AIBetrayalTypeFlags.Damage);
		}

		public void AddBetrayer(ActorEntity actor, AIBetrayalTypeFlags flags)
		{
			AddBetrayer(actor, true, flags);
		}
		
		public void AddBetrayer(ActorEntity actor)
		{
			AddBetrayer(actor, true, AIBetrayalTypeFlags.None);
		}

		public void AddBetrayer(ActorEntity actor, bool targetImmediately, AIBetrayalTypeFlags flags)
		{
			// Adding 1.0 clamps to 1, so the actor is always a complete betrayer afterwards,
			// whatever its prior value.
			if (TryGetOrCreateBetrayerData(actor, flags, 1.0f, out BetrayalData data))
			{
				betrayerSet.Add(actor);
				
				if (targetImmediately)
				{
					SetTarget(actor.gameObject);
				}
			}
		}

		public void RemoveBetrayer(ActorEntity actor)
		{
			// Clears the record whether it is temporary or permanent.
			if (!HasCreatedBetrayerData || actor == null)
				return;
			
			if (betrayalDict.ContainsKey(actor))
				ClearBetrayerData(actor);
		}

		public void AddTemporaryBetrayer(ActorEntity actor, AIBetrayalTypeFlags flags)
		{
			AddTemporaryBetrayer(actor, config ? config.DefaultBetrayalDecayTime : 15.0f, flags);
		}

		public void AddTemporaryBetrayer(ActorEntity actor)
		{
			AddTemporaryBetrayer(actor, AIBetrayalTypeFlags.None);
		}
		
		public void AddTemporaryBetrayer(ActorEntity actor, float decayTime, AIBetrayalTypeFlags flags)
		{
			if (TryGetOrCreateBetrayerData(actor, out BetrayalData data))
			{
				// The decay time is added to any time left, so repeated calls extend it: 15
				// seconds with 10 left gives 25.
				data.decayTimer += decayTime;
				data.betrayalValue = 1.0f;
				data.flags &= flags;
				data.lastBetrayalTime = Time.time;
					
				betrayalDict[actor] = data;
				betrayerSet.Add(actor);
			}
		}

		public void RemoveTemporaryBetrayer(ActorEntity actor)
		{
			if (!HasCreatedBetrayerData || actor == null)
				return;
			
			// Only temporary records are removed; permanent ones (timer 0) are left alone.
			if (betrayalDict.TryGetValue(actor, out BetrayalData data) && data.decayTimer > 0f)
				ClearBetrayerData(actor);
		}


		public void ClearBetrayers()
		{
			if (HasCreatedBetrayerData)
			{
				betrayalDict.Clear();
				betrayalList.Clear();
				betrayerSet.Clear();
			}
		}

		/// <summary>
		/// Undoes everything the creators set up, including the kill/destroy subscriptions.
		/// </summary>
		private void ClearBetrayerData(ActorEntity actor)
		{
			betrayalDict.Remove(actor);
			betrayalList.Remove(actor);
			betrayerSet.Remove(actor);				

			actor.OnEntityKilled  -= OnBetrayerKilledOrDestroyed;
			actor.OnEntityDestroy -= OnBetrayerKilledOrDestroyed;
		}

		/// <summary>
		/// A new record starts at value 0 with no flags; callers fill the fields and write the
		/// struct back.
		/// </summary>
		private bool TryGetOrCreateBetrayerData(ActorEntity actor, out BetrayalData data)
		{
			if (actor == null)
			{
				data = default;
				return false;
			}

			TryCreateBetrayerData();
			
			//if betrayer data doesn't exist, create one
			if (!betrayalDict.TryGetValue(actor, out data))
			{
				data = new BetrayalData
				{
					betrayer       = actor
				};

				betrayalList.Add(actor);
				betrayalDict[actor] = data;
				
				actor.OnEntityKilled  += OnBetrayerKilledOrDestroyed;
				actor.OnEntityDestroy += OnBetrayerKilledOrDestroyed;
			}

			return true;
		}
		
		private bool TryGetOrCreateBetrayerData(ActorEntity actor, AIBetrayalTypeFlags flags, float betrayalValue, out BetrayalData data)
		{
			if (actor == null)
			{
				data = default;
				return false;
			}
			
			TryCreateBetrayerData();
			
			//if betrayer data exists, accumulate
			if (betrayalDict.TryGetValue(actor, out data))
			{
				// Example: 0.5 plus 0.5 gives 1.0; 0.8 plus 0.5 is clamped to 1.0. Flags are
				// intersected, so only types shared by every call remain.
				data.betrayalValue = Mathf.Clamp01(data.betrayalValue + betrayalValue);
				data.flags &= flags;
			}
			else //if betrayer data doesn't exist, create one
			{
				data = new BetrayalData
				{
					betrayer       = actor,
					betrayalValue  = Mathf.Clamp01(betrayalValue),
					flags          = flags
				};

				betrayalList.Add(actor);
				
				actor.OnEntityKilled  += OnBetrayerKilledOrDestroyed;
				actor.OnEntityDestroy += OnBetrayerKilledOrDestroyed;
			}
				
			data.lastBetrayalTime = Time.time;
			betrayalDict[actor] = data;
			return true;
		}

		private float GetBetrayalHitIncrement(ActorEntity actor)
		{
			// Player hits use the player increment; every other entity type uses the AI one.
			if (actor.EntityType != EntityTypes.Player)
				return friendlyHitBetrayalIncrement;
			
			return friendlyPlayerHitBetrayalIncrement;
		}

		public bool TryGetBetrayerData(ActorEntity actor, AIBetrayalTypeFlags typeFlags, AIBetrayalStatusFlag statusFlags, out BetrayalData data)
		{
			data = default;

			// The type flags must overlap the record's. Complete needs a full value; InProgress
			// needs a partial value raised within the last second; any other status succeeds on
			// the type match alone. data is filled even when this returns false.
			if (HasCreatedBetrayerData && actor != null && betrayalDict.TryGetValue(actor, out data))
			{
				if ((data.flags & typeFlags) == 0)
					return false;
				
				bool success = true;
				switch (statusFlags)
				{
					case AIBetrayalStatusFlag.Complete:
					{
						success = data.betrayalValue >= 1.0f;
					}
					break;
					
					case AIBetrayalStatusFlag.InProgress:
					{
						success = data.betrayalValue > 0f && data.betrayalValue < 1.0f &&
						          (Time.time - data.lastBetrayalTime < activeBetrayalDelay);
					}
					break;
				}
				
				return success;
			}
			
			return false;
		}
		
		private void OnBetrayerKilledOrDestroyed(EntityBehaviour entity)
		{
			// Runs on kill or destroy and, through ClearBetrayerData, also unsubscribes itself.
			if (entity is ActorEntity betrayer)
				ClearBetrayerData(betrayer);
		}

		/// <summary>
		/// betrayalValue stays in 0..1; a decayTimer above zero means a temporary record counting
		/// down. Being a struct, edits must be written back into betrayalDict.
		/// </summary>
		public struct BetrayalData
		{
			public ActorEntity betrayer;
			public float betrayalValue;
			public float decayTimer;
			public float lastBetrayalTime;
			public AIBetrayalTypeFlags flags;
		}
		#endregion

		#region hostility
		public AIRelationType GetRelationship(GameObject target)
		{
			if (target == null)
				return AIRelationType.None;

			// The relation is cached when an object joins the list, so later changes in AIManager
			// are not seen until it leaves.
			if (targetDict.ContainsKey(target))
				return targetDict[target].relation;

			AIRelationType relation = AIRelationType.Neutral;
			if (target.TryFindEntity(out EntityBehaviour entity))
			{
				if (entity is AIEntity aiEntity)
					relation = GetRelationship(aiEntity);
				else if (entity is PlayerEntity playerEntity)
					relation = GetRelationship(playerEntity);
			}
			
			return relation;
		}

		public AIRelationType GetRelationship(PlayerEntity player)
		{
			AIRelationType relation = AIRelationType.Neutral;

			// A NonHostile entity reports Neutral toward the player without consulting AIManager.
			if (self.NonHostile)
				return relation;
			
			if (AIManager.TryGetRelationship(self, player, out AIRelationInfo info))
			{
				relation = info.RelationType;
			}
			
			return relation;
		}

		public AIRelationType GetRelationship(AIEntity other)
		{
			AIRelationType relation = AIRelationType.Neutral;

			if (AIManager.TryGetRelationship(self, other, out AIRelationInfo info))
			{
				relation = info.RelationType;
				// The upgrade applies only when AIManager has a relation record; without one the
				// result stays Neutral.
				if (relation == AIRelationType.Neutral &&
				    attitude == AIAttitudeType.Aggressive)
				{
					relation = AIRelationType.Enemy;
				}
			}
			
			return relation;
		}

		public bool IsHostileTowards(GameObject obj)
		{
			if (obj == null)
				return false;

			//check if self
			if (obj == self.gameObject)
				return false;
			
			//check if self non-hostile
			if (self.NonHostile)
				return false;
			
			// Objects that are neither the player nor a live AI with Health stay Neutral, so they
			// are hostile only while their stored threat is High. Example: a player with a weapon
			// drawn within 4.5 m gets a High threat record and counts as hostile.
			bool hostile                = false;
			AIRelationType relationship = AIRelationType.Neutral;

			//is player hostile?
			if (obj.TryFindPlayer(out PlayerEntity player))
			{
				relationship = GetRelationship(player);
				
				//if player is in territory and territory is non-hostile
				if ((player.Model.TryGetTerritory(out AITerritory territory) && territory.PlayerNonHostile))
					return false;
			}
			else if (obj.TryGetComponent(out AIEntity ai))
			{
				if (ai.HasComponent(AIComponentFlags.Health) && ai.Health.IsAlive)
					relationship = GetRelationship(ai);
				else
					return false;
			}
			
			if (relationship == AIRelationType.Enemy)
				hostile = true;

			//predator and prey are both hostile
			if (relationship == AIRelationType.Prey || relationship == AIRelationType.Predator)
				hostile = true;

			//vermin are always hostile
			if (relationship == AIRelationType.Vermin)
				hostile = true;

			//opportunity is hostile
			if (relationship == AIRelationType.Opportunity)
				hostile = true;
			
			//neutral hostile when perceived threat is high
			if (relationship == AIRelationType.Neutral)
				hostile = GetThreat(obj).level == AIThreatLevel.High;
			
			return hostile;
		}
		#endregion

		/// <summary>
		/// Flags are stored as an int; lastBetrayalTime is not saved, so a restored record keeps
		/// the value given at creation.
		/// </summary>
		private struct BetrayerStateData
		{
			public SaveObjectId        actorId;
			public float               betrayalValue;
			public float               decayTimer;
			public int                 betrayalFlags;
		}

		/// <summary>
		/// priority is stored as the int value of AITargetPriority.
		/// </summary>
		private struct StateData
		{
			public SaveObjectId        targetId;
			public float               distanceSq;
			public int                 priority;
			public BetrayerStateData[] betrayerData;
		}
	}
}
