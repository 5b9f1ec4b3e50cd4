/*
 * Asset holding sentry-task tuning: a lost-contact time, how long to stay alert after a detection,
 * a detect speed modifier and a flag for clamping movement. All four values are exposed unchanged
 * through read-only properties, and task creation is inherited from the base class.
 */
using UnityEngine;
using UnityEngine.Serialization;
namespace Elnevel.AI.Tasks {
    
    
    [CreateAssetMenu(fileName = "AISentry", menuName = "Entity/AI/Tasks/Sentry")]
    public class AISentryConfig : AITaskConfig {
       
        [SerializeField] private float lostContactTime         = 5.0f;
        [Tooltip("Time you should stay Alert after having detected")]
        [SerializeField] private float alertTimer              = 5.0f;
       
        [Header("Move ")]
        [SerializeField] private float detectSpeedModifier     = 4.0f;
        [SerializeField] private bool clampMovement = true;


        public float LostContactTime => lostContactTime;
        public float AlertTimer => alertTimer;
        public float DetectSpeedModifier => detectSpeedModifier;
        public bool ClampMovement => clampMovement;
    }
}
