/*
 * Inspector asset for a fire source entity. It sets which targets the fire hits, whether it
 * spreads and through which layers, touch modes and stim tags, and its health, douse and death
 * behavior. It also holds decay settings, FX and the ignite sound. Most fields are serialized
 * privately and exposed read-only, while some are public fields that other code can read and write
 * directly.
 */
using UnityEngine;
using Elnevel.World;
using Elnevel.Sound;
using Elnevel.VFX;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "FireSourceConfig", menuName = "Configs/World/Fire/Fire Source", order = 40)]
    public class FireSourceConfig : EntityConfig
    {
        /// <summary>
        /// Defaults to enemies only.
        /// </summary>
        [SerializeField]
        [EnumMask]
        AttackTargetHitFlags targetFlags = AttackTargetHitFlags.Enemies;

        [SerializeField]
        bool canSpread;

        [SerializeField]
        LayerMask spreadLayer;

        [SerializeField]
        [EnumMask]
        FlammableTouchFlags touchFlags = FlammableTouchFlags.Contact;

        [SerializeField]
        float spreadContactTime = 0.75f;

        [SerializeField]
        EntityStimTag[] spreadStimTags = new EntityStimTag[] { };

        [SerializeField]
        EntityStimTag[] blockerStimTags = new EntityStimTag[] { };

        /// <summary>
        /// Public fields like this one can be changed at runtime by any holder of the asset, unlike
        /// the read-only properties.
        /// </summary>
        public int healthMax = 50;

        public bool destroyOnDouse;

        [SerializeField]
        bool canDie;

        [Header("Decay")]
        public int decayAmount;
        public float decayRate;

        [Header("FX")]
        public AnimationCurve fxCurve = AnimationCurve.Linear(0f, 1f, 0f, 0f);
        [SerializeField]
        SoundAsset igniteSound;
        public bool scaleFXByHealth;
        public VFXSystem douseFX;

        public bool CanSpread => canSpread;
        public LayerMask SpreadLayer => spreadLayer;
        public AttackTargetHitFlags TargetFlags => targetFlags;
        public FlammableTouchFlags TouchFlags => touchFlags;
        public float SpreadContactTime => spreadContactTime;
        public EntityStimTag[] SpreadStimTags => spreadStimTags;
        public EntityStimTag[] BlockerStimTags => blockerStimTags;
        public bool CanDie => canDie;
        public SoundAsset IgniteSound => igniteSound;
    }
}
