/*
 * Abstract base for weapon sequence assets. It holds settings shared by all sequences (update
 * frame, priority, speed and movement modifiers, animation, crosshair, grip, end draw state and
 * redraw) and defines the virtual calls used to walk a sequence's states by integer index. The
 * base versions describe a sequence with no states: counts are 0, and lookups give null or false.
 * The next-state calls either advance or reset the index without producing a state.
 */
using Elnevel.Entity.Actors;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    public abstract class WeaponSequence : ScriptableObject
    {
        [SerializeField]
        private UpdateFrameTypes updateType = UpdateFrameTypes.Update;
        [SerializeField]
        private int priority;
        
        [SerializeField]
        private float speedModifier = 1f;
        [SerializeField]
        [Min( 0f )]
        private float moveSpeedMod = 1f;
        
        [Header( "Animation" )]
        [SerializeField]
        private bool playAnimation = true;
        [SerializeField]
        private bool animationEventControlled;
        [SerializeField]
        private bool blendAnimation;
        [SerializeField]
        private int animationIndex;
        
        [Header( "Crosshair" )]
        [SerializeField]
        private bool showCrosshair;
        [SerializeField]
        private HandGripTypes gripType;

        [SerializeField]
	    private WeaponDrawStates endDrawState;
	    [Header( "Ammo" )]
	    [SerializeField]
	    private bool requireRedraw;

        public UpdateFrameTypes UpdateType => updateType;
        public int Priority => priority;
        public bool PlayAnimation => playAnimation;
        public bool AnimationEventControlled => animationEventControlled;
        public bool BlendAnimation => blendAnimation;
        public bool RequireRedraw => requireRedraw;
        public bool ShowCrosshair => showCrosshair;
        public int AnimationIndex => animationIndex;
        public float SpeedModifier => speedModifier;
        public float MoveSpeedMod => moveSpeedMod;

        public HandGripTypes GripType => gripType;
	    public WeaponDrawStates EndDrawState => endDrawState;

	    public virtual int GetStateCount()
	    {
		    return 0;
	    }

		public virtual int GetStateIndex( WeaponState state )
	    {
		    return -1;
	    }

	    public virtual WeaponState GetState( int index )
	    {
		    return null;
	    }

	    /// <summary>
	    /// Advances the caller's index by one and returns null. TryGetNextState(ref int, out) does
	    /// the same but reports false.
	    /// </summary>
	    public virtual WeaponState GetNextState( WeaponEntity weapon, ref int index )
        {
	        index++;
	        return null;
        }
        
	    public virtual bool TryGetState( int index, out WeaponState state )
		{
			state = null;
			return false;
		}

		public virtual bool TryGetNextState( ref int index, out WeaponState nextState )
		{
			nextState = null;
			index++;
			return false;
		}

	    /// <summary>
	    /// This base overload resets index to 0 rather than advancing it. WeaponReloadSequence
	    /// overrides it so the weapon picks the next step.
	    /// </summary>
	    public virtual bool TryGetNextState( WeaponEntity weapon, bool wasInterrupted, bool hasState, WeaponState currentState, out WeaponState nextState, ref int index )
	    {
		    nextState = null;
		    index = 0;
		    return false;
	    }
    }
}
