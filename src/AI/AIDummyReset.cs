/*
 * Records a target AI's position, rotation and life at Start, and restores them on ResetAI while
 * also clearing its sense detections.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIDummyReset : MonoBehaviour
    {
        public AIEntity target;

        private Vector3 startPosition;
        private Quaternion startRotation;
        private int startLife;

        /// <summary>
        /// The snapshot is taken once, so ResetAI returns to the Start state, not to any later one.
        /// </summary>
        private void Start()
        {
            if (target)
            {
                startPosition = target.Position;
                startRotation = target.Rotation;
                startLife = target.Health.LifeAmount;
            }
        }

        public void ResetAI()
        {
            if (target)
            {
                target.Mobility.SetPositionAndRotation(startPosition, startRotation);
                target.Health.SetLifeAmount(startLife);
                target.Sense.ClearDetection();
            }
        }
    }
}
