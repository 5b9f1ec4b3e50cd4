/*
 * Turns a collider volume into a logic trigger: enters and exits are filtered by touchFlags, fire
 * the configured LogicEvents and set bits in triggerFlags, which with playOnce block repeats.
 * Colliders that enter are cached so SetTriggerable can replay enter or exit events for whatever
 * is still inside. canTrigger and triggerFlags are saved through the ISaveComponent members; Awake
 * registers with SaveLoadManager, LoadData may then restore state, and Start applies
 * startTriggerable only if neither a load nor encounter code (through ModifiedByEncounter) has
 * already settled it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Saving;

namespace Elnevel.Logic
{
    public class LogicTrigger : MonoBehaviour, ISaveComponent
    {
        /// <summary>
        /// Which of OnEnter and OnExit a SetTriggerable replay may fire is read from
        /// triggerableChangeFireFlags by ShouldPlayTriggerableEvents; both events receive the
        /// instigator's GameObject.
        /// </summary>
        [Serializable]
        public class EventSettings
        {
            [SerializeField] private bool playEventsOnTriggerableChange;
            [SerializeField, EnumMask] private TriggerFlags triggerableChangeFireFlags;
            
            [SerializeField] private LogicEvent OnEnter; 
            [SerializeField] private LogicEvent OnExit; 
            
            public TriggerFlags TriggerableChangeFireFlags => triggerableChangeFireFlags;
            public bool PlayEventsOnTriggerableChange => playEventsOnTriggerableChange;
            public LogicEvent OnEnterEvent => OnEnter;
            public LogicEvent OnExitEvent => OnExit;
        }

        /// <summary>
        /// Saved form of the trigger. SaveData writes only active and triggerFlags; playedEnter and
        /// playedExit are read by LoadData and merged into the flags.
        /// </summary>
        [Serializable]
        public struct StateData
        {
            public bool active;
            public int triggerFlags; // the status flag of trigger events
            public bool playedEnter; // backwards compatibility when the logic trigger only used bools
            public bool playedExit;
        }
        
        public enum TriggerFlags
        {
            None = 0,
            Enter = 1 << 0,
            Exit = 1 << 1,
        }

        [SerializeField] private EventSettings events;

        [SerializeField] private bool startTriggerable = true;
        /// <summary>
        /// With playOnce, each event type fires at most once, since CanTrigger rejects a type whose
        /// bit is already in triggerFlags; Enter and Exit are tracked apart, so an exit can still
        /// fire once after an enter.
        /// </summary>
        [SerializeField] private bool playOnce = true;
        [SerializeField, EnumFlag] private LogicTouchFlags touchFlags = LogicTouchFlags.Player;

        private bool canTrigger = true;

        new private Collider collider;
        /// <summary>
        /// Set by LoadData or Start, so that Start never overwrites a loaded canTrigger with
        /// startTriggerable.
        /// </summary>
        private bool HasSetup { get; set; }
        public bool ModifiedByEncounter { get; set; }

        private bool HasCachedColliders { get; set; }

        /// <summary>
        /// Last player whose entry passed CanTrigger; its mantle-start event is hooked to
        /// OnPlayerMantle until an exit or OnDestroy unhooks it.
        /// </summary>
        private PlayerEntity player;
        private TriggerFlags triggerFlags;
        
        /// <summary>
        /// Colliders currently inside, added on every enter whether or not it qualified; created on
        /// the first enter, which sets HasCachedColliders.
        /// </summary>
        private HashSet<Collider> colliderSet;
        /// <summary>
        /// Scratch copy of colliderSet used by SetTriggerable, because the replayed OnTriggerEnter
        /// and OnTriggerExit change the set while it is walked.
        /// </summary>
        private List<Collider> colliderList;

        private bool HasInitialized { get; set; }
        
        const string loadID = "logic_trigger";
        public string LoadID => loadID;

        /// <summary>
        /// Saves only state that differs from a fresh trigger. Example: startTriggerable true and
        /// nothing fired gives false; after one enter triggerFlags is 1, so true.
        /// </summary>
        public bool ShouldSave => canTrigger != startTriggerable ||
                                  (triggerFlags & TriggerFlags.Enter) != 0 ||
                                  (triggerFlags & TriggerFlags.Exit) != 0;

        static SaveVersion saveVersion = new(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion; 
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        

        public object SaveData()
        {
            StateData data = new StateData() { active = canTrigger, triggerFlags = (int)triggerFlags };
            return data;
        }

        /// <summary>
        /// Input that is not a StateData is ignored and leaves HasSetup unchanged. Example of the
        /// legacy merge: triggerFlags 0 with playedEnter true loads as Enter (1).
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData stateData)
            {
                canTrigger = stateData.active;

                triggerFlags = (TriggerFlags)stateData.triggerFlags;

                if (stateData.playedEnter)
                {
                    triggerFlags |= TriggerFlags.Enter;
                }

                if (stateData.playedExit)
                {
                    triggerFlags |= TriggerFlags.Exit;
                }
                
                HasSetup = true;
            }
        }
        
        private void Awake()
        {
            // Initialize also runs from OnTriggerEnter through TryInitialize; HasInitialized makes
            // it run once, whichever comes first.
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            collider = GetComponent<Collider>();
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
            // Skipped after LoadData or when encounter code has set ModifiedByEncounter, so their
            // state stands; otherwise startTriggerable is applied with events allowed.
            if (!HasSetup && !ModifiedByEncounter)
            {
                SetTriggerable(startTriggerable, true);
                HasSetup = true;
            }
        }

        public void SetTriggerable(bool triggerable)
        {
            SetTriggerable(triggerable, true);
        }

        /// <summary>
        /// Replays only for colliders cached in colliderSet, and each replay still passes through
        /// CanTrigger, so with playOnce a type that already fired is not replayed. Example: fire
        /// flags Exit only, trigger enabled, two live colliders inside: disabling calls
        /// OnTriggerExit for both, then canTrigger becomes false.
        /// </summary>
        public void SetTriggerable(bool triggerable, bool allowEvents)
        {
            // Enabling takes effect before the replay; disabling takes effect after it, so the
            // replayed exit events still pass CanTrigger.
            canTrigger = triggerable || canTrigger;

            if (HasCachedColliders && colliderSet.Count > 0)
            {
                colliderList ??= new List<Collider>();

                foreach (Collider c in colliderSet)
                {
                    colliderList.Add(c);
                }

                if (colliderList.Count > 0)
                {
                    for (int i = 0; i < colliderList.Count; i++)
                    {
                        Collider c = colliderList[i];
                        // Unity's null test is false for a destroyed collider, which is then
                        // dropped from the set; removing is fine here because the loop walks the
                        // copy.
                        if (c)
                        {
                            if (allowEvents && ShouldPlayTriggerableEvents(triggerable))
                            {
                                // if true, invoke trigger enter for each cached collider
                                if (triggerable)
                                {
                                    OnTriggerEnter(c);
                                }
                                else // invoke exit
                                {
                                    OnTriggerExit(c);
                                    // still inside the volume, so keep tracking it
                                    colliderSet.Add(c);
                                }
                            }
                        }
                        else // if the object got destroyed, just remove it
                        {
                            colliderSet.Remove(c); 
                        }
                    }
                }

                colliderList.Clear();
            }

            canTrigger = triggerable;
        }

        public void SetTriggerableNoEvents(bool triggerable)
        {
            SetTriggerable(triggerable, false);
        }

        /// <summary>
        /// True only when the fire flags hold the bit for the direction of change: Enter when
        /// enabling, Exit when disabling. Example: flags Enter only replay enters on enable and
        /// nothing on disable; None never replays.
        /// </summary>
        bool ShouldPlayTriggerableEvents(bool triggerable)
        {
            if (events.TriggerableChangeFireFlags != TriggerFlags.None)
            {
                if (triggerable)
                {
                    return (events.TriggerableChangeFireFlags & TriggerFlags.Enter) == TriggerFlags.Enter;
                }
                return (events.TriggerableChangeFireFlags & TriggerFlags.Exit) == TriggerFlags.Exit;
            }

            return false;
        }

        /// <summary>
        /// Checks run in order: master switch, playOnce, then the instigator. A matching player
        /// settles the result at once; otherwise an AIEntity or PhysicsBehaviour component
        /// qualifies if its touch flag is set, so Player | AI with an AI instigator passes.
        /// </summary>
        bool CanTrigger(GameObject instigator, TriggerFlags triggerType)
        {
            if (!canTrigger) // can't trigger at all
            {
                return false;
            }
            
            if (playOnce && HasTriggerFlag(triggerType))
            {
                return false;
            }

            if ((touchFlags & LogicTouchFlags.Player) != 0 && instigator.TryFindPlayer(out PlayerEntity p))
            {
                // Dirty noclip bugfix for encounters lol
                if (p.Mobility.InNoclip)
                {
                    return false;
                }
                return true;
            }

            
            if ((touchFlags & LogicTouchFlags.AI) != 0 && instigator.GetComponent<AIEntity>())
            {
                return true;
            }
            
            if ((touchFlags & LogicTouchFlags.Physics) != 0 && instigator.GetComponent<PhysicsBehaviour>())
            {
                return true;
            }

            return false;
        }

        bool HasTriggerFlag(TriggerFlags flag)
        {
            return (triggerFlags & flag) != 0;
        }

        /// <summary>
        /// A mantle start counts as leaving: the player's collider goes through OnTriggerExit,
        /// which drops it from the set and may fire the exit.
        /// </summary>
        void OnPlayerMantle()
        {
            if (player)
            {
                OnTriggerExit(player.collider);
            }
        }
        
        private void OnTriggerEnter(Collider other)
        {
            if (other == collider)
            {
                return;
            }

            TryInitialize();

            if (!HasCachedColliders)
            {
                colliderSet = new HashSet<Collider>();
                colliderList = new List<Collider>();
                HasCachedColliders = true;
            }
            
            // Added before the CanTrigger test, so non-qualifying colliders are also tracked and
            // offered to later replays.
            colliderSet.Add(other);

            if (CanTrigger(other.gameObject, TriggerFlags.Enter))
            {
                events.OnEnterEvent?.Invoke(other.gameObject);

                if (other.TryFindEntity(out EntityBehaviour entity))
                {
                    if (entity is PlayerEntity p)
                    {
                        player = p;
                        player.Mobility.OnMantleStart += OnPlayerMantle;
                    }
                }

                triggerFlags |= TriggerFlags.Enter;
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other == collider)
            {
                return;
            }
            
            // we need to make sure it has been initalized, because if there are any extraneous exit calls,
            // the cached colliders will be null, causing an exception
            if (HasInitialized && HasCachedColliders)
            {
                // Removed before the CanTrigger test, so a collider that leaves stops being
                // replayed even when no exit event fires.
                colliderSet.Remove(other);
            }
            
            if (CanTrigger(other.gameObject, TriggerFlags.Exit))
            {
                if (player)
                {
                    player.Mobility.OnMantleStart -= OnPlayerMantle;
                }

                events.OnExitEvent?.Invoke(other.gameObject);

                triggerFlags |= TriggerFlags.Exit;
            }
        }

        private void OnDestroy()
        {
            if (player)
            {
                player.Mobility.OnMantleStart -= OnPlayerMantle;
            }
            
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
