/*
 * Sequence asset holding an ordered array of weapon states plus chaining settings: a chainable
 * flag, a chain time and a follow-up sequence. States are read by index with bounds checks that
 * give null or false outside 0..Length-1. The next-state methods advance an index passed by
 * reference, so the caller keeps the position between calls.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "AttackSequence", menuName = "Entity/Weapon/Sequences/Attack")]
	public class WeaponAttackSequence : WeaponSequence
	{
		[Header("Chaining")]
		[SerializeField]
		private bool chainable = default;
		[SerializeField]
		private float chainTime = default;
		[SerializeField]
		private WeaponSequence chainSequence = default;

		[Header("States")]
		[SerializeField]
		private WeaponState[] states = default;

		public bool Chainable => chainable;
		public float ChainTime => chainTime;
		public WeaponSequence ChainSequence => chainSequence;

		public override int GetStateCount()
		{
			return states.Length;
		}

		public override WeaponState GetState(int index)
		{
			// index <= Length-1 is the same as index < Length; an empty array rejects every index.
			if (index >= 0 && index <= states.Length - 1)
				return states[index];

			return null;
		}

		public override int GetStateIndex(WeaponState state)
		{
			// Linear scan returning the first index whose state equals the argument, or -1 when
			// none does.
			int i, j = GetStateCount();
			for (i = 0; i < j; i++)
				if (TryGetState(i, out WeaponState index) && state == index)
					return i;

			return -1;
		}

		public override bool TryGetState(int index, out WeaponState state)
		{
			if (index >= 0 && index <= states.Length - 1)
			{
				state = states[index];
				return true;
			}

			state = null;
			return false;
		}

		public override WeaponState GetNextState(WeaponEntity weapon, ref int index)
		{
			// Increments before reading, so passing 2 returns state 3; past the end it returns
			// null and the index stays advanced.
			index += 1;
			return GetState(index);
		}

		/// <summary>
		/// Tests the current index before incrementing, so passing 0 returns state 0. A negative
		/// index fails TryGetState and is stepped up until it reaches 0; an index at or past the
		/// count returns false at once.
		/// </summary>
		public override bool TryGetNextState(ref int index, out WeaponState nextState)
		{
			int count = GetStateCount();

			while (index < count)
			{
				if (TryGetState(index, out nextState))
					return true;

				index += 1;
			}


			nextState = null;
			return false;
		}

		public override bool TryGetNextState(WeaponEntity weapon, bool wasInterrupted, bool hasState, WeaponState currentState, out WeaponState nextState, ref int index)
		{
			// With a current state the index moves forward before each lookup. In a 3-state array,
			// index 1 returns state 2 with index 2. Index 2 moves to 3, fails and exits with false
			// and index 3. Without a current state the given index is tried once.
			if (hasState)
			{
				int count = GetStateCount();

				while (index < count)
				{
					index += 1;

					if (TryGetState(index, out nextState))
						return true;
				}
			}
			else if (TryGetState(index, out nextState))
				return true;

			nextState = null;
			return false;
		}
	}
}
