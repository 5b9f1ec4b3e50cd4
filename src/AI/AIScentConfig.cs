/*
 * Asset holding read-only scent sensing settings: a delay time that defaults to 5, a sense range
 * that defaults to 15, and a detection level.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIScent", menuName = "AI/Sense/Scent")]
    public class AIScentConfig : ScriptableObject
    {
        [SerializeField] private float delayTime = 5.0f;
        [SerializeField] private float senseRange = 15.0f;
        [SerializeField] private AIDetectLevel senseLevel;

        public float DelayTime
        {
            get { return delayTime; }
        }

        public AIDetectLevel SenseLevel
        {
            get { return senseLevel; }
        }

        public float SenseRange
        {
            get { return senseRange; }
        }
    }
}
