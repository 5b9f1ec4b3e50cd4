using UnityEngine;

namespace Elnevel.AI {
	[CreateAssetMenu(fileName = "AIHearingRange", menuName = "Entity/AI/Sense/Hear Config")]
	public class AIHearingConfig : ScriptableObject {
		[Header("Thresholds")]
		[SerializeField] private bool limitTypes = false;
		[SerializeField] private AISoundType minSoundType;

		[Header("Range")]
		[SerializeField] private float minorRange = 8f;
		[SerializeField] private float moderateRange = 12f;
		[SerializeField] private float majorRange = 18f;
		[SerializeField] private float maxRange = 25f;
		[SerializeField] private AISoundType maxSoundType = AISoundType.Max;

		public AISoundType MinSoundType => minSoundType;
		public AISoundType MaxSoundType => maxSoundType;

		public float GetHearingRange(AISoundType soundType) {
			switch (soundType) {
				case AISoundType.None:
					return 0f;

				case AISoundType.Minor:
					return minorRange;

				case AISoundType.Moderate:
					return moderateRange;

				case AISoundType.Major:
					return majorRange;

				case AISoundType.Combat:
					return maxRange;

				case AISoundType.Max:
					return maxRange;

				default:
					return 0f;
			}
		}

		/// <summary>
		/// The index follows the AISoundType order used above, from None at 0 to Max at 5.
		/// </summary>
		private float GetHearingRange(int index) {
			switch (index) {
				case 0:
					return 0f;

				case 1:
					return minorRange;

				case 2:
					return moderateRange;

				case 3:
					return majorRange;

				case 4:
					return maxRange;

				case 5:
					return maxRange;

				default:
					return 0f;
			}
		}

		/// <summary>
		/// Walks the ranges from minor up to major and maxRange. soundLevel ends at one below the
		/// first (smallest) band whose scaled range contains the distance. Example: with rangeMod.x
		/// = 1 and distance 10, minor (8) fails and moderate (12) holds it, so soundLevel becomes 1,
		/// giving levelMax - 1. At distance 5, minor holds it and the result is levelMax.
		/// </summary>
		public int CalculateSoundLevel(int levelMin, int levelMax, float distance, float height, Vector2 rangeMod) {
			// This starting value is kept when every range is exceeded, so the result clamps to
			// levelMin. height and only rangeMod.x are used.
			int soundLevel = (levelMax - levelMin);
			int index = 1;

			float result = maxRange;
			int range = 4;
			while (index <= range) {
				// Past the unscaled maxRange the loop stops at once, whatever rangeMod is.
				if (distance <= maxRange) {
					result = GetHearingRange(index) * rangeMod.x;
					if (distance <= result) {
						soundLevel = (index - 1);
						break;
					}
				}
				else {
					break;
				}
				++index;
			}

			return Mathf.Clamp((levelMax - soundLevel), levelMin, levelMax);
		}

		public bool IsWithinTypeLimit(AISoundType soundType) {
			if (!limitTypes) {
				return true;
			}
			// The bounds are inclusive and compare enum order.
			return soundType >= minSoundType && soundType <= maxSoundType;
		}
	}
}
