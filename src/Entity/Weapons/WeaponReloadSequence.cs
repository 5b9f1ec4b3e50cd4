/*
 * Reload sequence asset that names the weapon states a reload can pass through: eject, open, feed,
 * close, an optional close-cycle, and a cylinder turn start, turn and end. The weapon decides the
 * order. TryGetNextState passes the current step to WeaponEntity.GetNextReloadState and then looks
 * up the state for the step it returns. An unassigned state reads as null, which marks that step
 * as absent.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "ReloadSequence", menuName = "Entity/Weapon/Sequences/Reload")]
    public class WeaponReloadSequence : WeaponSequence
    {
		[Header( "States" )]
		[SerializeField]
		private WeaponEjectState eject;
		[SerializeField]
		private WeaponState open;
		[SerializeField]
		private WeaponReloadState feed;
		[SerializeField]
		private WeaponState close;
		[SerializeField]
		private WeaponState closeCycle;
		
		[Header( "Cylinder" )]
		[SerializeField]
		private WeaponState turnStart;
		[SerializeField]
		private WeaponState turn;
		[SerializeField]
		private WeaponState turnEnd;
		
		[Header( "Ammo" )]
        [SerializeField]
	    private int ammoCountMin = 1;

		/// <summary>
		/// Eject and close-cycle are optional steps, judged present only by whether their state
		/// asset is assigned.
		/// </summary>
		public bool CanEject => eject != null;
		public bool CanCycle => closeCycle != null;
		public int AmmoCountMin => ammoCountMin;
		/// <summary>
		/// Read from the feed state, so it needs feed to be assigned.
		/// </summary>
		public int AmmoFeedCount => feed.AmmoFeedCount;

		public override int GetStateCount()
		{
			return (int)WeaponReloadStates.NumStates;
		}

		public bool HasState( WeaponReloadStates stateType )
		{
			if( GetState( stateType ) )
			{
				return true;
			}
			return false;
		}

		public WeaponState GetState( WeaponReloadStates state )
		{
			return GetState( (int)state );
		}

		/// <summary>
		/// Any index outside the named states, including NumStates, falls back to the feed state.
		/// </summary>
		public override WeaponState GetState( int index )
		{
			WeaponReloadStates state = (WeaponReloadStates)index;
			return state switch
			{
				WeaponReloadStates.Eject => eject,
				WeaponReloadStates.Open => open,
				WeaponReloadStates.Feed => feed,
				WeaponReloadStates.Close => close,
				WeaponReloadStates.CloseCycle => closeCycle,
				WeaponReloadStates.TurnStart => turnStart,
				WeaponReloadStates.Turn => turn,
				WeaponReloadStates.TurnEnd => turnEnd,
				_ => feed 
			};
		}

		public bool TryGetState( WeaponReloadStates stateType, out WeaponState state )
		{
			state = GetState( (int)stateType );
			if( state != null )
			{
				return true;
			}
			return false;
		}

		public bool TryGetState<T>( WeaponReloadStates stateType, out T state ) where T : WeaponState
		{
			WeaponState weaponState = GetState( (int)stateType );
			if( weaponState != null )
			{
				var castWeaponState = weaponState as T;
				if( castWeaponState != null )
				{
					state = castWeaponState;
					return true;
				}
			}
			state = null;
			return false;
		}

		public override bool TryGetState( int index, out WeaponState state )
		{
			WeaponReloadStates stateType = (WeaponReloadStates)index;
			return TryGetState( stateType, out state );
		}

		public override bool TryGetNextState( WeaponEntity weapon, bool wasInterrupted, bool hasState, WeaponState currentState, out WeaponState nextState, ref int index )
		{
			// An index of -1, or no current state, resets the step to 0 before the weapon is asked
			// for the next one.
			if( index == -1 || !hasState )
			{
				index = 0;
			}
            
			WeaponReloadStates state = (WeaponReloadStates)index;
			WeaponReloadStates nextStateType = weapon.GetNextReloadState( this, state );
			// A returned step of 0 ends the sequence. Otherwise index moves to that step, and if
			// that step's state is unassigned the call returns false even though index has already
			// moved.
			if( nextStateType != 0 )
			{
				index = (int)nextStateType;
				nextState = GetState( index );
				return nextState != null;
			}
            
			nextState = null;
			return false;
		}
    }
}
