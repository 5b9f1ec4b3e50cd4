using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic.Encounters
{
    // This is a set of encounter values to apply to the game state BEFORE
    // the rest of the encounter's logic kicks in.
    public class EncounterLogicSet : MonoBehaviour
    {
        /// <summary>
        /// One encounter value to write into the persistent state for a given level.
        /// </summary>
        [System.Serializable]
        public struct EncounterVariable
        {
            public string encounterId; // this needs to be a unique ID per level obviously
            public string levelId;
            public int encounterValue;

            public bool IsValidEncounter()
            {
                // Empty ids and negative values are skipped; a null id is not empty and passes
                // this check.
                return levelId != "" && encounterId != "" && encounterValue >= 0;
            }
        }

        [SerializeField] bool applyOnStart;
        
        [SerializeField] EncounterVariable[] encounters;

        Saving.PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;

        /// <summary>
        /// Runs in Awake so values are written before EncounterLogicStart reads them in Start.
        /// </summary>
        private void Awake()
        {
            if (applyOnStart)
            {
                Apply();
            }
        }

        public void Apply()
        {
            foreach (EncounterVariable v in encounters)
            {
                if (v.IsValidEncounter())
                {
                    PersistentState.SetLevelEncounterValue(v.levelId, v.encounterId, v.encounterValue);
                }
            }
        }
    }
}
