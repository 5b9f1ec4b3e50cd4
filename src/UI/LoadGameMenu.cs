/*
 * Lists saved games for loading or deletion. Each open rescans the save files, rebuilds a
 * quicksave panel and ten numbered slot panels, and clears the selection. Clicking a panel sets
 * targetSaveInfo through SetTargetSaveSlot. Every frame, Update uses that one shared field to
 * redraw each panel's highlight and to enable or disable the delete and load buttons. TryLoadGame
 * starts a timed fade-out coroutine for a compatible save, or opens the modal prompt with the
 * outdated-save config otherwise. Deleting goes through the same modal with the delete config,
 * while SaveLoadManager holds the save data, clears folders and performs the load.
 */
using System.Collections.Generic;
using Elnevel.Languages;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.Input;
using Elnevel.RuntimeConsole;
using Elnevel.Players;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace Elnevel.UI
{
    public class LoadGameMenu : MenuWindow
    {
        [SerializeField] private SaveSlotPanel quickSaveSlotPanel;
        [SerializeField] private Transform saveSlotScrollViewContent;
        /// <summary>
        /// Cloned into saveSlotScrollViewContent for each slot index that holds a non-persistent
        /// save; emptySlotTemplate fills every other index.
        /// </summary>
        [SerializeField] private SaveSlotPanel saveSlotTemplate;
        [SerializeField] private SaveSlotPanel emptySlotTemplate;
        /// <summary>
        /// Inspector table that TryGetDifficultyColor matches, ignoring case, against
        /// SaveInfo.difficulty to tint each panel's difficulty label.
        /// </summary>
        [SerializeField] private DifficultyColor[] difficultyColors;
        public GameObject title;
        public GameObject noSaveTitle;

        [Header("Modal Prompt")]
        [SerializeField] private SaveSlotPanel modalSlotPanel;
        [SerializeField] private ModalPrompt modalPrompt;
        [SerializeField] private ModalPrompt.Config modalDeleteConfig;
        [SerializeField] private ModalPrompt.Config modalOutdatedSaveConfig;
        public TextMeshProUGUI yesText;

        [Header("Highlight Colors")]
        [SerializeField] private ColorBlock colors;
        [SerializeField] private Color incompatibilityColor;
        public Button backButton;


        [Header("Sounds")]
        [SerializeField] private SoundAsset loadGameSound;

        public Button deleteButton;
        public Button loadButton;

        // components
        private DifficultySettings DifficultySettings => GameManager.DifficultySettings;
        private SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;
        private UIManager uiManager;
        private MenuCursor menuCursor;
        private FadeImage fadeController;
        /// <summary>
        /// Panels built by the last UpdateSaveSlots call, in slot order 0 to 9; they are destroyed
        /// and rebuilt on each rebuild. The quicksave panel is kept separately and never added
        /// here.
        /// </summary>
        private readonly List<SaveSlotPanel> saveSlotPanels = new List<SaveSlotPanel>();
        /// <summary>
        /// Selected save. Null means nothing is selected: the load and delete buttons are disabled
        /// and the load, delete and prompt paths return early.
        /// </summary>
        private SaveInfo targetSaveInfo;

        public float loadFadeTime = 1.5f;
        public ColorBlock HighlightColors => colors;

        protected override void Awake()
        {
            base.Awake();
            uiManager = GameManager.UIManager;
            menuCursor = uiManager.menuCursor;
            menuManager = uiManager.menuManager;
            fadeController = uiManager.FadeFX;

            // Closed at startup so the prompt appears only when the delete or outdated-save path
            // opens it.
            if (modalPrompt)
            {
                modalPrompt.Close();
            }
        }

        public void OpenDeletePrompt()
        {
            if (targetSaveInfo == null)
            {
                return;
            }

            SetSlotInfo(modalSlotPanel, targetSaveInfo);
            modalPrompt.Open(modalDeleteConfig);
        }

        public void TryLoadGame()
        {
            if (targetSaveInfo == null)
            {
                return;
            }

            // An incompatible version never loads directly; the player sees the outdated-save
            // prompt instead, and its config decides what follows.
            if (SaveLoadManager.IsSaveInfoVersionCompatible(targetSaveInfo))
            {
                StartLoadGame();
            }
            else
            {
                OpenLoadOutdatedSavePrompt();
            }
        }

        public void DeleteSelectedSave()
        {
            if (targetSaveInfo == null)
            {
                return;
            }

            // Deletes the save's folder. A quicksave is also tracked as the manager's quicksave
            // info, so that is cleared too.
            SaveLoadManager.ClearSaveFolder(targetSaveInfo, true);

            if (targetSaveInfo.saveType == SaveInfoType.Quicksave)
            {
                SaveLoadManager.ClearQuickSaveInfo();
            }

            // The deleted save can't stay selected: clearing the target, rebuilding the panels and
            // relocking the buttons leave the menu with no selection.
            targetSaveInfo = null;
            UpdateSaveSlots();
            UpdateButtonLockStates();
        }

        private void OpenLoadOutdatedSavePrompt()
        {
            if (targetSaveInfo == null)
            {
                return;
            }

            SetSlotInfo(modalSlotPanel, targetSaveInfo);
            modalPrompt.Open(modalOutdatedSaveConfig);
        }

        private void Update()
        {
            // While the runtime console is open the menu ignores Escape and skips its highlight
            // refresh.
            if (ConsoleController.Instance.IsOpen)
            {
                return;
            }

            if (isOpen)
            {
                // Escape closes the window, which also closes the modal prompt, and returns before
                // the highlight refresh.
                if (InputManager.WasPressed(InputActions.Escape))
                {
                    CloseWindow();
                    if (selectSound)
                    {
                        menuManager.PlaySound(selectSound);
                    }
                    return;
                }

                // Selection is recomputed from targetSaveInfo each frame rather than stored in the
                // panels. The quicksave panel is selected when the target is the quicksave info,
                // and a slot panel when its index resolves to the target save. Empty slots fail
                // the lookup and stay unselected.
                quickSaveSlotPanel.SetSelected(targetSaveInfo == SaveLoadManager.QuickSaveInfo);
                quickSaveSlotPanel.UpdateHighlight();
                foreach (var slotPanel in saveSlotPanels)
                {
                    bool isSelected = SaveLoadManager.TryGetSaveInfo(slotPanel.GetSlot(), out SaveInfo info) && info == targetSaveInfo;
                    slotPanel.SetSelected(isSelected);
                    slotPanel.UpdateHighlight();
                }

                UpdateButtonLockStates();
            }
        }

        private void UpdateButtonLockStates()
        {
            deleteButton.interactable = targetSaveInfo != null;
            loadButton.interactable = targetSaveInfo != null;
        }

        public override void OpenWindow()
        {
            base.OpenWindow();
            // Rescans and rebuilds the panels on each open, so saves written since the last open
            // appear.
            UpdateSaveSlots();

            // With no save folders UpdateSaveSlots builds no panels, and the no-save title
            // replaces the normal title.
            bool hasSaves = SaveLoadManager.SaveFolderCount > 0;
            title.SetActive(hasSaves);
            noSaveTitle.SetActive(!hasSaves);

            // Each open starts with nothing selected, so load and delete stay disabled until a
            // panel is clicked.
            targetSaveInfo = null;
        }

        public override void CloseWindow()
        {
            base.CloseWindow();
            // Closing the menu also hides any prompt left open over it.
            modalPrompt.Close();
        }

        public void SetTargetSaveSlot(SaveSlotPanel slotPanel)
        {
            SaveInfo saveInfo;

            // The quicksave panel resolves straight to the quicksave info. Unlike the slot path,
            // it selects again even when that save is already the target, which replays the sound.
            if (slotPanel == quickSaveSlotPanel && SaveLoadManager.QuickSaveInfo != null)
            {
                saveInfo = SaveLoadManager.QuickSaveInfo;
            }
            else if (!SaveLoadManager.TryGetSaveInfo(slotPanel.GetSlot(), out saveInfo) || saveInfo == targetSaveInfo)
            {
                return;
            }

            targetSaveInfo = saveInfo;

            if (selectSound)
            {
                menuManager.PlaySound(selectSound);
            }
        }

        private void UpdateSaveSlots()
        {
            if (saveSlotPanels == null)
            {
                throw new System.NullReferenceException("LoadGameMenu: Can't create save slot panels because saveSlotPanels is null!");
            }

            if (saveSlotTemplate == null)
            {
                throw new System.NullReferenceException("LoadGameMenu: Can't create save slot panels because saveSlotTemplate is null!");
            }

            // Refreshes the manager's view of the save files before any of its counts or infos are
            // read below.
            SaveLoadManager.FindSaveFiles();

            // The quicksave panel is hidden and old slot panels destroyed up front, so the early
            // return for zero folders leaves no panels at all.
            quickSaveSlotPanel.gameObject.SetActive(false);

            foreach (var slotPanel in saveSlotPanels)
            {
                Destroy(slotPanel.gameObject);
            }

            saveSlotPanels.Clear();

            if (SaveLoadManager.SaveFolderCount <= 0)
            {
                return;
            }

            if (SaveLoadManager.QuickSaveInfo != null)
            {
                quickSaveSlotPanel.gameObject.SetActive(true);
                SetSlotInfo(quickSaveSlotPanel, SaveLoadManager.QuickSaveInfo);
                quickSaveSlotPanel.SetAsQuicksaveSlot();
            }
            else
            {
                quickSaveSlotPanel.gameObject.SetActive(false);
            }

            // Builds ten panels for indices 0 to 9. Example: saves in slots 0 and 3 give filled
            // panels at positions 0 and 3 and empty-template panels at the other eight. An index
            // holding a persistent save also gets an empty panel.
            for (int i = 0; i < 10; i++)
            {
                SaveSlotPanel slotPanel;
                if (SaveLoadManager.TryGetSaveInfo(i, out SaveInfo info) && info.saveType != SaveInfoType.Persistent) // skip persistent saves
                {
                    slotPanel = Instantiate(saveSlotTemplate, saveSlotScrollViewContent);
                    slotPanel.gameObject.SetActive(true);
                    SetSlotInfo(slotPanel, info);
                }
                else
                {
                    // Create an empty slot panel.
                    slotPanel = Instantiate(emptySlotTemplate, saveSlotScrollViewContent);
                    slotPanel.gameObject.SetActive(true);
                }
                // Both kinds of panel carry their index, so SetTargetSaveSlot and Update can map
                // them back to a SaveInfo through TryGetSaveInfo.
                slotPanel.SetSlotIndex(i);
                saveSlotPanels.Add(slotPanel);
            }
        }

        private void SetSlotInfo(SaveSlotPanel slotPanel, SaveInfo saveInfo)
        {
            slotPanel.SetFileName(saveInfo.name);
            slotPanel.SetFileDescription(saveInfo.GetLongDescription());

            // Difficulty
            Color difficultyColor = Color.gray;
            TryGetDifficultyColor(saveInfo.difficulty, out difficultyColor); // default color
            slotPanel.SetFileDifficulty(saveInfo.difficulty, difficultyColor);

            // Version
            bool isVersionCompatible = SaveLoadManager.IsSaveInfoVersionCompatible(saveInfo);
            Color versionColor = isVersionCompatible ? colors.normalColor : incompatibilityColor;
            slotPanel.SetFileVersion($"version: {saveInfo.version.ToString()}", versionColor);
            slotPanel.ShowCompatibilityText(!isVersionCompatible);

            // Thumbnail
            if (SaveLoadManager.TryGetSaveThumbnail(saveInfo, out Texture2D image))
            {
                slotPanel.SetThumbnailImage(image);
            }
        }

        private bool TryGetDifficultyColor(string difficulty, out Color color)
        {
            // Returns the first entry whose name matches under the invariant culture, ignoring
            // case. Example: difficulty "hard" matches an entry named "Hard". With no match the
            // color stays gray and the result is false.
            color = Color.gray;

            foreach (var diffColor in difficultyColors)
            {
                if (string.Equals(difficulty, diffColor.Name, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    color = diffColor.Color;
                    return true;
                }
            }

            return false;
        }

        public void StartLoadGame()
        {
            // Ignored while a load transition runs, so repeated clicks start only one coroutine.
            // LoadGameTransition sets inTransition before its first yield, which still runs inside
            // the StartCoroutine call.
            if (inTransition)
            {
                return;
            }

            if (targetSaveInfo != null)
            {
                if (loadGameSound)
                {
                    soundSource.Play(loadGameSound);
                }

                StartCoroutine(LoadGameTransition(targetSaveInfo));
            }
        }

        private IEnumerator LoadGameTransition(SaveInfo saveInfo)
        {
            // Hides the cursor, closes the menus and starts the fade at once. Any existing player
            // is put into the Wait control mode for the duration.
            inTransition = true;
            menuCursor.SetShow(false);
            menuManager.CloseMenus();
            uiManager.HideVersionText();
            fadeController.FadeToBlack(loadFadeTime);

            var player = GameManager.Player;
            if (player)
            {
                player.Control.SetControlMode(PlayerControlModes.Wait);
            }

            // Counts unscaled time, so the wait still ends when Time.timeScale is zero. With
            // loadFadeTime 1.5 at 60 frames per second it lasts about 90 frames, the same length
            // as the fade started above.
            float delayTimer = 0.0f;
            while (delayTimer < loadFadeTime)
            {
                delayTimer += Time.unscaledDeltaTime;
                yield return null;
            }
            // Waits for the end of that frame so the frame is rendered before LoadGame runs.
            yield return new WaitForEndOfFrame();

            SaveLoadManager.LoadGame(saveInfo);
            // Reset only after LoadGame returns.
            inTransition = false;
        }

        [System.Serializable]
        public class DifficultyColor
        {
            public string Name;
            public Color Color;
        }
    }
}
