/*
 * Asset holding one effect system and one sound clip for each of two cases, damage and break, with
 * no lookup logic of its own.
 */
using Elnevel.FX;
using Elnevel.Sound;
using UnityEngine;
using CreateAssetMenuAttribute = UnityEngine.CreateAssetMenuAttribute;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Damage Type FX", menuName = "Scriptable Object/Effect/Damage Type", order = 1)]
    public class DamageTypeFX : ScriptableObject
    {
        public FXSystem damageFX;
        public FXSystem breakFX;

        [Header("Sound")]
        public SoundClip damageSFX;
        public SoundClip breakSFX;
    }
}
