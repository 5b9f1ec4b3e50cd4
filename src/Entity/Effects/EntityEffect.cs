/*
 * Holds the designer-set values for one effect as an asset: timing (delay, duration, permanence),
 * periodic tick settings, stat and component modifiers, stim tags and visual feedback, all exposed
 * read-only. Running instances read the timing and tick values from it every frame. RollChance
 * decides whether a given application happens at all.
 */
using UnityEngine;
using Elnevel.UI;
using Elnevel.Cameras;

namespace Elnevel.Entity.Effects
{
    [CreateAssetMenu(fileName = "EntityEffect", menuName = "Entity/Effect")]
    public class EntityEffect : ScriptableObject
    {
        [SerializeField] private string effectId;
        [SerializeField, Range(0, 1)] private float chance = 1.0f;
        [SerializeField] private bool exclusive;
        [SerializeField] private bool permanent;
        [SerializeField] private float delay;
        [SerializeField] private float duration;
        [SerializeField] private float magnitude = 1;

        [Header("Ticks")]
        [SerializeField] private int ticks;
        [SerializeField] private float tickDelay = 1.0f;
        [SerializeField] private EntityEffectTargetProperty tickTargetProperty;
        [SerializeField] private EntityStatModifier[] tickModifiers;
        [SerializeField] private EntityModelFX tickFX;

        [Header("Effect")]
        [SerializeField] private bool resetOnRemoval;
        [SerializeField] private EntityStatModifier[] modifiers;
        [SerializeField] private EntityComponentModifier[] componentModifiers;
        [SerializeField] private EntityStimTag[] stimTags;

        [Header("FX")]
        [SerializeField] private EntityModelFX modelFX;
        [SerializeField] private ScreenFlashConfig screenFlash;
        [SerializeField] private ScreenShakeConfig screenShake;

        public string EffectId => effectId;
        /// <summary>
        /// An effect is instant only when it has no delay, no duration and is not permanent. For
        /// example, delay 0 and duration 0 with permanent set is not instant.
        /// EntityEffectInstance.IsInstant checks duration alone, so the two can disagree for a
        /// delayed effect with zero duration.
        /// </summary>
        public bool IsInstant => delay <= 0.0f && duration <= 0.0f && !permanent;
        public bool Exclusive => exclusive;
        public bool Permanent => permanent;
        public float Delay => delay;
        public float Duration => duration;
        public int TickCount => ticks;
        public float TickDelay => tickDelay;
        public EntityEffectTargetProperty TickTargetProperty => tickTargetProperty;
        public EntityModelFX TickFX => tickFX;
        public int ComponentModifierCount => componentModifiers.Length;
        public int StimTagCount => stimTags.Length;

        public bool ResetOnRemoval => resetOnRemoval;
        public EntityComponentModifier[] ComponentModifiers => componentModifiers;
        public EntityStatModifier[] Modifiers => modifiers;
        public EntityStimTag[] StimTags => stimTags;
        public EntityModelFX ModelFX => modelFX;

        public ScreenFlashConfig ScreenFlash => screenFlash;
        public ScreenShakeConfig ScreenShake => screenShake;

        public bool RollChance()
        {
            // A chance of 1 or more skips the random draw entirely.
            if (chance >= 1.0f)
            {
                return true;
            }

            // With chance 0.25, a draw of 0.1 passes and a draw of 0.3 fails. A chance of 0 never
            // passes, because no draw is below 0.
            return Random.Range(0.0f, 1.0f) < chance;
        }
    }
}
