/*
 * Holds the active difficulty level and a flat set of tunable values: quicksave permission, player
 * modifiers, pickup quantities, key item and patrol challenge levels, and AI modifiers. Awake and
 * SetDifficulty fill those values by copying a preset from the serialized scheme. The Custom level
 * keeps whatever values are already set. Save data carries the values only when the level is
 * Custom, and loading writes them back only when the level is Custom, so the level must be set
 * before LoadSaveData runs. The quantity and challenge options are turned into bit flags that
 * callers test against flag masks of their own. The small serializable types below carry
 * per-difficulty spawn, switch and transform data.
 */
using System.Collections.ObjectModel;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Languages;
using Elnevel.Players;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Reads GameManager.SettingsManager in Awake and GameManager.Player and GameManager.AIManager
    /// in ApplyPreset, so those must be reachable whenever a preset is applied.
    /// </summary>
    public class DifficultySettings : MonoBehaviour
    {
        /// <summary>
        /// Normal, from the field initializer, until Awake replaces it with startDifficulty.
        /// </summary>
        public DifficultyLevels DifficultyLevel => currentDifficulty;
        /// <summary>
        /// Stays null if the scheme has no preset for the start level; SetDifficulty(Custom) leaves
        /// it on the last non-Custom preset that was applied.
        /// </summary>
        public DifficultyPreset Preset => currentPreset;


        /// <summary>
        /// The union of Low, Medium, High and Max, returned as-is by GetEqualAndLesserQuantityFlags
        /// for Max.
        /// </summary>
        public static DifficultyQuantityPropFlags AllQuantityFlags => allQuantityFlags;

        /// <summary>
        /// Saved as an int through ToInt, and read back as true for any stored value above zero.
        /// </summary>
        public bool AllowQuicksaving { get; set; }
        
        /// <summary>
        /// Player modifiers are copied from the preset and saved as raw floats when the level is
        /// Custom.
        /// </summary>
        public float PlayerLifeAmountMaxMod { get; set; }
        public float PlayerDamageInputMod { get; set; }
        public float PlayerDamageOutputMod { get; set; }
        public float PlayerFootstepAudibleRange { get; set; }
        /// <summary>
        /// Pickup options are kept as enum values and written to saves as their underlying ints;
        /// GetQuantityFlags turns each one into a single quantity flag.
        /// </summary>
        public DifficultyQuantityPropOptions AmmoPickupQuantity { get; set; }
        public DifficultyQuantityPropOptions HealthPickupQuantity { get; set; }
        public DifficultyQuantityPropOptions CurrencyPickupQuantity { get; set; }
        public DifficultyQuantityPropOptions TreasurePickupQuantity { get; set; }
        /// <summary>
        /// Read through GetValueFlags(DifficultyChallengeTargets.KeyItems) and HasValueFlag.
        /// </summary>
        public DifficultyValuePropOptions KeyItemChallenge { get; set; }
        
        public DifficultyQuantityPropOptions SaveItemPickupQuantity { get; set; }
        /// <summary>
        /// Stored as a plain int in Custom saves.
        /// </summary>
        public int SaveItemCost { get; set; }
        
        /// <summary>
        /// Has no field in DifficultyStateData, so a Custom load keeps the value that the last
        /// applied preset set.
        /// </summary>
        public int WeatherIndex { get; set; }
        /// <summary>
        /// Read through GetQuantityFlags(DifficultyPresenceTargets.AI).
        /// </summary>
        public DifficultyQuantityPropOptions AIPresence { get; set; }
        public DifficultyValuePropOptions AIPatrolChallenge { get; set; }
        /// <summary>
        /// The AI modifiers are copied from the preset and saved as raw floats when the level is
        /// Custom.
        /// </summary>
        public float AISightAngleMod { get; set; }
        public float AISightRangeMod { get; set; }
        public float AIHearRangeMod { get; set; }
        public float AICombatMoveSpeedMod { get; set; }
        public float AIAttackSpeedMod { get; set; }
        public float AIProjectileSpeedMod { get; set; }
        
        // Save-File Serialization
        public DifficultyStateData GetSaveData()
        {
            // A new DifficultyStateData starts with every field at zero, so a save made at a
            // non-Custom level holds only zeros, and LoadSaveData ignores it at such a level.
            var data = new DifficultyStateData();

            if (currentDifficulty == DifficultyLevels.Custom)
            {
                // Stored as an int because DifficultyStateData has no bool fields; LoadSaveData
                // treats any value above zero as true.
                data.quicksaving = AllowQuicksaving.ToInt();
                
                data.playerLifeAmountMax = PlayerLifeAmountMaxMod;
                data.playerInputDamage = PlayerDamageInputMod;
                data.playerOutputDamage = PlayerDamageOutputMod;
                data.playerFootstepAudibleRange = PlayerFootstepAudibleRange;
                // Enum options are stored by their numeric values, so renumbering any of these
                // enums changes what existing saves load as.
                data.ammoPickupQuantity = (int)AmmoPickupQuantity;
                data.healthPickupQuantity = (int)HealthPickupQuantity;
                data.currencyPickupQuantity = (int)CurrencyPickupQuantity;
                data.treasurePickupQuantity = (int)TreasurePickupQuantity;
                data.saveItemPickupQuantity = (int)SaveItemPickupQuantity;
                data.keyItemChallenge = (int)KeyItemChallenge;
                data.saveItemCost = SaveItemCost;
                
                data.aiPresence = (int)AIPresence;
                data.aiPatrolChallenge = (int)AIPatrolChallenge;
                data.aiSightAngle = AISightAngleMod;
                data.aiSightRange = AISightRangeMod;
                data.aiHearRange = AIHearRangeMod;
                data.aiCombatMoveSpeed = AICombatMoveSpeedMod;
                data.aiAttackSpeed = AIAttackSpeedMod;
                data.aiProjectileSpeed = AIProjectileSpeedMod;
            }
            
            return data;
        }

        /// <summary>
        /// dataIn must be a DifficultyStateData or the cast throws InvalidCastException; a null
        /// passes the cast but is dereferenced once the level is Custom.
        /// </summary>
        public void LoadSaveData(object dataIn)
        {
            var data = (DifficultyStateData)dataIn;
            
            // The level has to be restored before this call: at any non-Custom level the data is
            // skipped and the values from the current preset stay.
            if (currentDifficulty == DifficultyLevels.Custom)
            {
                // The reverse of ToInt in GetSaveData: 0 gives false, and any positive number
                // gives true.
                AllowQuicksaving = data.quicksaving > 0;
                
                PlayerLifeAmountMaxMod = data.playerLifeAmountMax;
                PlayerDamageInputMod = data.playerInputDamage;
                PlayerDamageOutputMod = data.playerOutputDamage;
                PlayerFootstepAudibleRange = data.playerFootstepAudibleRange;
                // The ints are cast back without a range check; a number that matches no option
                // gives an enum value that ConvertToQuantityFlags maps to 0, and HasQuantityFlag
                // then reports false.
                AmmoPickupQuantity = (DifficultyQuantityPropOptions)data.ammoPickupQuantity;
                HealthPickupQuantity = (DifficultyQuantityPropOptions)data.healthPickupQuantity;
                CurrencyPickupQuantity = (DifficultyQuantityPropOptions)data.currencyPickupQuantity;
                TreasurePickupQuantity = (DifficultyQuantityPropOptions)data.treasurePickupQuantity;
                SaveItemPickupQuantity = (DifficultyQuantityPropOptions)data.saveItemPickupQuantity;
                KeyItemChallenge = (DifficultyValuePropOptions)data.keyItemChallenge;
                SaveItemCost = data.saveItemCost;
                
                AIPresence = (DifficultyQuantityPropOptions)data.aiPresence;
                AIPatrolChallenge = (DifficultyValuePropOptions)data.aiPatrolChallenge;
                AISightAngleMod = data.aiSightAngle;
                AISightRangeMod = data.aiSightRange;
                AIHearRangeMod = data.aiHearRange;
                AICombatMoveSpeedMod = data.aiCombatMoveSpeed;
                AIAttackSpeedMod = data.aiAttackSpeed;
                AIProjectileSpeedMod = data.aiProjectileSpeed;
            }
        }

        /// <summary>
        /// Looks up the preset before recording the level, and copies values only when one exists;
        /// otherwise every property keeps its default (false, 0 or the zero enum value).
        /// </summary>
        private void Awake()
        {
            currentPreset = scheme.GetPreset(startDifficulty);
            currentDifficulty = startDifficulty;
            settingsManager = GameManager.SettingsManager;
            
            // The implicit bool check is false for a missing preset, so ApplyPreset never receives
            // null here.
            if (currentPreset)
            {
                ApplyPreset(currentPreset);
            }
        }
        
        /// <summary>
        /// Maps an index to a level: 0 gives Easy through 4 gives Custom, and any other index, for
        /// example -1 or 7, falls back to Normal.
        /// </summary>
        public DifficultyLevels GetDifficulty(int index)
        {
            switch (index)
            {
                case 0: return DifficultyLevels.Easy;
                case 1: return DifficultyLevels.Normal;
                case 2: return DifficultyLevels.Hard;
                case 3: return DifficultyLevels.Expert;
                case 4: return DifficultyLevels.Custom;
                default: return DifficultyLevels.Normal;
            }
        }

        public DifficultyFlags GetDifficultyFlags() => GetDifficultyFlags(currentDifficulty);

        /// <summary>
        /// Custom has no flag of its own and falls to the default, so GetDifficultyFlags(Custom)
        /// returns DifficultyFlags.Normal.
        /// </summary>
        public DifficultyFlags GetDifficultyFlags(DifficultyLevels level)
        {
            switch (level)
            {
                case DifficultyLevels.Easy: return DifficultyFlags.Easy;
                case DifficultyLevels.Normal: return DifficultyFlags.Normal;
                case DifficultyLevels.Hard: return DifficultyFlags.Hard;
                case DifficultyLevels.Expert: return DifficultyFlags.Expert;
                default: return DifficultyFlags.Normal;
            }
        }

        /// <summary>
        /// Queries the scheme on every call, so for Custom it returns whatever the scheme holds for
        /// Custom, while Preset keeps the last non-Custom preset.
        /// </summary>
        public DifficultyPreset GetDifficultyPreset() => scheme.GetPreset(currentDifficulty);

        public string GetDifficultyName() => GetDifficultyName(currentDifficulty);
        
        /// <summary>
        /// Returns an empty string when the scheme has no preset for the level or the preset's
        /// NameId is empty. Otherwise it returns whatever TryGetLocalizedContent writes to its out
        /// argument, looked up in the Menus data under the upper-cased id, so "easy" is looked up
        /// as "EASY".
        /// </summary>
        public string GetDifficultyName(DifficultyLevels level)
        {
            DifficultyPreset preset = scheme.GetPreset(level);
            string difficultyText = string.Empty;
            if (preset && preset.NameId != string.Empty)
            {
                GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Menus, preset.NameId.ToUpper(), out difficultyText);
            }
            return difficultyText;
        }

        /// <summary>
        /// The level that GetSaveData and LoadSaveData check for Custom, and that the parameterless
        /// getters use.
        /// </summary>
        private DifficultyLevels currentDifficulty = DifficultyLevels.Normal;
        /// <summary>
        /// Set in the Inspector; Awake copies this level's preset.
        /// </summary>
        [SerializeField] private DifficultyLevels startDifficulty = DifficultyLevels.Normal;
        /// <summary>
        /// Must be assigned in the Inspector: Awake, SetDifficulty and the name and preset getters
        /// all look up presets through it.
        /// </summary>
        [SerializeField] private DifficultyScheme scheme;
        private PlayerEntity player;
        private AIManager aiManager;
        private SaveLoadManager saveLoadManager;
        /// <summary>
        /// The preset whose values were last copied into the properties.
        /// </summary>
        private DifficultyPreset currentPreset;
        private SettingsManager settingsManager;

        /// <summary>
        /// For Custom, no preset is copied, so Custom starts from the last applied preset's values.
        /// For any other level without a preset in the scheme, the level still changes, but the
        /// properties keep their old values.
        /// </summary>
        public void SetDifficulty(DifficultyLevels difficulty)
        {
            if (difficulty != DifficultyLevels.Custom)
            {
                DifficultyPreset preset = scheme.GetPreset(difficulty);
                if (preset != null)
                {
                    currentPreset = preset;
                    ApplyPreset(preset);
                }
            }

            currentDifficulty = difficulty;
        }
        
        /// <summary>
        /// Copies every preset value, including WeatherIndex, and overwrites any values set while
        /// the level was Custom.
        /// </summary>
        private void ApplyPreset(DifficultyPreset preset)
        {


            AllowQuicksaving = preset.AllowQuicksave;
            
            PlayerLifeAmountMaxMod = preset.PlayerLifeAmountMaxMod;
            PlayerDamageInputMod = preset.PlayerDamageInputMod;
            PlayerDamageOutputMod = preset.PlayerDamageOutputMod;
            PlayerFootstepAudibleRange = preset.PlayerFootstepAudibleRange;
            AmmoPickupQuantity = preset.AmmoPickupQuantity;
            HealthPickupQuantity = preset.HealthPickupQuantity;
            CurrencyPickupQuantity = preset.CurrencyPickupQuantity;
            TreasurePickupQuantity = preset.TreasurePickupQuantity;
            KeyItemChallenge = preset.KeyItemChallenge;
            SaveItemPickupQuantity = preset.SaveItemPickupQuantity;
            SaveItemCost = preset.SaveItemCost;
            
            WeatherIndex = preset.WeatherIndex;
            AIPresence = preset.AIPresence;
            AIPatrolChallenge = preset.AIPatrolChallenge;
            AISightAngleMod = preset.AISightAngleMod;
            AISightRangeMod = preset.AISightRangeMod;
            AIHearRangeMod = preset.AIHearRangeMod;
            AICombatMoveSpeedMod = preset.AICombatMoveSpeedMod;
            AIAttackSpeedMod = preset.AIAttackSpeedMod;
            AIProjectileSpeedMod = preset.AIProjectileSpeedMod;

            player = GameManager.Player;
            // The active AI list is only read after AIManager reports HasInitialized, so applying
            // a preset before the AI exists skips the list.
            if (GameManager.AIManager.HasInitialized)
            {
                ReadOnlyCollection<AIEntity> ais = GameManager.AIManager.GetActiveAI();
                int aiCount = ais.Count;
                if (aiCount > 0)
                {

                    for (int i = 0; i < aiCount; ++i)
                    {
                        AIEntity ai = ais[i];
                    }
                }
            }
        }

        /// <summary>
        /// Maps a challenge target to the single flag of its current option; any other target
        /// returns 0, which HasValueFlag treats as no match.
        /// </summary>
        public DifficultyValuePropFlags GetValueFlags(DifficultyChallengeTargets target)
        {
            switch (target)
            {
                case DifficultyChallengeTargets.AIPatrolPath: return ConvertToValueFlags(AIPatrolChallenge);
                case DifficultyChallengeTargets.KeyItems: return ConvertToValueFlags(KeyItemChallenge);
            }
            return 0;
        }

        /// <summary>
        /// Builds a cumulative mask by comparing the enum values in order, so High gives
        /// Low|Medium|High, Medium gives Low|Medium, and a zero option gives 0.
        /// </summary>
        public DifficultyValuePropFlags GetValueFlags(DifficultyValuePropOptions option)
        {
            DifficultyValuePropFlags flags = 0;
            if (option != 0)
            {
                if (option >= DifficultyValuePropOptions.Low) flags |= DifficultyValuePropFlags.Low;
                if (option >= DifficultyValuePropOptions.Medium) flags |= DifficultyValuePropFlags.Medium;
                if (option >= DifficultyValuePropOptions.High) flags |= DifficultyValuePropFlags.High;
            }
            return flags;
        }
        
        /// <summary>
        /// Returns exactly one flag per option, unlike GetValueFlags(option), and 0 for any option
        /// it does not list.
        /// </summary>
        public DifficultyValuePropFlags ConvertToValueFlags(DifficultyValuePropOptions option)
        {
            switch (option)
            {
                case DifficultyValuePropOptions.Low: return DifficultyValuePropFlags.Low;
                case DifficultyValuePropOptions.Medium: return DifficultyValuePropFlags.Medium;
                case DifficultyValuePropOptions.High: return DifficultyValuePropFlags.High;
                default: return 0;
            }
        }
        
        /// <summary>
        /// True when valueFlags contains the flag of the target's current option. With
        /// KeyItemChallenge at Medium, a mask of Low|Medium matches, but a mask of High alone does
        /// not. The three checks are or-ed, so their order only affects short-circuiting.
        /// </summary>
        public bool HasValueFlag(DifficultyChallengeTargets target, DifficultyValuePropFlags valueFlags)
        {
            DifficultyValuePropFlags targetFlags = GetValueFlags(target);
            if (targetFlags == 0)
                return false;
    
            return ShareValueFlag(valueFlags, targetFlags, DifficultyValuePropFlags.High) 
                   || ShareValueFlag(valueFlags, targetFlags, DifficultyValuePropFlags.Medium) 
                   || ShareValueFlag(valueFlags, targetFlags, DifficultyValuePropFlags.Low);
        }

        /// <summary>
        /// Maps a resource target to the single flag of its pickup option; any unlisted target
        /// gives 0.
        /// </summary>
        public DifficultyQuantityPropFlags GetQuantityFlags(DifficultyResourceTargets target)
        {
            switch (target)
            {
                case DifficultyResourceTargets.Ammunition: return ConvertToQuantityFlags(AmmoPickupQuantity);
                case DifficultyResourceTargets.Health: return ConvertToQuantityFlags(HealthPickupQuantity);
                case DifficultyResourceTargets.Currency: return ConvertToQuantityFlags(CurrencyPickupQuantity);
                case DifficultyResourceTargets.Treasure: return ConvertToQuantityFlags(TreasurePickupQuantity);
                case DifficultyResourceTargets.SaveItems: return ConvertToQuantityFlags(SaveItemPickupQuantity);
            }
            return 0;
        }
        
        /// <summary>
        /// Only the AI target is mapped; any other value returns 0.
        /// </summary>
        public DifficultyQuantityPropFlags GetQuantityFlags(DifficultyPresenceTargets target)
        {
            switch (target)
            {
                case DifficultyPresenceTargets.AI: return ConvertToQuantityFlags(AIPresence);
            }
            return 0;
        }

        /// <summary>
        /// One flag per option; the zero option and unknown values give 0.
        /// </summary>
        public DifficultyQuantityPropFlags ConvertToQuantityFlags(DifficultyQuantityPropOptions option)
        {
            switch (option)
            {
                case DifficultyQuantityPropOptions.Low: return DifficultyQuantityPropFlags.Low;
                case DifficultyQuantityPropOptions.Medium: return DifficultyQuantityPropFlags.Medium;
                case DifficultyQuantityPropOptions.High: return DifficultyQuantityPropFlags.High;
                case DifficultyQuantityPropOptions.Max: return DifficultyQuantityPropFlags.Max;
                default: return 0;
            }
        }
        
        /// <summary>
        /// Cumulative mask of the given option and every lower one: Medium gives Low|Medium, High
        /// gives Low|Medium|High, Max gives allQuantityFlags, and 0 gives 0.
        /// </summary>
        public DifficultyQuantityPropFlags GetEqualAndLesserQuantityFlags(DifficultyQuantityPropOptions quantityOption)
        {
            DifficultyQuantityPropFlags flags = 0;
            if (quantityOption != 0)
            {
                if (quantityOption == DifficultyQuantityPropOptions.Max)
                    flags = allQuantityFlags;
                else
                {
                    if (quantityOption >= DifficultyQuantityPropOptions.Low) flags |= DifficultyQuantityPropFlags.Low;
                    if (quantityOption >= DifficultyQuantityPropOptions.Medium) flags |= DifficultyQuantityPropFlags.Medium;
                    if (quantityOption >= DifficultyQuantityPropOptions.High) flags |= DifficultyQuantityPropFlags.High;
                    if (quantityOption >= DifficultyQuantityPropOptions.Max) flags |= DifficultyQuantityPropFlags.Max;
                }
            }
            return flags;
        }
        
        /// <summary>
        /// Resolves the presence target to its current flag and tests it against valueFlags.
        /// </summary>
        public bool HasQuantityFlag(DifficultyPresenceTargets targetType, DifficultyQuantityPropFlags valueFlags)
        {
            return HasQuantityFlag(GetQuantityFlags(targetType), valueFlags);
        }

        /// <summary>
        /// Resolves the resource target to its current flag and tests it against valueFlags.
        /// </summary>
        public bool HasQuantityFlag(DifficultyResourceTargets targetType, DifficultyQuantityPropFlags valueFlags)
        {
            return HasQuantityFlag(GetQuantityFlags(targetType), valueFlags);
        }

        /// <summary>
        /// With AmmoPickupQuantity at High, targetFlags is High, so a mask of Medium|High matches
        /// and a mask of Low alone does not. This lets one entry be tagged for several quantity
        /// levels.
        /// </summary>
        private bool HasQuantityFlag(DifficultyQuantityPropFlags targetFlags, DifficultyQuantityPropFlags valueFlags)
        {
            if (targetFlags == 0)
                return false;

            return ShareQuantityFlag(targetFlags, valueFlags, DifficultyQuantityPropFlags.Max) 
                   || ShareQuantityFlag(targetFlags, valueFlags, DifficultyQuantityPropFlags.High) 
                   || ShareQuantityFlag(targetFlags, valueFlags, DifficultyQuantityPropFlags.Medium) 
                   || ShareQuantityFlag(targetFlags, valueFlags, DifficultyQuantityPropFlags.Low);
        }

        /// <summary>
        /// True only when both masks have the given bit set.
        /// </summary>
        private bool ShareValueFlag(DifficultyValuePropFlags v1, DifficultyValuePropFlags v2, DifficultyValuePropFlags value)
        {
            return (v1 & value) != 0 && (v2 & value) != 0;
        }

        /// <summary>
        /// Same test as ShareValueFlag, for quantity masks.
        /// </summary>
        private bool ShareQuantityFlag(DifficultyQuantityPropFlags q1, DifficultyQuantityPropFlags q2, DifficultyQuantityPropFlags value)
        {
            return (q1 & value) != 0 && (q2 & value) != 0;
        }

        private static DifficultyQuantityPropFlags allQuantityFlags = DifficultyQuantityPropFlags.Max 
                                                                      | DifficultyQuantityPropFlags.High 
                                                                      | DifficultyQuantityPropFlags.Medium 
                                                                      | DifficultyQuantityPropFlags.Low;
    }

    /// <summary>
    /// Serializable pairing of a quantity flag mask with an entity config and its counts;
    /// loadedQuantity has no setter and is only filled in by serialization, since the constructor
    /// sets it to 0.
    /// </summary>
    [System.Serializable]
    public struct DifficultySpawnQuantityValue
    {
        /// <summary>
        /// A flags field, so one entry can list several quantity levels at once.
        /// </summary>
        [SerializeField][EnumFlag] private DifficultyQuantityPropFlags quantityFlags;
        [SerializeField] private EntityConfig entity;
        [SerializeField] private int quantity;
        [SerializeField] private int stackQuantity;
        [SerializeField] private int loadedQuantity;

        public DifficultySpawnQuantityValue(DifficultyQuantityPropFlags quantityFlags, EntityConfig entity, int quantity, int stackQuantity)
        {
            this.quantityFlags = quantityFlags;
            this.entity = entity;
            this.quantity = quantity;
            this.stackQuantity = stackQuantity;
            loadedQuantity = 0;
        }
        
        public DifficultyQuantityPropFlags QuantityFlags => quantityFlags;
        public EntityConfig Entity => entity;
        public int Quantity => quantity;
        public int StackQuantity => stackQuantity;
        public int LoadedQuantity => loadedQuantity;

        /// <summary>
        /// Compares Quantity first. On a tie, it is true if StackQuantity is greater, or failing
        /// that if LoadedQuantity is greater. So (5, 2, 4) &gt; (5, 3, 1) is true through
        /// LoadedQuantity, while (5, 2, 0) &gt; (5, 3, 1) is false.
        /// </summary>
        public static bool operator > (DifficultySpawnQuantityValue v1, DifficultySpawnQuantityValue v2)
        {
            if (v1.Quantity > v2.Quantity)
                return true;

            if (v1.Quantity == v2.Quantity)
            {
                if (v1.StackQuantity > v2.StackQuantity)
                    return true;

                if (v1.LoadedQuantity > v2.LoadedQuantity)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// On equal Quantity, it is true if either StackQuantity or LoadedQuantity is at least the
        /// other's, so two identical values compare true.
        /// </summary>
        public static bool operator >= (DifficultySpawnQuantityValue v1, DifficultySpawnQuantityValue v2)
        {
            if (v1.Quantity > v2.Quantity)
                return true;

            if (v1.Quantity == v2.Quantity)
            {
                if (v1.StackQuantity >= v2.StackQuantity)
                    return true;

                if (v1.LoadedQuantity >= v2.LoadedQuantity)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// The mirror of &gt;: on equal Quantity, it is true if StackQuantity is smaller, or
        /// failing that if LoadedQuantity is smaller.
        /// </summary>
        public static bool operator < (DifficultySpawnQuantityValue v1, DifficultySpawnQuantityValue v2)
        {
            if (v1.Quantity < v2.Quantity)
                return true;

            if (v1.Quantity == v2.Quantity)
            {
                if (v1.StackQuantity < v2.StackQuantity)
                    return true;

                if (v1.LoadedQuantity < v2.LoadedQuantity)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// On equal Quantity, it is true if either StackQuantity or LoadedQuantity is at most the
        /// other's.
        /// </summary>
        public static bool operator <= (DifficultySpawnQuantityValue v1, DifficultySpawnQuantityValue v2)
        {
            if (v1.Quantity < v2.Quantity)
                return true;

            if (v1.Quantity == v2.Quantity)
            {
                if (v1.StackQuantity <= v2.StackQuantity)
                    return true;

                if (v1.LoadedQuantity <= v2.LoadedQuantity)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Flat, serializable copy of the Custom values: enum options become ints, quicksaving is an
    /// int, and the modifiers stay floats.
    /// </summary>
    [System.Serializable]
    public class DifficultyStateData
    {
        public int quicksaving;
        public float playerLifeAmountMax;
        public float playerInputDamage;
        public float playerOutputDamage;
        public float playerFootstepAudibleRange;
        public int ammoPickupQuantity;
        public int healthPickupQuantity;
        public int currencyPickupQuantity;
        public int treasurePickupQuantity;
        public int saveItemPickupQuantity;
        public int keyItemChallenge;
        public int saveItemCost;
        public int aiPresence;
        public int aiPatrolChallenge;
        public float aiSightAngle;
        public float aiSightRange;
        public float aiHearRange;
        public float aiCombatMoveSpeed;
        public float aiAttackSpeed;
        public float aiProjectileSpeed;
    }

    /// <summary>
    /// Per-level on/off switches; Contains reads mediumMode for Normal and returns false for Custom
    /// or any other level.
    /// </summary>
    [System.Serializable]
    public class DifficultySwitch
    {
        public bool easyMode;
        public bool mediumMode;
        public bool hardMode;
        public bool expertMode;
        
        public bool Contains(DifficultyLevels level)
        {
            switch(level)
            {
                case DifficultyLevels.Easy: return easyMode;
                case DifficultyLevels.Normal: return mediumMode;
                case DifficultyLevels.Hard: return hardMode;
                case DifficultyLevels.Expert: return expertMode;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Serializable holder for a single entity config, set in the Inspector or by the constructor.
    /// </summary>
    [System.Serializable]
    public struct DifficultySpawnTypeValue
    {
        [SerializeField] private EntityConfig entity;
        public DifficultySpawnTypeValue(EntityConfig entity)
        {
            this.entity = entity;
        }
        public EntityConfig Entity => entity;
    }

    /// <summary>
    /// The constructor zeroes both offsets; values set in the Inspector arrive through
    /// serialization instead.
    /// </summary>
    [System.Serializable]
    public struct DifficultyTransformValue
    {
        [SerializeField] private Transform transform;
        [SerializeField] private Vector3 positionOffset;
        [SerializeField] private Vector3 rotationOffset;
        public DifficultyTransformValue(Transform transform)
        {
            this.transform = transform;
            positionOffset = Vector3.zero;
            rotationOffset = Vector3.zero;
        }
        
        public Transform Transform => transform;
        public Vector3 PositionOffset => positionOffset;
        public Vector3 RotationOffset => rotationOffset;
    }
}
