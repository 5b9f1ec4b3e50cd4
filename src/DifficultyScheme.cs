/*
 * Picks a difficulty preset asset by using a level enum's integer value as an index into the
 * presets array.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "DifficultyScheme", menuName = "Game/Difficulty/Difficulty Scheme")]
    public class DifficultyScheme : ScriptableObject
    {
        [SerializeField] private DifficultyPreset[] presets;

        public DifficultyPreset GetPreset(DifficultyLevels level)
        {
            int i = (int)level;

            // Negative or too-large level values return presets[0]. An empty array makes that
            // fallback throw an IndexOutOfRangeException.
            if (i >= 0 && i <= presets.Length - 1)
            {
                return presets[i];
            }
            return presets[0];
        }
    }
}
