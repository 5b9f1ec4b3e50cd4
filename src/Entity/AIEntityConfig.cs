/*
 * Asset holding the delay that AIEntity counts down with OnUpdate's delta time before applying a
 * non-instant mode change; defaults to 1.
 */
namespace Elnevel.Entity {
    using UnityEngine;

    [CreateAssetMenu(fileName = "AIEntity", menuName = "Entity/AI", order = 0)]
    public class AIEntityConfig : EntityConfig {
        [Header("AI")]
        [SerializeField] private float wakeTime = 1f;

        public float WakeTime { get { return wakeTime; } }
    }
}
