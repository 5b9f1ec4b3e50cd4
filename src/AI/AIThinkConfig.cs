/*
 * Asset holding an AI's thinking setup: the task tree, the leash return distance and the reaction
 * list.
 */
using UnityEngine;
using Elnevel.AI.Tasks;
using Elnevel.Utility;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIThink", menuName = "Entity/AI/Think")]
    public class AIThinkConfig : ScriptableObject
    {
        [Header("Tasks")]
        [SerializeField]
        AITaskTreeSetup taskSetup;
        [SerializeField]
        float leashReturnDistance = 1.5f;

        [Header("Reactions")]
        [SerializeField]
        AIReaction[] reactions;

        /// <summary>
        /// Returns 0 when no reactions array is assigned, so callers can loop up to it without a
        /// null check.
        /// </summary>
        public int ReactionCount
        {
            get
            {
                if (reactions == null)
                {
                    return 0;
                }
                return reactions.Length;
            }
        }
        public AITaskTreeSetup TaskTreeSetup => taskSetup;
        public float LeashReturnDistance => leashReturnDistance;
        /// <summary>
        /// Squared form for comparing against squared distances; the default of 1.5 gives 2.25.
        /// </summary>
        public float LeashReturnDistanceSq => leashReturnDistance * leashReturnDistance;
        public AIReaction[] Reactions => reactions;
    }
}
