/*
 * Groups task configuration assets by category and flattens them into one array.
 * GetTaskConfigurations sizes the result to the sum of the six group lengths. It then copies
 * motion, patrol, search, attack, sleep and wander entries in that fixed order, so each group
 * occupies a contiguous block right after the previous one.
 */
using UnityEngine;

//Purpose of this database is to have getters for each group of AI State configuration
namespace Elnevel.AI.Tasks
{
    //Database made to contain ScriptableObject State Task configuration files for cloned modules
    [CreateAssetMenu(fileName = "AITaskDatabase", menuName = "AI/Tasks/Task Database")]
    public class AITaskDatabase : ScriptableObject
    {
        [Header("Motion")]
        [SerializeField] private AIMoveConfig[]   motion;
        [Header("Patrol")]
        [SerializeField] private AIPatrolConfig[] patrol;
        [Header("Search")]
        [SerializeField] private AISearchTaskConfig[] search;
        [Header("Attack")]
        [SerializeField] private AIAttackTaskConfig[] attack;
        [Header("Sleep")]
        [SerializeField] private AISleepConfig[] sleep;
        [Header("Wander")]
        [SerializeField] private AIWanderConfig[] wander;

        public AITaskConfig[] GetTaskConfigurations()
        {
            // Sizing to the exact total means every slot gets filled; with no configs at all the
            // result is an empty array, not null.
            AITaskConfig[] tasks = new AITaskConfig[motion.Length + patrol.Length + search.Length
                                                    + attack.Length + sleep.Length + wander.Length];

            // Write cursor shared by all six loops that continues from where the previous group
            // stopped; for example, 2 motion and 1 patrol configs put patrol at index 2 and the
            // first search config at index 3.
            int prevIncrease = 0;
            
            //Motion
            if (motion.Length != 0)
            {
                for (int i = 0; i < motion.Length; i++)
                {
                    tasks[prevIncrease] = motion[i];
                    prevIncrease++;
                }
            }

            //Patrol
            if (patrol.Length != 0)
            {
                for (int i = 0; i < patrol.Length; i++)
                {
                    tasks[prevIncrease] = patrol[i];
                    prevIncrease++;
                }
            }

            //Search
            if (search.Length != 0)
            {
                for (int i = 0; i < search.Length; i++)
                {
                    tasks[prevIncrease] = search[i];
                    prevIncrease++;
                }
            }

            //Attack
            if (attack.Length != 0)
            {
                for (int i = 0; i < attack.Length; i++)
                {
                    tasks[prevIncrease] = attack[i];
                    prevIncrease++;
                }
            }

            //Sleep
            if (sleep.Length != 0)
            {
                for (int i = 0; i < sleep.Length; i++)
                {
                    tasks[prevIncrease] = sleep[i];
                    prevIncrease++;
                }
            }
            
            //Wander
            if (wander.Length != 0)
            {
                for (int i = 0; i < wander.Length; i++)
                {
                    tasks[prevIncrease] = wander[i];
                    prevIncrease++;
                }
            }

            // Entries keep their inspector order within each group, and duplicates are not
            // removed, so an asset listed twice appears twice.
            return tasks;
        }
    }
}
