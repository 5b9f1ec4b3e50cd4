/*
 * Stores one difficulty level's settings as an editor-created asset: float values for the player
 * and AI, enum levels for pickup quantities, AI presence and challenge, and quicksave, save item
 * and weather settings. Every field is serialized and exposed only through read-only properties,
 * so values come from the asset and are not set by code at runtime.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "DifficultyPreset", menuName = "Game/Difficulty/Difficulty Preset")]
    public class DifficultyPreset : ScriptableObject
    {
        /// <summary>
        /// Read back through NameId, and nothing in this class checks it for uniqueness or
        /// emptiness.
        /// </summary>
        [SerializeField] private string nameId;
        [SerializeField] private bool isCustomized;

        [Header("Player")]
        [SerializeField] private float playerLifeAmountMax = 1;
        [SerializeField] private float playerDamageInput = 1;
        [SerializeField] private float playerDamageOutput = 1;
        [SerializeField] private float playerFootstepAudibleRange = 1;

        [Header("World")]
        [SerializeField] private DifficultyQuantityPropOptions healthPickupQuantity = DifficultyQuantityPropOptions.Medium;
        [SerializeField] private DifficultyQuantityPropOptions ammoPickupQuantity = DifficultyQuantityPropOptions.Medium;
        /// <summary>
        /// Currency and treasure default to Max, while health and ammo default to Medium.
        /// </summary>
        [SerializeField] private DifficultyQuantityPropOptions currencyPickupQuantity = DifficultyQuantityPropOptions.Max;
        [SerializeField] private DifficultyQuantityPropOptions treasurePickupQuantity = DifficultyQuantityPropOptions.Max;
        [SerializeField] private DifficultyValuePropOptions keyItemChallenge = DifficultyValuePropOptions.Medium;

        [Header("AI")]
        [SerializeField] private DifficultyQuantityPropOptions aiPresence = DifficultyQuantityPropOptions.Medium;
        [SerializeField] private DifficultyValuePropOptions aiPatrolChallenge = DifficultyValuePropOptions.Medium;
        [SerializeField] private float aiCombatMoveSpeed = 1;
        [SerializeField] private float aiAttackSpeed = 1;
        [SerializeField] private float aiProjectileSpeed = 1;
        [SerializeField] private float aiSightAngle = 1;
        [SerializeField] private float aiSightRange = 1;
        [SerializeField] private float aiHearRange = 1;

        [Header("Game")]
        [SerializeField] private bool allowQuicksave = false;
        /// <summary>
        /// Has no initializer, so a new asset starts at the enum member whose value is 0.
        /// saveItemCost and weatherIndex likewise start at 0.
        /// </summary>
        [SerializeField] private DifficultyQuantityPropOptions saveItemPickupQuantity;
        [SerializeField] private int saveItemCost;

        /// <summary>
        /// Exposed as a plain int through WeatherIndex with no range check here, so any consumer
        /// that indexes with it depends on the asset holding a valid value.
        /// </summary>
        [SerializeField] private int weatherIndex;

        /// <summary>
        /// The properties have no setters, so a preset referenced from several places shows the
        /// same values to each of them.
        /// </summary>
        public string NameId => nameId;
        public bool IsCustomized => isCustomized;
        public bool AllowQuicksave => allowQuicksave;

        public float PlayerLifeAmountMaxMod => playerLifeAmountMax;
        public float PlayerDamageInputMod => playerDamageInput;
        public float PlayerDamageOutputMod => playerDamageOutput;
        public float PlayerFootstepAudibleRange => playerFootstepAudibleRange;

        public DifficultyQuantityPropOptions AmmoPickupQuantity => ammoPickupQuantity;
        public DifficultyQuantityPropOptions HealthPickupQuantity => healthPickupQuantity;
        public DifficultyQuantityPropOptions CurrencyPickupQuantity => currencyPickupQuantity;
        public DifficultyQuantityPropOptions TreasurePickupQuantity => treasurePickupQuantity;
        public DifficultyValuePropOptions KeyItemChallenge => keyItemChallenge;
        public DifficultyQuantityPropOptions SaveItemPickupQuantity => saveItemPickupQuantity;

        public DifficultyQuantityPropOptions AIPresence => aiPresence;
        public DifficultyValuePropOptions AIPatrolChallenge => aiPatrolChallenge;

        public float AICombatMoveSpeedMod => aiCombatMoveSpeed;
        public float AIAttackSpeedMod => aiAttackSpeed;
        public float AIProjectileSpeedMod => aiProjectileSpeed;
        public float AISightAngleMod => aiSightAngle;
        public float AISightRangeMod => aiSightRange;
        public float AIHearRangeMod => aiHearRange;

        public int SaveItemCost => saveItemCost;

        public int WeatherIndex => weatherIndex;
    }
}
