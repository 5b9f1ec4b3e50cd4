/*
 * Asset holding morale tuning: modifier amounts for events affecting the entity itself, its allies
 * and minions, and its target, along with per-level taunt and plead chances, a base amount and two
 * rating thresholds. GetMoraleLevel turns a rating into Low, Normal or High. GetTauntChance and
 * GetPleadChance look their chance up by that level, and GetModifier maps a morale flag to one
 * stored amount.
 */
using UnityEngine;

namespace Elnevel.Entity.AI
{
    [CreateAssetMenu(fileName = "AIMorale", menuName = "Entity/AI/Combat/Morale")]
    public class AIMoraleConfig : ScriptableObject
    {
        [Header("Self")]
        [SerializeField] private Conditions selfConditions;
        [SerializeField] private float recieveDamage;
        [SerializeField] private float recieveCritical;

        [Header("Ally")]
        [SerializeField] private float allyBonus;
        [SerializeField] private float allyDamaged;
        [SerializeField] private float allyDeath;
        [SerializeField] private float minionBonus;
        [SerializeField] private float minionDamaged;
        [SerializeField] private float minionDeath;

        [Header("Target")]
        [SerializeField] private Conditions targetConditions;
        [SerializeField] private float dealDamage;
        [SerializeField] private float dealCritical;
        [SerializeField] private float blockDamage;
        [SerializeField] private float foundInSearch;

        [Header("Taunts")]
        [SerializeField, Range(0f, 1f)] private float lowTauntChance;
        [SerializeField, Range(0f, 1f)] private float midTauntChance;
        [SerializeField, Range(0f, 1f)] private float highTauntChance;
        [SerializeField, Range(0f, 1f)] private float pleadChanceLow;
        [SerializeField, Range(0f, 1f)] private float pleadChanceMid;
        [SerializeField, Range(0f, 1f)] private float pleadChanceHigh;

        [SerializeField] private float baseAmount = 0.5f;
        [SerializeField, Range(0f, 1f)] private float lowThreshold = 0.3f;
        [SerializeField, Range(0f, 1f)] private float highThreshold = 0.7f;

        public float BaseAmount
        {
            get { return baseAmount; }
        }

        /// <summary>
        /// Any level outside Low, Normal and High gives 0.
        /// </summary>
        public float GetTauntChance(AIMoraleLevel level)
        {
            return level switch
            {
                AIMoraleLevel.Low => lowTauntChance,
                AIMoraleLevel.Normal => midTauntChance,
                AIMoraleLevel.High => highTauntChance,
                _ => 0
            };
        }
        
        public float GetPleadChance(AIMoraleLevel level)
        {
            return level switch
            {
                AIMoraleLevel.Low => pleadChanceLow,
                AIMoraleLevel.Normal => pleadChanceMid,
                AIMoraleLevel.High => pleadChanceHigh,
                _ => 0
            };
        }

        /// <summary>
        /// Only LowHealth, RecieveDamage, DealDamage, Trapped and TargetLowHealth are mapped; every
        /// other flag gives 0. Low health reads from the self or target conditions depending on the
        /// flag.
        /// </summary>
        public float GetModifier(AIMoraleFlags flag)
        {
            return flag switch
            {
                AIMoraleFlags.LowHealth => selfConditions.lowHealth,
                AIMoraleFlags.RecieveDamage => recieveDamage,
                AIMoraleFlags.DealDamage => dealDamage,
                AIMoraleFlags.Trapped => selfConditions.trapped,
                AIMoraleFlags.TargetLowHealth => targetConditions.lowHealth,
                _ => 0,
            };
        }

        /// <summary>
        /// Both thresholds are inclusive. With the defaults 0.3 and 0.7, a rating of 0.7 gives
        /// High, 0.5 gives Normal and 0.29 gives Low.
        /// </summary>
        public AIMoraleLevel GetMoraleLevel(float rating)
        {
            if (rating >= highThreshold) return AIMoraleLevel.High;
            if (rating >= lowThreshold) return AIMoraleLevel.Normal;
            return AIMoraleLevel.Low;
        }

        /// <summary>
        /// One shape serves both self and target conditions. GetModifier reads lowHealth from both
        /// and trapped from the self set only.
        /// </summary>
        [System.Serializable]
        public class Conditions
        {
            public float lowHealth;
            public float bleeding;
            public float burning;
            public float trapped;

            [Header("Inventory")]
            public float noWeapon;
            public float noAmmo;
        }
    }
}
