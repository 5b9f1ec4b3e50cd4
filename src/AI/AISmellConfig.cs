/*
 * Asset with smell options: whether smelling works in combat, and the smell range for sleeping and
 * waking AIs.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISmellConfig", menuName = "Entity/AI/Sense/Smell")]
    public class AISmellConfig : ScriptableObject
    {
        [Header("Combat Parameters")]
        [SerializeField] bool canSmellInCombat; 

        [Header("Range")]
        [SerializeField] float sleepRange = 4.0f;
        [SerializeField] float moderateRange = 15.0f;

        public bool CanSmellInCombat => canSmellInCombat;

        public float GetSmellRange(AIDetectLevel smellLevel, bool isAsleep)
        {
            // The range depends on sleep state alone; with the defaults it is 4 when asleep and 15
            // otherwise.
            float range = 0.0f;
            if (isAsleep)
            {
                range = sleepRange;
            }
            else
            {
                range = moderateRange;
            }

            return range;
        }
    }
}
