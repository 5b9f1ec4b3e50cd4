/*
 * Holds an AI's interaction settings: whether it may interact, its door config and its touch
 * reach. TouchRangeSqr squares the range so it can be compared with squared distances (5.5 gives
 * 30.25), and touchAngle is limited to 0–360.
 */
using UnityEngine;

namespace Elnevel.AI {
	[CreateAssetMenu(fileName = "AIInteract", menuName = "Configs/AI/Interact", order = 40)]
	public class AIInteractConfig : ScriptableObject {
		[Header("Objects")]
		[SerializeField] private AIDoorConfig doors;
		[SerializeField] private bool canInteract = true;
		[SerializeField] private float touchRange = 5.5f;
		[SerializeField, Range(0f, 360f)] private float touchAngle = 180f;

		public bool CanInteract => canInteract;
		public float TouchRangeSqr => touchRange * touchRange;
		public float TouchAngle => touchAngle;
		public AIDoorConfig Doors => doors;
	}
}
