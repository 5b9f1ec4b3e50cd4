/*
 * Decides whether a detection counts as a territory betrayal. The sense flags must contain every
 * bit of territoryFlags, and both the sense level and the sight level must reach their configured
 * minimums, compared by enum order.
 */
using UnityEngine;

namespace Elnevel.AI {
	[CreateAssetMenu(fileName = "AIBetrayalSenseConfig", menuName = "Entity/AI/Sense/BetrayalSense")]
	public class AIBetrayalSenseConfig : ScriptableObject {
		[SerializeField] private AIDetectSenseFlags territoryFlags = AIDetectSenseFlags.LOS;
		[SerializeField] private AIDetectLevel territoryMinSenseLevel = AIDetectLevel.Moderate;
		[SerializeField] private AIDetectLevel territoryMinSightLevel;

		public bool IsTerritoryBetrayal(AIDetectSenseFlags flags, AIDetectLevel level, AIDetectLevel sightLevel) {
			if ((flags & territoryFlags) != territoryFlags) {
				return false;
			}
			if (level < territoryMinSenseLevel) {
				return false;
			}
			if (sightLevel < territoryMinSightLevel) {
				return false;
			}
			return true;
		}
	}
}
