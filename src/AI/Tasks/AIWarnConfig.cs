/*
 * Asset holding warn-task tuning, listed under the Configs/AI/Tasks Create menu with order 40
 * instead of the Entity path the other task configs use. All values are exposed unchanged through
 * read-only properties.
 */
using UnityEngine;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AIWarn", menuName = "Configs/AI/Tasks/Warn", order = 40)]
    public class AIWarnConfig : AITaskConfig {
        [Header("Parameters")]
        [SerializeField] private int      warnActorCountMax = 2;
        /// <summary>
        /// warnCueFrequency and exitTime have no initializer, so they are 0 until set on the asset.
        /// </summary>
        [SerializeField] private float    warnCueFrequency;
        [SerializeField] private float    exitTime;
        [Header("Navigation")]
        [SerializeField] private float    stoppingDistance           = 5.0f;
        [SerializeField] private float    fastMoveSpeedDistanceThreshold = 10.0f;
        [Header("Senses")]
        [SerializeField] private AIDetectLevel minSenseLevel = AIDetectLevel.Moderate;

        public int WarnActorCountMax => warnActorCountMax;
        public float WarnCueFrequency => warnCueFrequency;
        public float ExitTime => exitTime;
        public float StoppingDistance => stoppingDistance;
        public float FastMoveSpeedDistanceThreshold => fastMoveSpeedDistanceThreshold;
        public AIDetectLevel MinSenseLevel => minSenseLevel;
    }
}
