/*
 * Holds level configuration: a cinematic database pairing level names with video clips, a level
 * database of named scenes split into title, main and developer lists, a per-level record with AI
 * and object data dictionaries, and a small level info struct. Only TryGetLevelName carries logic.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

namespace Elnevel.Levels {
    [CreateAssetMenu(fileName = "Level Cinematic Database", menuName = "Levels/Cinematic Database")]
    public class LevelCinematicDatabase : ScriptableObject {
        public LevelCinematicPair[] levelCinematicPairs;
        [System.Serializable]
        public class LevelCinematicPair {
            public string level;
            public VideoClip cinematic;
        }
    }
    public class LevelData {
        public string levelName;
        public string version;
        /// <summary>
        /// Both dictionaries start empty, not null, so entries can be added straight away.
        /// </summary>
        public Dictionary<string, object> aiData = new Dictionary<string, object>();
        public Dictionary<string, object> objData = new Dictionary<string, object>();
    }
    [CreateAssetMenu(fileName = "Level Database", menuName = "Levels/Database")]
    public class LevelDatabase : ScriptableObject {
        public string splashLevel;
        public string titleLevel;
        public string loadingLevel;

        [SerializeField] private string loadTransitionLevel;

        [Header("Title")]
        public string[] titleLevels;
        [Header("Main")]
        public string[] mainLevels;

        [Header("Developer")]
        public bool includeDevLevels;
        public string[] devLevels;
        public string LoadTransitionLevel => loadTransitionLevel;

        /// <summary>
        /// True only when 0 &lt;= index &lt; mainLevels.Length; with three main levels, index 3 or
        /// -1 returns false and sets levelName to an empty string.
        /// </summary>
        public bool TryGetLevelName(int index, out string levelName) {
            if (index >= 0 && mainLevels.Length > 0 && index < mainLevels.Length) {
                levelName = mainLevels[index];
                return true;
            }
            levelName = string.Empty;
            return false;
        }
    }
    public struct LevelInfo {
        public string levelName;
        public string levelId;
        public bool devLevel;
        public LevelInfo(string levelName, string levelId, bool devLevel) {
            this.levelName = levelName;
            this.levelId = levelId;
            this.devLevel = devLevel;
        }
    }
}
