/*
 * A serializable bundle of settings for one beast form transition: delay and duration values, a
 * status effect, a weapon draw state, a screen flash and a sound given as asset, cue and channel.
 * It holds no logic, and every member is a read-only accessor over an inspector field.
 */
using Elnevel.Entity.Effects;
using Elnevel.Entity.Weapons;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity
{
    [System.Serializable]
    public class EntityBeastFormTransition
    {
        [SerializeField]
        private float delay;
        
        [SerializeField]
        private float duration;

        [Header("Effect")]
        [SerializeField]
        private EntityEffect statusEffect;

        [Header("Equipment")]
        [SerializeField]
        private WeaponDrawStates weaponDrawState;

        [Header("UI")]
        [SerializeField]
        private ScreenFlashConfig screenFlash;

        [Header("Sound")]
        [SerializeField]
        private Elnevel.Sound.SoundAsset soundAsset;

        /// <summary>
        /// Inside this namespace Sound resolves to Elnevel.Entity.Sound, which is why SoundAsset
        /// above is written with the full Elnevel.Sound name.
        /// </summary>
        [SerializeField]
        private Sound.EntitySoundCue soundCue;

        [SerializeField]
        private Sound.EntitySoundChannelKey soundChannel;

        public float Delay => delay;

        public float Duration => duration;

        public EntityEffect StatusEffect => statusEffect;

        public WeaponDrawStates WeaponDrawState => weaponDrawState;

        public ScreenFlashConfig ScreenFlash => screenFlash;

        public Elnevel.Sound.SoundAsset SoundAsset => soundAsset;

        public Sound.EntitySoundCue SoundCue => soundCue;

        public Sound.EntitySoundChannelKey SoundChannel => soundChannel;
    }
}
