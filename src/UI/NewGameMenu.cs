/*
 * New-game screen where the player picks one of four difficulty levels. The chosen level is kept
 * in difLevel. It is seeded from the difficulty settings on first open, restricted to the expo
 * config's list in an expo build, changed by SelectDifficulty, and written back by
 * ApplyDifficulty. Each change updates the description and features texts from DifficultyTags and
 * turns the chosen button's label white. Buttons come from the inspector-set DifficultyPresets
 * through GetDifficultyButton.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;
using Elnevel.Sound;
using Elnevel.Levels;
using Elnevel.Saving;

namespace Elnevel.UI
{
    public class NewGameMenu : MenuWindow
    {
        /// <summary>
        /// Indexed by the integer value of DifficultyLevels, so the enum's order must match EASY,
        /// MEDIUM, HARD, EXPERT.
        /// </summary>
        private static string[] DifficultyTags = { "EASY", "MEDIUM", "HARD", "EXPERT" };

        [SerializeField] private SoundAsset startGameSound;
        [SerializeField] private TMP_ColorGradient colorGradient;
        [SerializeField] private TMP_ColorGradient offsetGradient;
        public DifficultyPresets difficulty;

        /// <summary>
        /// False until the first OpenWindow has seeded difLevel from the difficulty settings and
        /// set the description.
        /// </summary>
        private bool hasSetText;

        // ref
        private GameSetup gameSetup;
        private LevelManager levelManager;
        private FadeImage fadeController;
        private FlashController flashController;
        private DifficultySettings difSettings;
        private DifficultyLevels difLevel;
        private UIManager uiManager;
        private MenuCursor menuCursor;

        public float fadeTime = 4f;
        public float flashTime = 0.5f;
        public Color flashColor = Color.white;

        public SoundAsset StartGameSound => startGameSound;
        private SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;

        protected override void Awake()
        {
            base.Awake();
            gameSetup = GameManager.GameSetup;
            levelManager = GameManager.LevelManager;
            difSettings = GameManager.DifficultySettings;
            uiManager = GameManager.UIManager;
            menuCursor = uiManager.menuCursor;
            menuManager = uiManager.menuManager;
            fadeController = uiManager.FadeFX;
            flashController = uiManager.flashController;
}

        private void Start()
        {
            // Only an expo build with a config restricts the choice: levels missing from the
            // config's list get unselectable buttons.
            if (gameSetup.IsExpoBuild && gameSetup.expoConfig)
            {
                var expoDifs = gameSetup.expoConfig.difficulties;
                DifficultyLevels firstValidLevel = DifficultyLevels.Easy;

                for (var i = 0; i < DifficultyTags.Length; i++)
                {
                    var level = (DifficultyLevels)i;
                    var valid = expoDifs.Contains(level);
                    SetDifficultySelectable(level, valid);
                    // Each allowed level overwrites firstValidLevel, so it ends as the allowed
                    // level with the highest index, or stays Easy when none is allowed.
                    if (valid) firstValidLevel = level;
                }

                difLevel = firstValidLevel;

                SetDescriptionText((int)difLevel);

                var firstDifButton = GetDifficultyButton(difLevel);
                firstDifButton.Button.Select();

                if (firstDifButton && firstDifButton.Label)
                {
                    firstDifButton.Label.SetColor(Color.white);
                }
            }
        }

        public override void OpenWindow()
        {
            // Returns when already open so the selection is not reset.
            if (isOpen) return;

            base.OpenWindow();

            // always select valid button when opening window
            var firstDifButton = GetDifficultyButton(difLevel);
            
            if (firstDifButton)
            {
                firstDifButton.Button.Select();
            }
            
            // The first open takes the current difficulty setting. Later opens keep the player's
            // last pick, and this replaces the expo choice only with an allowed level.
            if (!hasSetText)
            {
                var savedLevel = difSettings.DifficultyLevel;
                if (!(gameSetup.IsExpoBuild && gameSetup.expoConfig) || gameSetup.expoConfig.difficulties.Contains(savedLevel))
                {
                    difLevel = savedLevel;
                }
                SetDescriptionText((int)difLevel);
                GetDifficultyButton(difLevel).Button.Select();
                hasSetText = true;
            }
        }

        public void SetDifficultySelectable(DifficultyLevels level, bool selectable)
        {
            var difButton = GetDifficultyButton(level);
            if (difButton)
            {
                difButton.SetSelectable(selectable);
            }
        }

        public void SelectDifficulty(int index)
        {
            // The previous level's label loses its highlight before difLevel changes.
            var prevDifficulty = difLevel;

            var prevDifButton = GetDifficultyButton(prevDifficulty);
            if (prevDifButton && prevDifButton.Label)
            {
                prevDifButton.Label.ResetColor();
            }

            // The index is cast without a range check; SetDescriptionText then throws for any
            // index outside 0 to 3.
            difLevel = (DifficultyLevels)index;
            SetDescriptionText(index);

            var selectedDifButton = GetDifficultyButton(difLevel);
            if (selectedDifButton && selectedDifButton.Label)
            {
                selectedDifButton.Label.SetColor(Color.white);
            }

            PlaySelectSound();
        }

        public void SetDescriptionText(int index)
        {
            // The same tag is appended to both the description and features localizers.
            string difTag = DifficultyTags[index];
            difficulty.descriptText.Localizer.AppendContentTag(difTag);
            difficulty.featuresText.Localizer.AppendContentTag(difTag);
        }

        public void ApplyDifficulty()
        {
            // Writes the picked level to the shared difficulty settings; no other method in this
            // class does.
            difSettings.SetDifficulty(difLevel);
        }

        public void OpenBrightnessMenu()
        {
            // Closes every menu before opening brightness. It then flags the brightness menu as
            // opened from the new-game screen and enables both of its buttons.
            menuManager.CloseMenus();
            menuManager.OpenMenu(MenuTypes.Brightness);
            var brightnessMenu = menuManager.GetMenu(MenuTypes.Brightness) as BrightnessMenu;
            brightnessMenu.isInNewGameMenu = true;
            brightnessMenu.SetButtons(enableLeftBTN: true, enableRightBTN: true);
            PlaySelectSound();
        }

        private MenuButton GetDifficultyButton(DifficultyLevels level)
        {
            var buttons = difficulty.buttons;
            switch (level)
            {
                case DifficultyLevels.Easy: return buttons.easyButton;
                case DifficultyLevels.Normal: return buttons.normalButton;
                case DifficultyLevels.Hard: return buttons.hardButton;
                case DifficultyLevels.Expert: return buttons.expertButton;
                // Any other level falls back to the normal button.
                default: return buttons.normalButton;
            }
        }

        public override void SetTextColorScheme(Color color)
        {
            titleText.SetColor(color);
            difficulty.promptText.SetColor(color);
            difficulty.descriptText.SetColor(color);
            difficulty.featuresText.SetColor(color);
        }

        [System.Serializable]
        public class DifficultyPresets
        {
            public Buttons buttons;
            public TextBehaviour promptText;
            public TextBehaviour descriptText;
            public TextBehaviour featuresText;

            [System.Serializable]
            public class Buttons
            {
                public MenuButton easyButton;
                public MenuButton normalButton;
                public MenuButton hardButton;
                public MenuButton expertButton;
            }
        }
    }
}
