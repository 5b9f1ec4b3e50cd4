/*
 * Stores integer encounter values keyed first by level id and then by encounter id, both
 * lowercased on write and lookup, and converts the nested dictionary to and from a serializable
 * StateData for saving. SaveData flattens it into parallel arrays; LoadData replaces the whole
 * contents from such data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Saving
{
    [System.Serializable]
    public class EncounterDict
    {
        Dictionary<string, Dictionary<string, int>> encounterDict = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// levels[i] names the level whose encounter values are encounters[i]; both arrays have
        /// Count entries.
        /// </summary>
        [System.Serializable]
        private struct StateData
        {
            public string[] levels;
            public Dictionary<string, int>[] encounters;
        }

        public int Count => encounterDict.Count;

        public object SaveData()
        {
            var data = new StateData();
            data.levels = new string[Count];
            data.encounters = new Dictionary<string, int>[Count];

            int i = 0;
            if (Count > 0)
            {
                foreach (var enc in encounterDict)
                {
                    data.levels[i] = enc.Key;
                    data.encounters[i] = enc.Value;
                    i++;
                }
            }

            return data;
        }

        /// <summary>
        /// Clears first, so null input leaves the dictionary empty. Any other value must be a
        /// StateData or the cast throws, and a repeated level id makes Add throw.
        /// </summary>
        public void LoadData(object dataIn)
        {
            encounterDict.Clear();

            if (dataIn == null)
            {
                return;
            }

            var load = (StateData)dataIn;

            if (load.levels != null)
            {
                int count = load.levels.Length;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        encounterDict.Add(load.levels[i], load.encounters[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Lowercasing makes "Forest" and "forest" one key; an existing value is overwritten and a
        /// missing level gets a new inner dictionary. A null id throws at ToLower.
        /// </summary>
        public void SetLevelEncounter(string levelId, string encounterId, int encounterValue)
        {
            levelId = levelId.ToLower();
            encounterId = encounterId.ToLower();
            
            if (encounterDict.ContainsKey(levelId))
            {
                Dictionary<string, int> encounters = encounterDict[levelId];
                if (encounters.ContainsKey(encounterId))
                {
                    encounters[encounterId] = encounterValue;
                }
                else
                {
                    encounters.Add(encounterId, encounterValue);
                }
            }
            else
            {
                Dictionary<string, int> dic = new Dictionary<string, int>();
                dic.Add(encounterId, encounterValue);
                encounterDict.Add(levelId, dic);
            }
        }

        /// <summary>
        /// Example: after SetLevelEncounter("Forest", "Boss", 2), looking up ("FOREST", "boss")
        /// returns true with 2. A null levelId, or a missing level or encounter, returns false with
        /// 0.
        /// </summary>
        public bool TryGetLevelEncounter(string levelId, string encounterId, out int encounterValue)
        {
            if (levelId == null)
            {
                encounterValue = 0; // NOTE: assume to be 0 because it is still an encounter
                return false;
            }
            
            levelId = levelId.ToLower();
            encounterId = encounterId.ToLower();
            
            encounterValue = 0;
            if (encounterDict.ContainsKey(levelId) && encounterDict[levelId].ContainsKey(encounterId))
            {
                encounterValue = encounterDict[levelId][encounterId];
                return true;
            }

            return false;
        }

        public void Clear()
        {
            encounterDict.Clear();
        }
    }
}
