/*
 * Holds an AI's combat setup and picks which of its combat sequences fit the current situation.
 * Callers pass the target's squared distance, height, type, size and crouch state, plus a cooldown
 * timer group. Each query walks the sequences array in order and applies its filters. Depending on
 * the query, it fills a list the caller owns, returns the largest usable range, or reduces the
 * range results of all sequences to one AIDistanceResult. Enrage and taunt decisions come from the
 * owner's components and the target's health. No query here changes the sequences array.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using UnityEngine;

namespace Elnevel.AI {
	[CreateAssetMenu(fileName = "AICombat", menuName = "Entity/AI/Components/Combat")]
	public class AICombatConfig : ScriptableObject {
		[SerializeField] private EntityBoneConfig rootBone;
		[SerializeField] private float intervalTimeMin = 1f;
		[SerializeField] private float intervalTimeMax = 1.5f;
		[SerializeField] private float stoppingDistance = 1.5f;
		/// <summary>
		/// The default curve is the flat line from (0,1) to (1,1), so it gives 1 for every health
		/// fraction in that span.
		/// </summary>
		[SerializeField] private AnimationCurve tauntChanceCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
		[SerializeField] private AIMoraleConfig morale;

		[Header("Draw / Holster")]
		[SerializeField] private AIActionSequence[] drawActions = default;
		[SerializeField] private AIActionSequence[] holsterActions = default;

		[Header("Enrage")]
		[SerializeField] private AIEnrageParams enrage = null;

		[Header("Sequences")]
		[SerializeField] private AICombatSequence[] sequences = default;

		public EntityBoneConfig RootBone => rootBone;
		public int SequenceCount => sequences.Length;
		/// <summary>
		/// Returns a new random value between the min and max on every read, so read it once per
		/// interval.
		/// </summary>
		public float IntervalTime => MathHelper.RandomFloat(intervalTimeMin, intervalTimeMax);
		public float StoppingDistance => stoppingDistance;
		public AIEnrageParams Enrage => enrage;
		public AIMoraleConfig Morale => morale;

		/// <summary>
		/// Returns true when enrage is enabled and any one trigger fires: life percentage within
		/// the health threshold, burning while ActivateOnIgnite is set, or at least
		/// EnrageReactTargetCount enrage-react targets. Each trigger is checked only when the owner
		/// has the matching component flag.
		/// </summary>
		public bool ShouldEnrage(AIEntity owner) {
			if (enrage.Enabled) {
				if (owner.HasComponent(AIComponentFlags.Health)) {
					if (enrage.WithinHealthThreshold(owner.Health.LifePercentage)) {
						return true;
					}
				}
				if (owner.HasComponent(AIComponentFlags.Flammable)) {
					if (enrage.ActivateOnIgnite) {
						if (owner.Flammable.IsBurning) {
							return true;
						}
					}
				}
				if (owner.HasComponent(AIComponentFlags.Sense)) {
					int count = owner.Sense.GetEnrageReactTargetCount();
					if (count > 0) {
						// A setting of -1 turns the target-count trigger off. Otherwise a count of
						// 3 against a setting of 2 enrages.
						if (enrage.EnrageReactTargetCount != -1) {
							if (count >= enrage.EnrageReactTargetCount) {
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A target without health evaluates the curve at 0; any other target evaluates it at its
		/// life percentage. The curve value is the chance passed to RandomChance.
		/// </summary>
		public bool ShouldTaunt(EntityBehaviour target) {
			float preference = 0f;
			if (target.Health) {
				preference = target.Health.LifePercentage;
			}
			return MathHelper.RandomChance(tauntChanceCurve.Evaluate(preference));
		}

		/// <summary>
		/// Takes a plain distance, not a squared one, and succeeds as soon as one sequence's
		/// RangeMax and HeightMax both cover the target. Cooldown, crouch and the other filters are
		/// not applied here.
		/// </summary>
		public bool InRangeMax(float distance, float height) {
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (distance <= sequence.RangeMax && height <= sequence.HeightMax) {
						return true;
					}
				}
			}
			return false;
		}

		public bool TryGetSequencesInRange(float distanceSq, float height, bool crouched, ref List<AICombatSequence> sequenceList) {
			return TryGetSequencesInRange(distanceSq, height, AITargetTypes.All, crouched, ref sequenceList);
		}

		public bool TryGetSequencesInRange(float distanceSq, float height, AITargetTypes targetType, bool crouched, ref List<AICombatSequence> sequenceList) {
			// The caller's list is cleared and refilled, so one list can be reused across calls.
			// The return value only reports whether anything was added.
			sequenceList.Clear();
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
						if (sequence.InRangeSq(distanceSq, height, targetType)) {
							sequenceList.Add(sequence);
						}
					}
				}
			}
			return sequenceList.Count > 0;
		}

		public bool TryGetSequencesInRange(AIEntity instigator, float distanceSq, float height, AITargetSize targetSize, bool crouched, TimerGroupHandler cooldownHandler, List<AIEntity> aiList, float timeSinceCombatOnset, Vector3 origin, ref List<AICombatSequence> sequenceList) {
			return TryGetSequencesInRange(instigator, distanceSq, height, targetSize, AITargetTypes.All, crouched, cooldownHandler, aiList, timeSinceCombatOnset, origin, ref sequenceList);
		}

		/// <summary>
		/// Adds a sequence only when every filter passes, in this order: target size, target type,
		/// crouch requirement, squared range and height, its own cooldown, time since combat onset,
		/// global cooldown, and group conditions checked against the other AIs in aiList.
		/// </summary>
		public bool TryGetSequencesInRange(AIEntity instigator, float distanceSq, float height, AITargetSize targetSize, AITargetTypes targetType, bool crouched, TimerGroupHandler cooldownHandler, List<AIEntity> aiList, float timeSinceCombatOnset, Vector3 origin, ref List<AICombatSequence> sequenceList) {
			sequenceList.Clear();
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (sequence.AllowTargetSize(targetSize)) {
						if (sequence.AllowTargetType(targetType)) {
							if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
								if (sequence.InRangeSq(distanceSq, height, targetType)) {
									// A Cooldown of zero or less skips the timer lookup. Otherwise
									// the sequence is left out while cooldownHandler still holds
									// time under its SequenceId.
									if (sequence.Cooldown <= 0f || !cooldownHandler.HasTime(sequence.SequenceId)) {
										if (sequence.IsInTimeInterval(timeSinceCombatOnset)) {
											if (sequence.AllowGlobalCooldown()) {
												if (sequence.HasAnyValidGroupCondition(instigator, aiList)) {
													sequenceList.Add(sequence);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return sequenceList.Count > 0;
		}

		public bool TryGetSequencesInRange(AIEntity instigator, float distanceSq, float height, bool hasLOS, AITargetSize targetSize, AITargetTypes targetType, bool crouched, TimerGroupHandler cooldownHandler, List<AIEntity> aiList, float timeSinceCombatOnset, Vector3 origin, ref List<AICombatSequence> sequenceList) {
			sequenceList.Clear();
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (sequence.AllowTargetSize(targetSize)) {
						if (sequence.AllowTargetType(targetType)) {
							// This is a non-short-circuit OR: it passes when the sequence doesn't
							// need line of sight or when the target is in sight.
							if (!sequence.RequireLOS | hasLOS) {
								if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
									if (sequence.InRangeSq(distanceSq, height, targetType)) {
										if (sequence.Cooldown <= 0f || !cooldownHandler.HasTime(sequence.SequenceId)) {
											if (sequence.IsInTimeInterval(timeSinceCombatOnset)) {
												if (sequence.AllowGlobalCooldown()) {
													if (sequence.HasAnyValidGroupCondition(instigator, aiList)) {
														sequenceList.Add(sequence);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return sequenceList.Count > 0;
		}

		/// <summary>
		/// Returns the largest RangeMax among sequences that pass the same filters as
		/// TryGetSequencesInRange, or 0 when none pass. Example: passing sequences with RangeMax 2,
		/// 5 and 3 give 5.
		/// </summary>
		public float GetSequenceMaxRange(AIEntity instigator, float distanceSq, float height, AITargetSize targetSize, AITargetTypes targetType, bool crouched, TimerGroupHandler cooldownHandler, List<AIEntity> aiList, float timeSinceCombatOnset, Vector3 origin) {
			float mostOptimalRange = 0f;
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (sequence.AllowTargetSize(targetSize)) {
						if (sequence.AllowTargetType(targetType)) {
							if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
								if (sequence.InRangeSq(distanceSq, height, targetType)) {
									if (sequence.Cooldown <= 0f || !cooldownHandler.HasTime(sequence.SequenceId)) {
										// A sequence that can't raise the current best is dropped
										// before the interval, global cooldown and group checks
										// run.
										if (sequence.RangeMax > mostOptimalRange) {
											if (sequence.IsInTimeInterval(timeSinceCombatOnset)) {
												if (sequence.AllowGlobalCooldown()) {
													if (sequence.HasAnyValidGroupCondition(instigator, aiList)) {
														mostOptimalRange = sequence.RangeMax;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return mostOptimalRange;
		}

		/// <summary>
		/// Reduces each eligible sequence's range result to one answer, ranked Equal, then Closer,
		/// then Farther, then None. Example: Farther followed by Closer gives Closer. Any Equal
		/// returns at once and skips the remaining sequences.
		/// </summary>
		public AIDistanceResult GetSequenceRange(float distanceSq, float height, AITargetTypes targetType, bool hasLOS, bool crouched, AIMotionPathableFlags pathableFlags, float outOfReachTime) {
			AIDistanceResult lowestResult = AIDistanceResult.None;
			int max = sequences.Length;
			if (max > 0) {
				AICombatSequence sequence;
				AIDistanceResult sequenceResult;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (!sequence.RequireLOS | hasLOS) {
						if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
							sequenceResult = sequence.GetRangeSq(distanceSq, height, pathableFlags, outOfReachTime, targetType);
							switch (sequenceResult) {
								case AIDistanceResult.Equal:
									lowestResult = AIDistanceResult.Equal;
									return lowestResult;
								case AIDistanceResult.Closer:
									if (lowestResult == AIDistanceResult.None || lowestResult == AIDistanceResult.Farther) {
										lowestResult = sequenceResult;
									}
									break;
								case AIDistanceResult.Farther:
									// Farther is taken only while nothing has been recorded yet,
									// so it never replaces Closer.
									if (lowestResult == AIDistanceResult.None && lowestResult != AIDistanceResult.Closer) {
										lowestResult = sequenceResult;
									}
									break;
							}
						}
					}
				}
			}
			return lowestResult;
		}

		/// <summary>
		/// Unlike GetSequenceRange, this adds Equal sequences to sequenceList instead of ending the
		/// loop, and the rest keep the Closer-over-Farther ranking. A sequence must first pass
		/// HasConditions (LOS time, movement, pathing, enrage, combat time, reach time and the
		/// instigator's inventory), then the size, type, crouch, cooldown and group filters.
		/// </summary>
		public AIDistanceResult GetSequencesInRange(AIEntity instigator, float distanceSq, float height, AITargetSize targetSize, AITargetTypes targetType, float LOSTime, bool canMove, AIMotionPathableFlags pathableFlags, float outOfReachTime, bool isEnraged, float combatTime, bool crouched, TimerGroupHandler cooldownHandler, List<AIEntity> aiList, float timeSinceCombatOnset, Vector3 origin, ref List<AICombatSequence> sequenceList) {
			AIDistanceResult lowestResult = AIDistanceResult.None;
			sequenceList.Clear();
			int max = sequences.Length;
			if (sequences.Length > 0) {
				AICombatSequence sequence;
				AIDistanceResult sequenceResult;
				for (int i = 0; i < max; i++) {
					sequence = sequences[i];
					if (sequence.HasConditions(targetType, LOSTime, canMove, pathableFlags, isEnraged, combatTime, outOfReachTime, instigator.Inventory)) {
						if (sequence.AllowTargetSize(targetSize)) {
							if (sequence.AllowTargetType(targetType)) {
								if (HasCrouchCondition(crouched, sequence.CrouchRequirements)) {
									if (sequence.Cooldown <= 0f || !cooldownHandler.HasTime(sequence.SequenceId)) {
										if (sequence.AllowGlobalCooldown()) {
											if (sequence.HasAnyValidGroupCondition(instigator, aiList)) {
												sequenceResult = sequence.GetRangeSq(distanceSq, height, pathableFlags, outOfReachTime, targetType);
												switch (sequenceResult) {
													case AIDistanceResult.Equal:
														sequenceList.Add(sequence);
														break;
													case AIDistanceResult.Closer:
														if (lowestResult == AIDistanceResult.None || lowestResult == AIDistanceResult.Farther) {
															lowestResult = sequenceResult;
														}
														break;
													case AIDistanceResult.Farther:
														if (lowestResult == AIDistanceResult.None && lowestResult != AIDistanceResult.Closer) {
															lowestResult = sequenceResult;
														}
														break;
												}
											}
										}
									}
								}
							}
						}
					}
				}
				// Any in-range sequence overrides a Closer or Farther result, so Equal means the
				// list is non-empty.
				if (sequenceList.Count > 0) {
					lowestResult = AIDistanceResult.Equal;
				}
			}
			return lowestResult;
		}

		/// <summary>
		/// None and any unlisted value place no requirement on posture.
		/// </summary>
		private bool HasCrouchCondition(bool isCrouched, AICombatCrouchCondition condition) {
			switch (condition) {
				case AICombatCrouchCondition.Crouched:
					return isCrouched;

				case AICombatCrouchCondition.Standing:
					return !isCrouched;

				default:
				case AICombatCrouchCondition.None:
					return true;
			}
		}
		
		/// <summary>
		/// Searches linearly, comparing PropertyName values built from the id, and returns the
		/// first match. When nothing matches it returns false with a default sequence.
		/// </summary>
		public bool TryGetSequence(string sequenceId, out AICombatSequence sequence) {
			var sequenceToFind = new PropertyName(sequenceId);
			for (int i = 0; i < SequenceCount; ++i) {
				if (sequences[i].SequenceId == sequenceToFind) {
					sequence = sequences[i];
					return true;
				}
			}
			sequence = default;
			return false;
		}
	}
}
