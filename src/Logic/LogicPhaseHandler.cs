/*
 * Game-loop component holding a list of phase definitions, each pairing a set of conditions
 * combined with And or Or with an encounter set and task steps. It also reads the shared world
 * phase counter from persistent state.
 */
using UnityEngine;
using Elnevel.Logic;
using Elnevel.Saving;
using Elnevel.Logic.Encounters;

namespace Elnevel.Logic
{
    public class LogicPhaseHandler : GameLoopComponent
    {
        [Header("Phases")]
        [SerializeField] private LogicPhaseProperty[] phases;


        [System.Serializable]
        public class LogicPhaseProperty 
        {
            [SerializeField] private string propertyId;

            [Header("Conditions")]
            [SerializeField] LogicBooleanOperation conditionOperation = LogicBooleanOperation.And;
            [SerializeField] LogicPhaseCondition[] conditions;

            [Header("Encounters")]
            [SerializeField] EncounterLogicSet encounterSet;

            [Header("Tasks")]
            [SerializeField] LogicTaskSequenceStep[] sequenceSteps;

            /// <summary>
            /// Exposes how the phase's condition entries are combined.
            /// </summary>
            public LogicBooleanOperation ConditionOperation 
            {
                get { return conditionOperation; }
            }

            public LogicPhaseCondition[] Conditions 
            { 
                get { return conditions; } 
            }
        }

        /// <summary>
        /// One test in a phase: the referenced condition, a comparison operation and an integer to
        /// compare against.
        /// </summary>
        [System.Serializable]
        public class LogicPhaseCondition
        {
            [SerializeField] LogicCondition condition;
            [SerializeField] LogicEqualOperation operation;
            [SerializeField] int value;

            public LogicCondition Condition 
            { 
                get { return condition; } 
            }

            public LogicEqualOperation Operation
            {
                get { return operation; }
            }

            public int Value 
            {
                get { return value; }
            }
        }



        /// <summary>
        /// Key of the global int that holds the world phase in persistent state.
        /// </summary>
        private const string worldPhaseGlobalKey = "world_phase";

        /// <summary>
        /// Looked up through GameManager on every access rather than cached.
        /// </summary>
        private PersistentState PersistentState
        {
            get { return GameManager.SaveLoadManager.PersistentState; }
        }

        /// <summary>
        /// Returns the stored world phase, or 0 when the key has never been set.
        /// </summary>
        private int GetWorldPhaseGlobalInt()
        {
            int result = 0;

            int worldPhaseGlobal;
            if (PersistentState.TryGetGlobalValue(worldPhaseGlobalKey, out worldPhaseGlobal))
            {
                result = worldPhaseGlobal;
            }
            return result;
        }
    }
}
