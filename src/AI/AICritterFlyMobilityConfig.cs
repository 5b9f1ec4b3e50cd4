/*
 * Tuning asset read by AICritterFlyMobility: whether paths use splines, travel speed, turning rate
 * in degrees per second, and the layers its ground raycast counts as ground.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AICritterRlyMobility", menuName = "AI/Critter/AICritterFlyMobilityConfig")]
    public class AICritterFlyMobilityConfig : ScriptableObject
    {
        [Header("Movement")]
        [SerializeField]
        private bool useSplines = true;
        [SerializeField]
        private float moveSpeed = 8.0f;

        [Header("Facing")]
        // deg/s
        [SerializeField]
        private float angularVelocity = 30.0f;

        [Header("Grounding")]
        [SerializeField]
        private LayerMask groundLayer;

        public bool UseSplines => useSplines;
        /// <summary>
        /// Units per second; spline motion divides it by the path length to get progress.
        /// </summary>
        public float MoveSpeed => moveSpeed;
        // deg/s
        public float AngularVelocity => angularVelocity;
        public LayerMask GroundLayer => groundLayer;
    }
}
