/*
 * Plain sequence asset: an ordered array of weapon states read by bounds-checked index, with
 * next-state methods that advance a caller-held index. It lacks the chaining settings,
 * GetStateIndex and the ref-only TryGetNextState overload found on WeaponAttackSequence.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "WeaponSequence", menuName = "Entity/Weapon/Sequences/Basic")]
	public class WeaponBasicSequence : WeaponSequence
	{
		[Header("States")]
		[SerializeField]
		private WeaponState[] states = default;


		public override int GetStateCount()
		{
			return states.Length;
		}

		public override WeaponState GetState(int index)
		{
			if (index >= 0 && index <= states.Length - 1)
				return states[index];

			return null;
		}

		public override WeaponState GetNextState(WeaponEntity weapon, ref int index)
		{
			// Increments before reading, so at the last state it returns null and leaves the index
			// one past the end.
			index += 1;
			return GetState(index);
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

		public override bool TryGetNextState(WeaponEntity weapon, bool wasInterrupted, bool hasState, WeaponState currentState, out WeaponState nextState, ref int index)
		{
			// With hasState the index is stepped forward before each lookup, so index 0 yields
			// state 1. Without it the given index is tried once, so 0 yields state 0.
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
