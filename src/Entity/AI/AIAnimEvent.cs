/*
 * Defines an editor-created asset that holds the settings for one AI animation event and a
 * serializable pair that ties an animation id to a clip. The event asset groups its settings into
 * an animation id and event type, a minimum weight, sound playback options and weapon options
 * (visibility, draw state, effects, hitbox toggling). All of these are read-only to code through
 * getter properties and are set only in the inspector.
 */
using UnityEngine;
using Elnevel.Sound;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;

namespace Elnevel.Entity.AI
{
    /// <summary>
    /// The attribute lets designers create instances from the editor's Assets &gt; Create menu at
    /// this path.
    /// </summary>
    [CreateAssetMenu(fileName = "AIAnimEvent", menuName = "Animation/AI/AnimEvent")]
    public class AIAnimEvent : ScriptableObject
    {
        [SerializeField] private string                animationId;
        [SerializeField] private AIAnimEventTypes      eventType;
        /// <summary>
        /// The inspector keeps this between 0 and 1, and new assets start at 1.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)]
        private float                                  weightMin = 1.0f;
        [Header("Sound")]
        [SerializeField] private SoundAsset            soundAsset;
        [SerializeField] private EntitySoundChannels   soundChannel;
        [SerializeField] private int                   soundChannelIndex;
        [SerializeField] private EntitySoundCueParams  soundCue;
        [Header("Equipment")]
        [SerializeField] private int                   weaponIndex = 0;
        [SerializeField] private bool                  showWeapon;
        [SerializeField] private WeaponShowFlags       weaponShowFlags;
        [SerializeField] private bool                  setWeaponDrawState;
        [SerializeField] private WeaponDrawStates      weaponDrawState;
        [SerializeField] private string                weaponStateId;
        [SerializeField] private EntityModelFX[]       weaponFX;
        [SerializeField] private bool                  setWeaponHitboxValue;
        [SerializeField] private bool                  weaponHitboxValue;
        [SerializeField] private int[]                 weaponHitboxIndex;

        private PropertyName                           animationPropertyId;

        public string                                  AnimationId            => animationId;
        public AIAnimEventTypes                        EventType              => eventType;
        public float                                   WeightMin              => weightMin;
        public SoundAsset                              SoundAsset             => soundAsset;
        public EntitySoundChannels                     SoundChannel           => soundChannel;
        public EntitySoundCueParams                    SoundCue               => soundCue;
        public int                                     WeaponIndex            => weaponIndex;
        public bool                                    ShowWeapon             => showWeapon;
        public WeaponShowFlags                         WeaponShowFlags        => weaponShowFlags;
        public bool                                    SetWeaponDrawState     => setWeaponDrawState;
        public WeaponDrawStates                        WeaponDrawState        => weaponDrawState;
        public EntityModelFX[]                         WeaponFX               => weaponFX;
        public bool                                    SetWeaponHitboxValue   => setWeaponHitboxValue;
        public bool                                    WeaponHitboxValue      => weaponHitboxValue;
        /// <summary>
        /// Array getters hand out the asset's own arrays rather than copies, so a caller that
        /// writes into them changes the shared asset.
        /// </summary>
        public int[]                                   WeaponHitboxIndex      => weaponHitboxIndex;
    }

    /// <summary>
    /// Serializable lets Unity store this struct inline inside other assets' fields and arrays,
    /// while the private fields keep it read-only to code.
    /// </summary>
    [System.Serializable]
    public struct AIAnimClipInfo
    {
        [SerializeField] string          animationId;
        [SerializeField] AnimationClip   clip;

        public string                    AnimationId    => animationId;
        public AnimationClip             AnimationClip  => clip;
    }
}
