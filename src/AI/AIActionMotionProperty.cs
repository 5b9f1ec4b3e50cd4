/*
 * Holds the inspector settings for how an AI action moves: a stop radius, speed and turn
 * multipliers sampled from curves, speed and facing modes, and a goal offset. Read-only properties
 * expose the settings, and the two modifier methods evaluate their curves at a caller-supplied t.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [System.Serializable]
    public class AIActionMotionProperty
    {
        [SerializeField]
        private bool enabled = false;
        [SerializeField]
        private float stoppingDistance = 1.5f;
        [SerializeField]
        private float moveSpeedMod = 1f;
        [SerializeField]
        private AnimationCurve moveSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField]
        private AnimationCurve turnSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField]
        private AIMoveSpeedType speedType;
        [SerializeField]
        private AIFaceType faceType;
        [SerializeField]
        private Vector3 goalPositionOffset;

        public bool Enabled => enabled;
        public float StoppingDistance => stoppingDistance;
        /// <summary>
        /// Squared radius, for comparison against squared distances without a square root, e.g. 1.5
        /// gives 2.25.
        /// </summary>
        public float StoppingDistanceSq => stoppingDistance * stoppingDistance;
        public AIMoveSpeedType MoveSpeedType => speedType;
        public AIFaceType FaceType => faceType;
        public Vector3 GoalPositionOffset => goalPositionOffset;

        public float GetMoveSpeedModifier(float t)
        {
            // Flat multiplier times the curve value; with the default flat curve at 1, any t
            // returns moveSpeedMod unchanged.
            return moveSpeedMod * moveSpeedCurve.Evaluate(t);
        }

        public float GetTurnSpeedModifier(float t)
        {
            // Unlike movement, turning has no flat multiplier, so only the curve shapes it.
            return turnSpeedCurve.Evaluate(t);
        }
    }
}
