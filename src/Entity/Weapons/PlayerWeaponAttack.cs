/*
 * Player-side weapon attack asset, created from the editor's asset menu, that stores an ordered
 * array of PlayerWeaponInput entries and hands them out by count and index. InputEntry is a
 * separate serializable record of per-input sequence, hold, release and condition settings, read
 * through properties.
 */
using Elnevel.Input;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "WeaponAttack", menuName = "Entity/Weapon/Weapon Attack (Player)")]
	public class PlayerWeaponAttack : WeaponAttack
	{
		[Header("Sequences")]
		[SerializeField, FormerlySerializedAs("_input")] private PlayerWeaponInput[] input;

		public int SequenceCount { get { return input.Length; } }

		/// <summary>
		/// There is no bounds check, so an index outside 0 to SequenceCount - 1 throws
		/// IndexOutOfRangeException; loop up to SequenceCount.
		/// </summary>
		public PlayerWeaponInput GetInput(int index)
		{
			return input[index];
		}

		/// <summary>
		/// Each property returns the public field of the same name; the fields are public, so Unity
		/// serializes them without SerializeField.
		/// </summary>
		[System.Serializable]
		public class InputEntry
		{
			public WeaponAttackSequence Sequence { get { return sequence; } }
			public int StateIndex { get { return stateIndex; } }
			public InputActivateTypes InputType { get { return inputType; } }
			public AttackReleaseTypes ReleaseType { get { return releaseType; } }
			public bool SingleModeOnly { get { return singleModeOnly; } }
			public bool NoCarry { get { return noCarry; } }
			public int ReleaseStateIndex { get { return releaseStateIndex; } }
			public bool HoldUntilRelease { get { return holdUntilRelease; } }
			public float HoldTimeMin { get { return holdTimeMin; } }
			public float HoldTimeMax { get { return holdTimeMax; } }
			public float HoldTriggerTime { get { return holdTriggerTime; } }

			public InputActivateTypes inputType = InputActivateTypes.Press;
			public bool singleModeOnly = true;
			public WeaponAttackSequence sequence;
			public int stateIndex;

			[Header("Hold")]
			public bool holdUntilRelease;
			public float holdTimeMin;
			public float holdTimeMax;
			[Tooltip("The time when the attack will automatically fire if held.")]
			public float holdTriggerTime;

			[Header("Release")]
			public AttackReleaseTypes releaseType;
			public int releaseStateIndex;

			[Header("Conditions")]
			public bool requirePlaceMode;
			public bool noCarry;
		}
	}
}
