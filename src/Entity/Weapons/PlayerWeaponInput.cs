/*
 * Serializable record that binds one player input to a weapon sequence and state. It also sets
 * which sequence phases the input acts on and which interrupts apply. It carries hold times, an
 * input-strength range and curve, cook times, and conditions such as a required sequence or both
 * hands. All values are read-only through properties. The priority properties fall back to 0 when
 * no sequence or state is assigned. The two Has methods test the stored bit masks.
 */
using Elnevel.Input;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class PlayerWeaponInput
	{
		/// <summary>
		/// Values are single bits (1, 2, 4), so phases combine in one field; Start | End stores 5.
		/// None is 0.
		/// </summary>
		public enum WeaponSequenceUpdateFlags
		{
			None	= 0,
			Start	= 1 << 0,
			Update	= 1 << 1,
			End		= 1 << 2
		}

		public WeaponSequence Sequence { get { return sequence; } }
		public WeaponState State { get { return state; } }
		public WeaponSequenceUpdateFlags SequenceUpdateFlags { get { return sequenceUpdateFlags; } }
		public WeaponInputInterruptFlags InputInterruptFlags { get { return inputInterruptFlags; } }
		public bool SkipWaitForInput { get { return skipWaitForInput; } }
		public bool AllowChaining { get { return allowChaining; } }
		public bool ApplyInputStrength { get { return applyInputStrength; } }
		public bool ShowInputStrengthMeter { get { return showInputStrengthMeter; } }
		public bool CancelInputUntilRelease { get { return cancelInputUntilRelease; } }
		public InputActivateTypes InputType { get { return inputType; } }
		public float HoldTimeMin { get { return holdTimeMin; } }
		public float HoldTimeMax { get { return holdTimeMax; } }
		public float InputStrengthMin { get { return inputStrengthMin; } }
		public float InputStrengthMax { get { return inputStrengthMax; } }
		public AnimationCurve InputStrengthCurve { get { return inputStrengthCurve; } }

		/// <summary>
		/// The reference is tested through its implicit bool conversion, so an unassigned sequence
		/// gives priority 0 instead of a null dereference; StatePriority does the same for state.
		/// </summary>
		public int SequencePriority { get { return sequence ? sequence.Priority : 0; } }
		public int StatePriority { get { return state ? state.Priority : 0; } }

		public bool ApplyCookTime { get { return applyCookTime; } }
		public float CookTimeStart { get { return cookTimeStart; } }
		public float CookTimeEnd { get { return cookTimeEnd; } }

		public WeaponSequence RequireSequence { get { return requireSequence; } }
		public bool InterruptOppositeAction { get { return interruptOppositeAction; } }
		public bool RequireBothHands { get { return requireBothHands; } }
		public bool RequirePlaceMode { get { return requirePlaceMode; } }

		/// <summary>
		/// Defaults to Start only, so a new entry reports the Start phase and nothing else until
		/// edited.
		/// </summary>
		[SerializeField, EnumMask] private WeaponSequenceUpdateFlags sequenceUpdateFlags = WeaponSequenceUpdateFlags.Start;
		[SerializeField, EnumMask] private WeaponInputInterruptFlags inputInterruptFlags;
		[SerializeField] private WeaponSequence sequence;
		[SerializeField] private WeaponState state;
		[SerializeField] private bool skipWaitForInput;
		[SerializeField] private bool allowChaining;
		[SerializeField] private float holdTimeMin;
		[SerializeField] private float holdTimeMax;

		[Header("Input")]
		[SerializeField] private InputActivateTypes inputType = InputActivateTypes.Press;
		[SerializeField] private float inputStrengthMin = 1.0f;
		[SerializeField] private float inputStrengthMax = 1.0f;
		/// <summary>
		/// AnimationCurve.Linear from (0,0) to (1,1) is the identity line, so evaluating the
		/// default curve at t returns t.
		/// </summary>
		[SerializeField] private AnimationCurve inputStrengthCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		[SerializeField] private bool applyInputStrength;
		[SerializeField] private bool showInputStrengthMeter;
		[SerializeField] private bool cancelInputUntilRelease;
		[SerializeField] private bool applyCookTime;
		[SerializeField] private float cookTimeStart;
		[SerializeField] private float cookTimeEnd;

		[Header("Conditions")]
		[SerializeField] private WeaponSequence requireSequence;
		[SerializeField, Tooltip("Allow interruption of alternate fire if primary fire or vice versa.")] private bool interruptOppositeAction;
		[SerializeField] private bool requireBothHands;
		[SerializeField] private bool requirePlaceMode;

		/// <summary>
		/// The parameter shadows the field, so this. selects the stored mask. The test is true if
		/// any bit of the argument is set, not all of them: with Start stored and Start | End (5)
		/// passed, 1 &amp; 5 = 1, giving true. Passing None always gives false.
		/// </summary>
		public bool HasSequenceUpdateFlag(WeaponSequenceUpdateFlags sequenceUpdateFlags)
		{
			return (this.sequenceUpdateFlags & sequenceUpdateFlags) != WeaponSequenceUpdateFlags.None;
		}

		/// <summary>
		/// Uses the same any-bit test as HasSequenceUpdateFlag, applied to the interrupt mask.
		/// </summary>
		public bool HasInputInterruptFlag(WeaponInputInterruptFlags inputInterruptFlags)
		{
			return (this.inputInterruptFlags & inputInterruptFlags) != WeaponInputInterruptFlags.None;
		}
	}
}
