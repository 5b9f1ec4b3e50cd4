/*
 * Holds save-wide data: a difficulty, the current level and the names of levels that have data.
 * HasLevelDataID checks a name against that list.
 */
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;
using FullSerializer;

namespace Elnevel.Saving
{
	[fsObject("v1")]
	public class SaveData
	{
		public int difficulty;
		public string level;
		public string[] levels;

		public bool HasLevelDataID(string levelName)
        {
			if (levels.Length > 0)
			{
				for (int i = 0; i < levels.Length; i++)
				{
					// The match is ordinal and case-insensitive, so "Level1" matches "LEVEL1".
					if (string.Equals(levels[i], levelName, System.StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}

			return false;
		}
    }
}
