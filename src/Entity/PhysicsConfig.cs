/*
 * Component config for physics behaviour. It holds a surface contact FX table, collision dampening
 * and a horizontal-force switch, decal options, water settings, impact settings and impact and
 * slide sounds. Impact settings cover velocity and angular dampening, damage dealt, self-damage
 * with a separate AI value, and ignition. Some values are public fields and others are private
 * serialized fields behind read-only properties.
 */
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Physics", menuName = "Entity/Components/Physics")]
    public class PhysicsConfig : EntityComponentConfig
    {
        [SerializeField]
        private SurfaceContactFXTable contactTable;

        public SurfaceContactFXTable ContactTable => contactTable;

        public float collisionVelocityDampening;
        public bool horizontalForceOnly;

        [System.Serializable]
        public class Decals
        {
            public bool enabled;
            public GameObject decalPrefab;
            public bool onlyUp;
            /// <summary>
            /// The initializer makes a freshly created Decals instance require a thrown object;
            /// serialized data replaces this value.
            /// </summary>
            public bool requireThrown = true;
        }
        public Decals decals;

        public WaterPhysicsConfig water;

        #region Impact
        [Header("Impact")]
        [SerializeField]
        private float impactVelocityDampening;

        [SerializeField]
        private float impactAngularVelocityDampening;

        [SerializeField]
        private DamageConfig impactDamage;
        
        [SerializeField]
        private int impactSelfDamage;

        /// <summary>
        /// Kept apart from impactSelfDamage so the two self-damage amounts can be set
        /// independently.
        /// </summary>
        [SerializeField]
        private int impactSelfDamageAI;

        [SerializeField]
        private bool igniteOnImpact;

        public DamageConfig ImpactDamage => impactDamage;
        public int ImpactSelfDamage => impactSelfDamage;
        public int ImpactSelfDamageAI => impactSelfDamageAI;
        public bool IgniteOnImpact => igniteOnImpact;

        public float ImpactVelocityDampening => impactVelocityDampening;
        public float ImpactAngularVelocityDampening => impactAngularVelocityDampening;

        #endregion

        [Header("Sounds")]
        public SoundAsset impactSound;
        public SoundAsset slideSound;
    }
}
