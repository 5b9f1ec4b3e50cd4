/*
 * Holds the editor-set settings for an attack task and builds the matching AIAttackTask. The
 * non-generic CreateTask forwards to the generic one, which passes this asset and the entity to
 * the task's constructor.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIAttackTask", menuName = "AI/Tasks/Attack")]
    public class AIAttackTaskConfig : AITaskConfig
    {
        [SerializeField]
        private float lineOfSightTime = 0.2f;

        [SerializeField]
        private float delayTime;

        /// <summary>
        /// Defaults to -1, and SequenceAttackCount exposes the value as a float.
        /// </summary>
        [SerializeField]
        private int sequenceAttackCount = -1;

        [SerializeField]
        private AICombatSequence sequence;

        public float DelayTime => delayTime;

        public float LOSTime => lineOfSightTime;

        public float SequenceAttackCount => sequenceAttackCount;

        public AICombatSequence Sequence => sequence;

        public override AITask CreateTask(AIEntity ai)
        {
            return CreateTask<AIAttackTask>(ai);
        }

        /// <summary>
        /// The result is cast with "as", so a T that AIAttackTask cannot be converted to gives null
        /// instead of throwing.
        /// </summary>
        public override T CreateTask<T>(AIEntity ai)
        {
            return new AIAttackTask(this, ai) as T;
        }
    }
}
