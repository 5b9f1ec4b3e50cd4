/*
 * Declares no settings of its own, so its assets carry only what AITaskConfig defines.
 */
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIReact", menuName = "Entity/AI/Tasks/React")]
    public class AIReactConfig : AITaskConfig
    {
    }
}
