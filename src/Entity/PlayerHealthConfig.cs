/*
 * Player health asset extending EntityHealthConfig with condition bands and their colors,
 * wounded-state regeneration and limp settings, death fall and fade timing, per-damage-type screen
 * flashes and a pain sound table. GetHealthCondition maps a health fraction to Fine, Caution or
 * Danger. GetHealthConditionColor turns that result into the matching configured color.
 */
using UnityEngine;
using Elnevel.UI;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "PlayerHealthConfig", menuName = "Entity/Player/Components/Health", order = 1)]
    public class PlayerHealthConfig : EntityHealthConfig
    {
        #region CONDITION
        [System.Serializable]
        public class ConditionSettings
        {
            /// <summary>
            /// The bands lie within 0..1. A percentage passed as 70 rather than 0.7 would exceed
            /// every lower bound and read as Fine.
            /// </summary>
            [MinMaxSlider(0f, 1f)] public Vector2 fineRange = new Vector2(0.7f, 1f);

            [MinMaxSlider(0f, 1f)] public Vector2 cautionRange = new Vector2(0.3f, 0.7f);

            /// <summary>
            /// GetHealthCondition does not read dangerRange; Danger is whatever falls below
            /// cautionRange.x.
            /// </summary>
            [MinMaxSlider(0f, 1f)] public Vector2 dangerRange = new Vector2(0f, 0.3f);

            [Header("Colors")]
            public Color fineColor = Color.green;

            public Color cautionColor = Color.yellow;

            public Color dangerColor = Color.red;
        }

        [Header("Condition")]
        public ConditionSettings condition = null;

        public EntityHealthCondition GetHealthCondition(float percentage)
        {
            // This initial value is overwritten by every branch below.
            EntityHealthCondition healthCondition = EntityHealthCondition.Fine;

            // Only the lower bounds (x) are tested, top band first. With the defaults, 0.85 gives
            // Fine, 0.5 and exactly 0.3 give Caution, and 0.1 gives Danger.
            if (percentage >= condition.fineRange.x)
            {
                healthCondition = EntityHealthCondition.Fine;
            }
            else if (percentage >= condition.cautionRange.x)
            {
                healthCondition = EntityHealthCondition.Caution;
            }
            else
            {
                healthCondition = EntityHealthCondition.Danger;
            }

            return healthCondition;
        }

        public Color GetHealthConditionColor(EntityHealthCondition condition)
        {
            Color color;
            // The parameter shadows the condition field, hence this.condition in each case.
            switch (condition)
            {
                case EntityHealthCondition.Fine:
                    {
                        color = this.condition.fineColor;
                        break;
                    }
                case EntityHealthCondition.Caution:
                    {
                        color = this.condition.cautionColor;
                        break;
                    }
                case EntityHealthCondition.Danger:
                    {
                        color = this.condition.dangerColor;
                        break;
                    }
                default:
                    {
                        // Any value outside the three named conditions falls back to white.
                        color = Color.white;
                        break;
                    }
            }

            return color;
        }
        #endregion

        #region WOUNDED STATE
        [System.Serializable]
        public class WoundedState
        {
            public bool regenerate = false;
            
            public bool enabled = true;

            public float regenerateDelay = 10f;

            public float regenerateRate = 1f;

            public float regenerateAmount = 0.05f;

            public bool causeLimp = true;

            public float limpTime = 10f;

            public bool showOverlay = true;

            /// <summary>
            /// Both overlay colors default to red, so start and end look the same until edited.
            /// </summary>
            public Color overlayStartColor = Color.red;

            public Color overlayEndColor = Color.red;
        }

        public WoundedState woundedState = null;
        #endregion

        #region DEATH
        [System.Serializable]
        public class DeathSettings
        {
            public float duration = 1f;

            [Header("Animation")]
            public bool fallAnimation = true;

            public float fallHeightPercentage = 0.85f;

            public float fallPositionSpeed = 4f;

            public float fallRotationSpeed = 4f;

            public Vector3 fallRotationOffset = Vector3.zero;

            [Header("Fade")]
            public bool fade = true;

            public float fadeDelay = 1.25f;

            public float fadeDuration = 2f;
        }

        [Header("Death")]
        public DeathSettings death = null;
        #endregion

        #region FX
        [System.Serializable]
        public class FlashSettings
        {
            public FlashParams physical = null;

            public FlashParams bleed = null;

            public FlashParams fire = null;

            public FlashParams poison = null;

            public FlashParams drown = null;
        }

        [Header("FX")]
        public FlashSettings screenFlash = null;

        public DamageSoundAssetTable painSoundTable = null;
        #endregion
    }
}
