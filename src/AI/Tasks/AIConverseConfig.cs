/*
 * Holds the settings for a converse task: whether the entity speaks and layers a speak animation,
 * whether a child transform is cleared, and the aim IK parameters used to look and to clear the
 * look.
 */
using Elnevel.Animation;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIConverse", menuName = "Entity/AI/Tasks/Converse")]
    public class AIConverseConfig : AITaskConfig
    {
        [SerializeField]
        private bool canSpeak;

        [SerializeField]
        private bool layerSpeakAnimation;

        [SerializeField]
        private bool clearChildTransform;
        
        /// <summary>
        /// There are two separate parameter sets, one to aim the look and one used when clearing
        /// it.
        /// </summary>
        [SerializeField]
        private AimIKParams lookIKParams;

        [SerializeField]
        private AimIKParams clearIKParams;

        public bool CanSpeak => canSpeak;

        public bool LayerSpeakAnimation => layerSpeakAnimation;

        public bool ClearChildTransform => clearChildTransform;

        public AimIKParams LookIKParams => lookIKParams;

        public AimIKParams ClearIKParams => clearIKParams;
    }
}
