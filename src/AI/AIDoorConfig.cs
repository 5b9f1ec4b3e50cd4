/*
 * Asset holding an AI's door options: whether it may open doors, how long it waits after a
 * warning, whether it always tries to break the door, whether it handles warnings, and which aim
 * target setup to use.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIDoorTaskConfig", menuName = "Entity/AI/Tasks/Door")]
    public class AIDoorConfig : ScriptableObject
    {
        [SerializeField]
        bool canOpen;
        [SerializeField]
        float warningWaitTime = 3.0f;
        [SerializeField]
        bool alwaysTryToDestroyDoor;

        [SerializeField]
        AimTargetConfig aimTargetType;

        [Header("Handle")]
        [SerializeField]
        bool handleWarning;

        public bool CanOpen => canOpen;
        public bool HandleWarning => handleWarning;
        /// <summary>
        /// Exposed under a different name from its field, alwaysTryToDestroyDoor; both refer to the
        /// same flag.
        /// </summary>
        public bool AlwaysTryToBreakDoor => alwaysTryToDestroyDoor;
        public float WarningWaitTime => warningWaitTime;
        public AimTargetConfig AimTargetType => aimTargetType;
    }
}
