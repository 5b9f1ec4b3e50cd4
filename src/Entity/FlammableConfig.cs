/*
 * Inspector asset for a flammable entity component. It covers which layers ignite the entity, how
 * fire spreads and burns on it, touch-based ignition and damage, stim tags, carrying while on
 * fire, fire FX placement and audio. Private serialized fields are exposed as read-only
 * properties, and some settings are public fields. Its only logic is a touch-layer test and an
 * any-bit test on the spread contact flags.
 */
using System;
using UnityEngine;
using Elnevel.World;
using Elnevel.VFX;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Flammable", menuName = "Entity/Components/Flammable")]
    public class FlammableConfig : EntityComponentConfig
    {
        [SerializeField] LayerMask igniteLayers;
        [SerializeField] bool igniterOnly;

        public bool canSpread = true;
        public bool canContactBurn = true;
        [SerializeField] float lifetime = -1f;

        public bool instantIgnite;

        /// <summary>
        /// Defaults to spreading through contact with both friends and enemies.
        /// </summary>
        [SerializeField]
        [EnumMask]
        FlammableSpreadFlags spreadContactFlags
            = FlammableSpreadFlags.Friends | FlammableSpreadFlags.Enemies;

        [SerializeField] float spreadContactTime = 0.75f;

        [SerializeField] float burnInterval = 0.5f;

        [Header("Touch")]
        [SerializeField]
        [EnumMask]
        FlammableTouchFlags touchFlags = FlammableTouchFlags.Contact;

        [SerializeField] float touchDelayTime = 0.25f;

        [SerializeField] float selfImmolationGraceTime = 2f;

        [SerializeField] Vector3 boundsScale = Vector3.one;

        public bool destroyOnDouse;
        public FireSource contactFire;
        public int fireCost = 10;
        [SerializeField] DamageConfig burnDamage;
        
        [Header("Stim")]
        [SerializeField] EntityStimTag selfStimTag;
        [SerializeField] EntityStimTag[] blockerStimTags;

        /// <summary>
        /// The touch settings that follow (physics flags, layers, ignite chance, damage and stim)
        /// are exposed below as read-only properties.
        /// </summary>
        [SerializeField] [EnumMask] FlammablePhysicsTouchFlags touchPhysicsFlags;
        [SerializeField] LayerMask touchLayers;
        /// <summary>
        /// Limited to 0–1 in the inspector and defaults to 0.
        /// </summary>
        [SerializeField] [Range (0f, 1f)] float touchIgniteChance;
        [SerializeField] DamageConfig touchDamage;
        [SerializeField] EntityStimAction touchStim;

        [Header("Interaction")]
        [SerializeField] bool canCarryOnFire;

        [Header("FX")]
        public VFXSystem fireFX;
        public bool setParticleMesh;
        public bool prewarmParticles;
        public bool lockOrientation = true;
        public float fireFXScale = 1f;

        public bool conformToBounds;
        public bool useBoundsCenter;
        public Vector3 orientation;
        public VFXSystem douseFX;
        public Vector3 fxPositionOffset;
        public FlameMaterialConfig flameMaterial;

        [Header("SFX")]
        [SerializeField]
        bool repeatOnFireCue;

        /// <summary>
        /// Limited to 0–1 in the inspector and defaults to full volume.
        /// </summary>
        [Range(0f, 1f)]
        public float fireVolume = 1f;

        public bool IgniterOnly => igniterOnly;

        public float BurnInterval => burnInterval;
        public float SpreadContactTime => spreadContactTime;

        public Vector3 BoundsScale => boundsScale;

        public float Lifetime => lifetime;
        public float TouchDelayTime => touchDelayTime;
        public float TouchIgniteChance => touchIgniteChance;

        public FlammableTouchFlags TouchFlags => touchFlags;
        public FlammablePhysicsTouchFlags TouchPhysicsFlags => touchPhysicsFlags;
        public LayerMask TouchLayers => touchLayers;
        public LayerMask IgniteLayers => igniteLayers;

        public DamageConfig BurnDamage => burnDamage;
        public DamageConfig TouchDamage => touchDamage;

        public EntityStimTag SelfStimTag => selfStimTag;
        public EntityStimAction TouchStim => touchStim;

        public EntityStimTag[] BlockerStimTags => blockerStimTags;

        public float SelfImmolationGraceTime => selfImmolationGraceTime;
        public bool RepeatOnFireCue => repeatOnFireCue;

        public bool CanCarryOnFire => canCarryOnFire;

        /// <summary>
        /// Checks the given object's layer against touchLayers through LayerHelper.
        /// </summary>
        public bool HasTouchLayer(GameObject gameObject)
        {
            return LayerHelper.Contains(touchLayers, gameObject);
        }

        /// <summary>
        /// Any-bit rule: with the default Friends|Enemies, a query of Enemies returns true, and a
        /// zero query returns false.
        /// </summary>
        public bool HasSpreadContactFlags(FlammableSpreadFlags flags)
        {
            return (spreadContactFlags & flags) != 0;
        }
    }
}
