/*
 * One asset that gathers references to every per-task config an entity's AI can use, so a single
 * reference supplies movement, patrol, search, chase, flee, sleep, wander, conversation,
 * avoidance, the reaction tasks, sentry and sniper. Each property returns the assigned asset as it
 * is. A slot left empty in the inspector returns null, so callers must check before use.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Serialization;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AITaskTreeSetup", menuName = "Entity/AI/Tasks/Tree Setup")]
    public class AITaskTreeSetup : ScriptableObject {
        [SerializeField] private AIMoveConfig move;
        [SerializeField] private AIPatrolConfig patrol;
        [SerializeField] private AISearchTaskConfig search;
        /// <summary>
        /// Typed as AIChaseTaskConfig but exposed through the Combat property.
        /// </summary>
        [SerializeField] private AIChaseTaskConfig combat;
        [SerializeField] private AIFleeConfig flee;
        [SerializeField] private AISleepConfig sleep;
        [SerializeField] private AIWanderConfig wander;
        [Header("Actions")]
        [SerializeField] private AIConverseConfig converse;
        [SerializeField] private AIAvoidanceConfig avoidance;
        [Header("Reacts")]
        [SerializeField] private AIReactConfig surprised;
        [SerializeField] private AILureConfig lure;
        [SerializeField] private AIStalkConfig stalk;
        [SerializeField] private AIReactConfig react;
        [SerializeField] private AIWarnConfig warn;
        [Header("Sentry")]
        [SerializeField] private AISentryConfig sentry;
        [SerializeField] private AISniperConfig sniper;
        
        public AIAvoidanceConfig Avoidance => avoidance;
        public AIConverseConfig Converse => converse;
        public AIMoveConfig Move => move;
        public AIPatrolConfig Patrol => patrol;
        public AISearchTaskConfig Search => search;
        public AIChaseTaskConfig Combat => combat;
        public AIFleeConfig Flee => flee;
        public AIReactConfig Surprised => surprised;
        public AILureConfig Lure => lure;
        public AIStalkConfig Stalk => stalk;
        public AIReactConfig React => react;
        public AIWarnConfig Warn => warn;
        public AISleepConfig Sleep => sleep;
        public AIWanderConfig Wander => wander;
        public AISentryConfig Sentry => sentry;
        public AISniperConfig Sniper => sniper;
    }
}
