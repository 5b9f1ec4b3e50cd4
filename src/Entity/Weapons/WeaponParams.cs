/*
 * Groups weapon parameters into two serializable blocks. One describes what an attack hits and
 * applies: layers, hit limit, damage, force, effect and contact FX. The other describes effects on
 * the wielder: guard, recoil, camera and crosshair feedback, and a movement-speed modifier
 * interpolated over the attack state.
 */
using System;
using FullSerializer;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [Serializable]
    public class WeaponTargetParams
    {
        [EnumMask]
        public AttackHitFlags hitFlags;

        [EnumMask]
        public AttackTargetHitFlags targetFlags = AttackTargetHitFlags.Enemies;

        /// <summary>
        /// Defaults to hitting both world geometry and hitboxes.
        /// </summary>
        public LayerMask hitLayer = LayerHelper.CreateMask( LayerTypes.World, LayerTypes.Hitbox );

        /// <summary>
        /// The Min attribute makes the inspector clamp this to at least 1.
        /// </summary>
        [Min( 1f )]
        public int hitCountMax = 1;

        public DamageParams damage;

        /// <summary>
        /// The default is an impulse of zero magnitude along forward, so no push is applied until a
        /// magnitude is set.
        /// </summary>
        public PhysicsForceParams force = new PhysicsForceParams( ForceMode.Impulse, 0f, Vector3.forward );

        public Entity.Effects.EntityEffect effect;

        [SerializeField]
        private int contactSoundCountMax = 1;

        [Header( "FX" )]
        [SerializeField]
        private World.SurfaceContactFXTable contactTable;

        public int ContactSoundCountMax => contactSoundCountMax;
        public World.SurfaceContactFXTable ContactTable         => contactTable;
    }

    [Serializable]
    public class WeaponWielderParams
    {
        public AttackRecoilParams Recoil => recoil;
        public WeaponRecoilConfig _Recoil => _recoil;
        public FOVKickConfig      FOVKick => fovKick;
        public ViewBuckConfig     ViewBuck      => viewBuck;
        public PhysicsForceConfig Knockback   => knockback;
        public CrosshairBloomConfig CrosshairBloom => crosshairBloom;

        [SerializeField]
        private float moveSpeedStartMod = 1f;

        [SerializeField]
        private float moveSpeedEndMod = 1f;

        [Header( "Guard" )]
        [SerializeField]
        private bool activateGuard;

        [SerializeField]
        private int guardAngle = 180;

        [SerializeField]
        private float breakTime = 1.5f;

        [SerializeField]
        private Elnevel.Sound.SoundAsset breakSound;

        [SerializeField]
        private AttackRecoilParams recoil;

        [Header( "Effect" )]
        [SerializeField]
        private WeaponRecoilConfig _recoil;

        [SerializeField]
        private FOVKickConfig fovKick;

        [SerializeField]
        private ViewBuckConfig viewBuck;

        [SerializeField]
        private PhysicsForceConfig knockback;

        [SerializeField]
        private CrosshairBloomConfig crosshairBloom;

        /// <summary>
        /// Interpolates from the start to the end modifier over the state's normalized time. With
        /// start 0.5, end 1 and a timer of 0.5, the result is 0.75. Mathf.Lerp clamps the timer to
        /// 0–1.
        /// </summary>
        public float GetMoveSpeedMod( float normalizedStateTimer )
        {
            // When both modifiers are 1 the lerp would also give 1. This branch just skips the
            // interpolation.
            if ( moveSpeedStartMod != 1f || moveSpeedEndMod != 1f )
            {
                return Mathf.Lerp( moveSpeedStartMod, moveSpeedEndMod, normalizedStateTimer );
            }

            return 1f;
        }
    }
}
