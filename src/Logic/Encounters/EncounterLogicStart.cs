using Elnevel.Entity;
using Elnevel.Saving;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic.Encounters
{
    public class EncounterLogicStart : MonoBehaviour
    {
        [Header("Conditions")]
        [SerializeField] string encounterId;
        [SerializeField] bool spawnEncounterAsDefault;
        [SerializeField] LogicCondition condition;

        [Header("Encounter - Components")] 
        [SerializeField] EntitySpawnGroup spawnGroup;
        [SerializeField] EntitySpawn[] entitySpawns;
        [SerializeField] LogicTrigger[] triggers;
        
        [Header("Encounter - Events")] 
        [SerializeField] UnityEvent OnEncounterActive;
        [SerializeField] UnityEvent OnEncounterInactive;

        PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;

        private void Start()
        {
            Evaluate();
        }

        // called by encounter set controller to conditionally disable encounter
        public void Evaluate()
        {
            // Encounter active?
            if (GetResult())
            {
                SetEncounterActive(true);
            }
            else
            {
                SetEncounterActive(false);
            }
        }

        /// <summary>
        /// A stored value above zero enables the encounter, and when no value is stored
        /// spawnEncounterAsDefault decides; a condition, when set, must also pass.
        /// </summary>
        public bool GetResult()
        {
            // Encounter active?
            bool result = false;
            
            if (PersistentState.TryGetLevelEncounterValue(encounterId, out int value))
            {
                result = value > 0;
            }
            else
            {
                result = spawnEncounterAsDefault;
            }

            if (condition)
            {
                return result && condition.GetResult();
            }
            
            return result;
        }

        /// <summary>
        /// Every referenced spawn and trigger must be assigned, otherwise this throws.
        /// </summary>
        void SetEncounterActive(bool active)
        {
            if (active)
            {
                spawnGroup.gameObject.SetActive(true);
                for (int i = 0; i < entitySpawns.Length; i++)
                {
                    entitySpawns[i].gameObject.SetActive(true);
                }
                OnEncounterActive.Invoke();
            }
            else
            {
                spawnGroup.DisableSpawn();
                for (int i = 0; i < entitySpawns.Length; i++)
                {
                    entitySpawns[i].DisableSpawn();
                }
                OnEncounterInactive.Invoke();
            }

            // NOTE: We need to disable all encounter tied events during our encounter evaluation (i.e. not via logic) because
            // we set an encounter to being disabled by default, yet the SetTriggerable function invokes the Enter and Exit events that
            // we don't want to play
            for (int i = 0; i < triggers.Length; i++)
            {
                triggers[i].SetTriggerable(active, false);

                // mark as not updateable from Start()
                // Make sure to update the encounter logic BEFORE setting it to not be updatable because otherwise
                // if you go INSIDE the trigger and CRASH, while youre still inside the trigger when you load up, the trigger gets usable
                // and invokes a new encounter call
                triggers[i].ModifiedByEncounter = true;
            }
        }
    }
}
