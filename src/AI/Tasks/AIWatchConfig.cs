/*
 * Asset holding a watch-task wait range. WaitTime calls MathHelper.RandomFloat on every read, so
 * each access can give a different wait.
 */
using Elnevel.Entity;
using UnityEngine;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AIWatch", menuName = "Configs/AI/Tasks/Watch", order = 40)]
    public class AIWatchConfig : AITaskConfig {
        [SerializeField] private float waitTimeMin = 5.0f;
        [SerializeField] private float waitTimeMax = 10.0f;

        public float WaitTime => MathHelper.RandomFloat(waitTimeMin, waitTimeMax);
    }
}
