/*
 * Asset describing one step of a weapon sequence: timing, interrupt rules and priority, ammo cost
 * and chamber changes, effects on the wielder, animation, visual effects and sound. Most members
 * only expose serialized data. Duration prefers the animation clip length, CanInterrupt combines
 * interrupt flags with priority, and GetMoveSpeedMod blends the wielder's move speed across the
 * state's normalized time. Nested ChamberEvent and RendererEvent entries hold per-chamber and
 * per-renderer changes.
 */
using Elnevel.Cameras;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Items;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponState", menuName = "Entity/Weapon/States/Basic")]
    public class WeaponState : ScriptableObject
    {
	    [SerializeField]
	    private HandGripTypes gripType;
        /// <summary>
        /// EnumMask lets the inspector set several interrupt kinds at once, and CanInterrupt tests
        /// against this mask.
        /// </summary>
        [EnumMask]
        [SerializeField]
        private WeaponInterruptFlags interruptible;
        [SerializeField]
        private int priority;
        [SerializeField]
        private float delay;

        [SerializeField]
        private float duration = 1f;
        [SerializeField]
        private float speedModifier = 1f;
        [SerializeField]
        private int frameCount = 1;
        [SerializeField]
        private float frameTime;
        [SerializeField]
        private bool waitForInput;
        [SerializeField]
        private bool allowRelease;
        [SerializeField]
        private WeaponStateCompleteFlags completeFlags;
        [EnumMask]
        [SerializeField]
        private WeaponAmmoUpdateFlags ammoUpdateFlags = WeaponAmmoUpdateFlags.LoadedAmmo;

        [Header( "Ammo" )]
        [SerializeField]
        private InventoryItemConfig ammoType;
        [SerializeField]
        private int ammoCost;
        [SerializeField]
        private WeaponEventTriggerTypes ammoCostTrigger;
        [SerializeField]
        private ChamberEvent[] chambers;

        [Header( "Wielder" )]
        [SerializeField]
        private bool setMoveSpeed = false;
		[SerializeField]
		private float moveSpeedStart = 1f;
		[SerializeField]
		private float moveSpeedEnd = 1f;
		[SerializeField]
		private float turnSpeedStart = 1f;
		[SerializeField]
		private float turnSpeedEnd = 1f;
		[SerializeField]
		private EntityEffect wielderEffect;
		[SerializeField]
		private WeaponRecoilConfig recoil;
		[SerializeField]
		private PhysicsForceConfig knockback;

		[Header( "Animation" )]
		[SerializeField]
		private bool isADS;
		[SerializeField]
		private bool playAnimation = false;
		[SerializeField]
		private AnimationClip animationClip;
		[SerializeField]
		private int animationIndex = 0;
		[SerializeField]
		private bool waitForAnimationEvents = false;
		[SerializeField]
		private float animationSpeed = 1f;
		
		[Header( "FX" )]
		[SerializeField]
		private EntityModelFX[] fx;
		[SerializeField]
		private LightSourceEvent[] lightSourceEvents;
		[SerializeField]
		private FOVKickConfig fovKick;
		[SerializeField]
		private ViewBuckConfig viewBuck;
		[SerializeField]
		private CrosshairBloomConfig crosshairBloom;
		[SerializeField]
		private ScreenFlashConfig screenFlash;
		[SerializeField]
		private RendererEvent[] rendererEvents;

		[Header( "SFX" )]
	    [SerializeField]
	    private SoundAsset soundAsset;
	    [SerializeField]
	    private int soundSourceIndex;
	    [SerializeField]
	    private bool playSoundOnOwner;
	    [SerializeField]
	    private bool stopSound;
		
	    /// <summary>
	    /// Returns the Unity asset name, so renaming the asset changes it.
	    /// </summary>
	    public string Name => name;
	    public bool PlayAnimation => playAnimation;
	    public bool WaitForAnimEvents => waitForAnimationEvents;
	    public bool IsADSState => isADS;
	    public bool AllowRelease => allowRelease;
	    public bool WaitForInput => waitForInput;
	    public bool SetMoveSpeed => setMoveSpeed;
	    public HandGripTypes GripType => gripType;
	    public WeaponInterruptFlags Interruptible => interruptible;
	    public WeaponAmmoUpdateFlags AmmoUpdateFlags => ammoUpdateFlags;
	    public int Priority => priority;
	    public float Delay => delay;

	    /// <summary>
	    /// An assigned animation clip overrides the configured duration. For example, a 0.8 s clip
	    /// makes Duration 0.8 whatever duration holds.
	    /// </summary>
	    public float Duration
	    {
		    get
		    {
			    if( !animationClip )
			    {
				    return duration;
			    }
			    return animationClip.length;
		    }
	    }

	    public float SpeedModifier => speedModifier;
	    public int FrameCount => frameCount;
	    public float FrameTime => frameTime;
	    public int AmmoCost => ammoCost;
	    public WeaponEventTriggerTypes AmmoCostTrigger => ammoCostTrigger;
	    public int SoundSourceIndex => soundSourceIndex;
	    public InventoryItemConfig AmmoType => ammoType;
	    public EntityEffect WielderEffect => wielderEffect;
	    public WeaponRecoilConfig Recoil => recoil;
	    public PhysicsForceConfig Knockback => knockback;
	    public ChamberEvent[] ChamberEvents => chambers;
	    public EntityModelFX[] FX => fx;
	    public LightSourceEvent[] LightSourceEvents => lightSourceEvents;
	    public FOVKickConfig FOVKick => fovKick;
	    public ViewBuckConfig ViewBuck => viewBuck;
	    public CrosshairBloomConfig CrosshairBloom => crosshairBloom;
	    public ScreenFlashConfig ScreenFlash => screenFlash;
	    public RendererEvent[] RendererEvents => rendererEvents;
	    public SoundAsset SoundAsset => soundAsset;
	    public bool PlaySoundOnOwner => playSoundOnOwner;
	    public bool StopSound => stopSound;
	    public WeaponStateCompleteFlags CompleteFlags => completeFlags;

	    /// <summary>
	    /// True only if the state has at least one interrupt flag set and shares a flag with
	    /// interruptFlags. For example, a mask with bits 0 and 2 passes against bit 2 but fails
	    /// against bit 1.
	    /// </summary>
	    public bool CanInterrupt( WeaponInterruptFlags interruptFlags )
	    {
		    return interruptible != 0 && ( interruptible & interruptFlags ) != 0;
	    }

		/// <summary>
		/// Also requires this state's priority to be at least the given one. Priority 2 against 2
		/// passes; against 3 it fails.
		/// </summary>
		public bool CanInterrupt( WeaponInterruptFlags interruptFlags, int priority )
		{
			return CanInterrupt( interruptFlags ) && !( this.priority < priority );
		}

		/// <summary>
		/// Returns 1 when the state does not set move speed. Otherwise it lerps from start to end
		/// by the normalized timer, which Mathf.Lerp clamps to 0..1; start 1 and end 0.5 at 0.5
		/// gives 0.75. Equal start and end skip the lerp.
		/// </summary>
		public float GetMoveSpeedMod( float normalizedStateTimer )
		{
			if( setMoveSpeed )
			{
				if( moveSpeedStart != moveSpeedEnd )
				{
					return Mathf.Lerp( moveSpeedStart, moveSpeedEnd, normalizedStateTimer );
				}
				return moveSpeedStart;
			}
			return 1f;
		}

		/// <summary>
		/// Only a value equal to Complete returns true. Any other value, including one holding
		/// Complete together with other bits, returns false.
		/// </summary>
		public bool ShouldCompleteSequence()
		{
			if( completeFlags == WeaponStateCompleteFlags.Complete )
			{
				return true;
			}
			return false;
		}
	    
	    [System.Serializable]
	    public class ChamberEvent
	    {
		    public int chamberIndex;
		    public int chamberCount = 1;
			public WeaponChamberStates targetState = WeaponChamberStates.Casing;
		}

		[System.Serializable]
		public class RendererEvent
		{
			public bool applyAll;
			public int subRendererIndex;
			public bool show;
			public bool emission;
			public float brightness;
			public int materialIndex = -1;
		}
    }
}
