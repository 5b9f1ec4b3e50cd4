/*
 * Detection record for one target. It holds per-sense detection levels, a current set of sense
 * flags beside a remembered set (memoryFlags), timers, and a bounded list of hint positions.
 * Callers change flags directly or through ApplyOperation, which routes an AIDetectOperation to
 * the current set, the memory set or both. AddSenseFlagsToMemory folds what is sensed now into
 * memory. SaveData and LoadData persist a subset of fields, storing scene references as
 * SaveLoadManager ids and contact time as an elapsed interval. Hint positions need
 * SetHintPositionCountMax before TryAddHintPosition can store anything, unless the record was
 * copied from another.
 */
using Elnevel.Saving;
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public class AIDetectInfo
    {
        /// <summary>
        /// The GameObject this record tracks; LoadData restores it from a save id.
        /// </summary>
        public GameObject target;
        public GameObject source;
        public AIDetectLevel level;
        public AIDetectLevel peak;
        public AIDetectLevel processLevel;
        public AIDetectLevel contactLevel;
        public AIDetectLevel sightLevel;
        public AIDetectLevel hearLevel;
        public AIDetectLevel smellLevel;
        public AIDetectLevel touchLevel;
        /// <summary>
        /// Flags from the current sensing pass; the LOS, FOV, Sightcast, Can*, Is*, In* and
        /// SenseCombat properties test these.
        /// </summary>
        public AIDetectSenseFlags senseFlags;
        public AIDetectSenseFlags updateFlags;
        /// <summary>
        /// Remembered flags; the Was* and HasSensedCombat properties test these, and this set, not
        /// senseFlags, is what SaveData persists.
        /// </summary>
        public AIDetectSenseFlags memoryFlags;
        public AISenseHitFlags hitFlags;
        public AISensoryTypeFlags senseTypes;
        public float LOSTime;
        public float FOVTime;
        public float time;
        public float updateTime;
        public float contactTime;
        public float light;
        public float exposure;
        public float motion;
        public float visibility;
        public float hintPositionTime;
        /// <summary>
        /// Count of valid entries at the front of hintPositions; the getters ignore slots at or
        /// beyond it.
        /// </summary>
        public int hintPositionCount;
        /// <summary>
        /// Capacity of hintPositions, set together with the array by SetHintPositionCountMax.
        /// </summary>
        public int hintPositionCountMax;
        public AISightConeConfig sightCone;
        public Vector3 lastPosition;
        public Vector3 lastRealPosition;
        public Vector3[] hintPositions;

        public AIDetectInfo(GameObject target)
        {
            this.target = target;
        }

        /// <summary>
        /// Copies fields one by one; hintPositions is an array reference, so the copy points at the
        /// same array object as the source.
        /// </summary>
        public AIDetectInfo(AIDetectInfo detection)
        {
            this.target = detection.target;
            this.source = detection.source;
            this.level = detection.level;
            this.peak = detection.peak;
            this.processLevel = detection.processLevel;
            this.senseTypes = detection.senseTypes;
            this.sightLevel = detection.sightLevel;
            this.hearLevel = detection.hearLevel;
            this.smellLevel = detection.smellLevel;
            this.touchLevel = detection.touchLevel;
            this.senseFlags = detection.senseFlags;
            this.updateFlags = detection.updateFlags;
            this.memoryFlags = detection.memoryFlags;
            this.hitFlags = detection.hitFlags;
            this.LOSTime = detection.LOSTime;
            this.FOVTime = detection.FOVTime;
            this.updateTime = detection.updateTime;
            this.contactTime = detection.contactTime;
            this.sightCone = detection.sightCone;
            this.lastPosition = detection.lastPosition;
            this.hintPositionTime = detection.hintPositionTime;
            this.hintPositionCount = detection.hintPositionCount;
            this.hintPositionCountMax = detection.hintPositionCountMax;
            this.hintPositions = detection.hintPositions;
        }

        /// <summary>
        /// True while sight, hearing or smell is currently sensed; WasSensed asks the same of
        /// memory, and touch counts in neither.
        /// </summary>
        public bool CanSense => CanSee || CanHear || CanSmell;
        public bool WasSensed => WasSeen || WasHeard || WasSmelled;

        public bool LOS => HasSenseFlags(AIDetectSenseFlags.LOS);
        public bool FOV => HasSenseFlags(AIDetectSenseFlags.FOV);
        public bool Sightcast => HasSenseFlags(AIDetectSenseFlags.Sightcast);

        public bool CanSee => HasSenseFlags(AIDetectSenseFlags.Seen);
        public bool WasSeen => HasMemoryFlags(AIDetectSenseFlags.Seen);

        public bool CanHear => HasSenseFlags(AIDetectSenseFlags.Heard);
        public bool WasHeard => HasMemoryFlags(AIDetectSenseFlags.Heard);

        public bool CanSmell => HasSenseFlags(AIDetectSenseFlags.Smelled);
        public bool WasSmelled => HasMemoryFlags(AIDetectSenseFlags.Smelled);

        public bool IsFirstHand => HasSenseFlags(AIDetectSenseFlags.FirstHand);
        public bool WasFirstHand => HasMemoryFlags(AIDetectSenseFlags.FirstHand);

        public bool InDirectContact => HasSenseFlags(AIDetectSenseFlags.DirectContact);
        public bool WasDirectContact => HasMemoryFlags(AIDetectSenseFlags.DirectContact);

        public bool SenseCombat => HasSenseFlags(AIDetectSenseFlags.SenseCombat);
        public bool HasSensedCombat => HasMemoryFlags(AIDetectSenseFlags.SenseCombat);

        /// <summary>
        /// Uses Unity object equality, so two null or destroyed references also compare equal.
        /// </summary>
        public bool IsSourceTarget => source == target;
        public bool HasHintPositions => hintPositionCount > 0;

        /// <summary>
        /// Seconds elapsed on the Time.time clock; LoadData rebases contactTime so that
        /// TimeSinceContact survives a save.
        /// </summary>
        public float TimeSinceHintPosition => Time.time - hintPositionTime;
        public float TimeSinceContact => Time.time - contactTime;
        public float TimeSinceLastUpdate => Time.time - updateTime;

        /// <summary>
        /// Save payload; being private, it can only be built by SaveData in this class.
        /// </summary>
        private struct StateData
        {
            public SaveObjectId targetId;
            public SaveObjectId sourceId;
            public int level;
            public float contactTime;
            public bool sensedCombat;
            public int hitFlags;
            public Vector3 lastPosition;
            public Vector3 lastRealPosition;
            public AIDetectSenseFlags senseFlags;
        }

        /// <summary>
        /// Captures level, memory flags (in the field named senseFlags), hit flags, both positions,
        /// and contact time as an interval: contact at 100 s, saved at Time.time 130, stores 30.
        /// Target and source ids are filled only when the object exists and SaveLoadManager finds
        /// an id; otherwise they stay default.
        /// </summary>
        public object SaveData()
        {
            StateData state = new StateData
            {
                level = (int)level,
                contactTime = Time.time - contactTime,
                lastPosition = lastPosition,
                lastRealPosition = lastRealPosition,
                senseFlags = memoryFlags,
                hitFlags = (int)hitFlags
            };

            // Unity's bool conversion treats destroyed objects as false, so they are not looked
            // up.
            if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId _targetId))
            {
                state.targetId = _targetId;
            }

            if (source && SaveLoadManager.TryGetGameObjectSaveId(source, out SaveObjectId _sourceId))
            {
                state.sourceId = _sourceId;
            }

            return state;
        }

        public void LoadData(object dataIn)
        {
            // The unboxing cast throws InvalidCastException for anything other than the boxed
            // StateData from SaveData.
            StateData state = (StateData)dataIn;

            level = (AIDetectLevel)state.level;
            // Rebases the interval onto the current clock: 30 stored with Time.time at 5 gives
            // -25, so TimeSinceContact reads 30 again.
            contactTime = Time.time - state.contactTime;
            lastPosition = state.lastPosition;
            lastRealPosition = state.lastRealPosition;
            memoryFlags = state.senseFlags;
            hitFlags = (AISenseHitFlags)state.hitFlags;

            // Each reference is replaced only when its saved id resolves; otherwise the current
            // object stays.
            if (SaveLoadManager.TryFindGameObject(state.targetId, out GameObject _target))
            {
                target = _target;
            }

            if (SaveLoadManager.TryFindGameObject(state.sourceId, out GameObject _source))
            {
                source = _source;
            }
        }

        /// <summary>
        /// Requires every requested bit, so None always passes; HasMemoryFlags runs the same test
        /// on memoryFlags.
        /// </summary>
        public bool HasSenseFlags(AIDetectSenseFlags detectFlags)
        {
            return (senseFlags & detectFlags) == detectFlags;
        }

        public void AddSenseFlags(AIDetectSenseFlags detectFlags)
        {
            senseFlags |= detectFlags;
        }

        /// <summary>
        /// Overwrites the whole set, whereas AddSenseFlags ORs bits in and RemoveSenseFlags masks
        /// them out.
        /// </summary>
        public void SetSenseFlags(AIDetectSenseFlags detectFlags)
        {
            senseFlags = detectFlags;
        }

        public void RemoveSenseFlags(AIDetectSenseFlags detectFlags)
        {
            senseFlags &= ~detectFlags;
        }

        public void ClearSenseFlags()
        {
            senseFlags = AIDetectSenseFlags.None;
        }

        public void ClearUpdateFlags()
        {
            updateFlags = AIDetectSenseFlags.None;
        }

        public bool HasMemoryFlags(AIDetectSenseFlags detectFlags)
        {
            return (memoryFlags & detectFlags) == detectFlags;
        }

        public void AddMemoryFlags(AIDetectSenseFlags detectFlags)
        {
            memoryFlags |= detectFlags;
        }

        public void SetMemoryFlags(AIDetectSenseFlags detectFlags)
        {
            memoryFlags = detectFlags;
        }

        public void RemoveMemoryFlags(AIDetectSenseFlags detectFlags)
        {
            memoryFlags &= ~detectFlags;
        }

        /// <summary>
        /// ORs current flags into memory without clearing either set, so memory keeps bits that the
        /// current pass has dropped.
        /// </summary>
        public void AddSenseFlagsToMemory()
        {
            memoryFlags |= senseFlags;
        }

        public void ClearMemoryFlags()
        {
            memoryFlags = AIDetectSenseFlags.None;
        }

        /// <summary>
        /// Changes flags only when the operation has both a modifier and an operation type. Direct
        /// targets senseFlags and Memory targets memoryFlags, and both may apply in one call. op
        /// must equal exactly one of Add, Set, Remove or Clear; any other value, including a
        /// combination of them, changes no flags. Hint positions are cleared whenever
        /// clearHintPositions is set, even when no flag change runs.
        /// </summary>
        public void ApplyOperation(AIDetectOperation operation)
        {
            AIDetectModifierFlags modifierFlags = operation.modifierFlags;
            AIDetectSenseFlags flags = operation.senseFlags;
            AISenseOperationFlags op = operation.operationType;

            if (modifierFlags != AIDetectModifierFlags.None && op != AISenseOperationFlags.None)
            {
                switch (op)
                {
                    case AISenseOperationFlags.Add:
                        {
                            if (operation.HasModifierFlag(AIDetectModifierFlags.Direct))
                            {
                                AddSenseFlags(flags);
                            }

                            if (operation.HasModifierFlag(AIDetectModifierFlags.Memory))
                            {
                                AddMemoryFlags(flags);
                            }
                        }
                        break;
                    case AISenseOperationFlags.Set:
                        {
                            if (operation.HasModifierFlag(AIDetectModifierFlags.Direct))
                            {
                                SetSenseFlags(flags);
                            }

                            if (operation.HasModifierFlag(AIDetectModifierFlags.Memory))
                            {
                                SetMemoryFlags(flags);
                            }
                        }
                        break;
                    case AISenseOperationFlags.Remove:
                        {
                            if (operation.HasModifierFlag(AIDetectModifierFlags.Direct))
                            {
                                RemoveSenseFlags(flags);
                            }

                            if (operation.HasModifierFlag(AIDetectModifierFlags.Memory))
                            {
                                RemoveMemoryFlags(flags);
                            }
                        }
                        break;
                    case AISenseOperationFlags.Clear:
                        {
                            if (operation.HasModifierFlag(AIDetectModifierFlags.Direct))
                            {
                                ClearSenseFlags();
                            }
                            if (operation.HasModifierFlag(AIDetectModifierFlags.Memory))
                            {
                                ClearMemoryFlags();
                            }
                        }
                        break;
                }
            }

            if (operation.clearHintPositions)
            {
                ClearHintPositions();
            }
        }

        /// <summary>
        /// Returns the per-sense level for Sight, Sound, Smell or Touch, and falls back to the
        /// overall level for any other sense type.
        /// </summary>
        public AIDetectLevel GetDetectionLevel(AISensoryTypes senseType)
        {
            AIDetectLevel lvl;
            switch (senseType)
            {
                case AISensoryTypes.Sight:
                    lvl = sightLevel;
                    break;
                case AISensoryTypes.Sound:
                    lvl = hearLevel;
                    break;
                case AISensoryTypes.Smell:
                    lvl = smellLevel;
                    break;
                case AISensoryTypes.Touch:
                    lvl = touchLevel;
                    break;
                default:
                    lvl = level;
                    break;
            }
            return lvl;
        }

        /// <summary>
        /// Moves level up one integer step, capped at High: called at High, it returns High
        /// unchanged.
        /// </summary>
        public AIDetectLevel IncreaseDetection()
        {
            int detectLvl = (int)level;
            int detectLvlMax = (int)AIDetectLevel.High;

            detectLvl++;

            if (detectLvl > detectLvlMax)
            {
                detectLvl = detectLvlMax;
            }

            level = (AIDetectLevel)detectLvl;

            return level;
        }

        /// <summary>
        /// Moves level down one integer step, floored at the enum's 0 value.
        /// </summary>
        public AIDetectLevel DecreaseDetection()
        {
            int detectLvl = (int)level;

            detectLvl--;

            if (detectLvl < 0)
            {
                detectLvl = 0;
            }

            level = (AIDetectLevel)detectLvl;

            return level;
        }

        /// <summary>
        /// Allocates a new array of the given size, so positions stored earlier are not carried
        /// over.
        /// </summary>
        public void SetHintPositionCountMax(int countMax)
        {
            hintPositionCountMax = countMax;
            hintPositions = new Vector3[countMax];
        }

        /// <summary>
        /// Fills the next slot in arrival order without overwriting; with capacity 0 it never
        /// stores anything.
        /// </summary>
        public bool TryAddHintPosition(Vector3 position)
        {
            // Returns false once hintPositionCountMax positions are stored.
            if (hintPositionCountMax > 0 && hintPositionCount < hintPositionCountMax)
            {
                int index = hintPositionCount;

                hintPositions[index] = position;

                hintPositionCount++;

                return true;
            }
            return false;
        }

        /// <summary>
        /// With nothing stored, returns false and Vector3.zero.
        /// </summary>
        public bool TryGetHintPosition(int positionIndex, out Vector3 position)
        {
            if (hintPositionCountMax > 0 && hintPositionCount > 0)
            {
                // An index past the stored count is clamped to the newest entry.
                if (positionIndex >= hintPositionCount)
                {
                    // For example, with 3 stored, an index of 7 reads slot 2.
                    positionIndex = hintPositionCount - 1;
                }

                position = hintPositions[positionIndex];

                return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Passes count - 1, the newest entry; at count 0 the guard returns false before that -1
        /// index is used.
        /// </summary>
        public bool TryGetLastHintPosition(out Vector3 position)
        {
            return TryGetHintPosition(hintPositionCount - 1, out position);
        }

        /// <summary>
        /// Only resets the count; the array and capacity stay, so adding can resume at once.
        /// </summary>
        public void ClearHintPositions()
        {
            if (hintPositionCount > 0)
            {
                hintPositionCount = 0;
            }
        }

        /// <summary>
        /// Resets sense types, the per-sense, process and contact levels, and both flag sets;
        /// level, peak, updateFlags, hitFlags, timers and hint positions are left as they are.
        /// </summary>
        public void ClearFlags()
        {
            senseTypes = AISensoryTypeFlags.None;
            sightLevel = AIDetectLevel.None;
            hearLevel = AIDetectLevel.None;
            smellLevel = AIDetectLevel.None;
            touchLevel = AIDetectLevel.None;
            processLevel = AIDetectLevel.None;
            contactLevel = AIDetectLevel.None;
            memoryFlags = AIDetectSenseFlags.None;
            senseFlags = AIDetectSenseFlags.None;
        }

        /// <summary>
        /// Like ClearFlags but keeps memoryFlags, so remembered senses outlast a fresh scan.
        /// </summary>
        public void ClearScanFlags()
        {
            senseTypes = AISensoryTypeFlags.None;
            sightLevel = AIDetectLevel.None;
            hearLevel = AIDetectLevel.None;
            smellLevel = AIDetectLevel.None;
            touchLevel = AIDetectLevel.None;
            processLevel = AIDetectLevel.None;
            contactLevel = AIDetectLevel.None;
            senseFlags = AIDetectSenseFlags.None;
        }

        /// <summary>
        /// Drops the references, flags, levels, timers and hint storage; with a null array and zero
        /// capacity, SetHintPositionCountMax must run again before hints can be stored.
        /// </summary>
        public void Clear()
        {
            target = default;
            source = default;
            level = AIDetectLevel.None;
            peak = AIDetectLevel.None;
            processLevel = AIDetectLevel.None;
            contactLevel = AIDetectLevel.None;
            senseTypes = AISensoryTypeFlags.None;
            sightLevel = AIDetectLevel.None;
            hearLevel = AIDetectLevel.None;
            smellLevel = AIDetectLevel.None;
            touchLevel = AIDetectLevel.None;
            senseFlags = AIDetectSenseFlags.None;
            updateFlags = AIDetectSenseFlags.None;
            memoryFlags = AIDetectSenseFlags.None;
            hitFlags = AISenseHitFlags.None;
            LOSTime = 0.0f;
            FOVTime = 0.0f;
            updateTime = 0.0f;
            contactTime = 0.0f;
            sightCone = null;
            lastPosition = Vector3.zero;
            // lastPosition was zeroed on the line above, so this also yields zero.
            lastRealPosition = lastPosition;
            hintPositionTime = 0.0f;
            hintPositionCount = 0;
            hintPositionCountMax = 0;
            hintPositions = null;
        }
    }
}
