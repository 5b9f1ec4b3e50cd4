/*
 * Builds and drives the save screen. It lists ten numbered slots, lets the player target one, and
 * saves to it, overwrites it after a modal prompt, or deletes it. targetSaveInfo is the shared
 * selection that the buttons, prompts and save calls read; an empty slot gets a placeholder record
 * so it can still be saved to. When a Phonograph is assigned, the window slides and fades in and
 * out through UpdateAnimation, and if music is enabled it switches to the menu track and later
 * restores the previous one. Opening pauses the game with pauseFlags and puts the player in menu
 * control, and closing undoes both.
 */
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class SaveGameMenu : MenuWindow
    {
        /// <summary>
        /// Inspector pair that maps a difficulty name to the color of its label;
        /// TryGetDifficultyColor matches the name case-insensitively.
        /// </summary>
        [System.Serializable]
        public class DifficultyColor
        {
            public string Name;
            public Color Color;
        }
        [SerializeField][EnumMask] GamePauseFlags pauseFlags = GamePauseFlags.All;
        [SerializeField] Transform saveSlotScrollViewContent;
        [SerializeField] SaveSlotPanel saveSlotTemplate, emptySlotTemplate;
        [SerializeField] DifficultyColor[] difficultyColors;
        /// <summary>
        /// Multiplies unscaled frame time into animation progress from 0 to 1. At 10 the slide
        /// lasts about 0.1 s, but each frame advances at most 0.1, so it never takes fewer than ten
        /// frames.
        /// </summary>
        [SerializeField] float animationSpeed = 10.0f;

        [HeaderAttribute("Modal Prompt")]
        [SerializeField] SaveSlotPanel modalSlotPanel;
        [SerializeField] ModalPrompt modalPrompt;
        [SerializeField] ModalPrompt.Config modalDeleteConfig, modalOverwriteConfig;

        [HeaderAttribute("Highlight Colors")]
        [SerializeField] ColorBlock colors;
        [SerializeField] Color incompatibilityColor;

        [HeaderAttribute("Phonograph Animation")]
        [SerializeField] AnimationCurve animationCurve;
        [SerializeField] float fadeTime = 0.5f;
        [SerializeField] SoundAsset animateOpenSound;
        [SerializeField] SoundAsset hoverSlotSound, selectSlotSound,
            saveSlotSound, slotOverwriteSound, deleteSlotSound;
        [SerializeField] SoundAsset closeWindowSound;

        [HeaderAttribute("Sound")]
        [SerializeField] float hoverSoundCooldown = 0.1f;
        [SerializeField] float musicFadeTime = 2.5f;

        [HeaderAttribute("Music")]
        [SerializeField] bool playMusic;
        [SerializeField] string menuMusicId;

        public GameObject title, noSaveTitle;
        public TextMeshProUGUI yesText;
        public Button backButton, deleteButton, saveButton;
        public ColorBlock HighlightColors => colors;
        DifficultySettings DifficultySettings => GameManager.DifficultySettings;
        SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;
        MusicManager MusicManager => GameManager.MusicManager;
        UIManager UIManager => GameManager.UIManager;
        public Phonograph Phonograph { get; set; }
        /// <summary>
        /// Slot index whose panel is drawn as selected; -1 means none.
        /// </summary>
        int selectedSlot = -1;
        /// <summary>
        /// Panels built for the current slot list; each UpdateSaveSlots call destroys them and
        /// builds new ones.
        /// </summary>
        private readonly List<SaveSlotPanel> saveSlotPanels = new(); 
        private RectTransform menuRectTransform;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// The save that the buttons and prompts act on; null until a slot is targeted, and null
        /// again after the menu opens or a save is deleted.
        /// </summary>
        private SaveInfo targetSaveInfo;
        private AnimationState animationState = AnimationState.None;
        private float animationTimer = 0.0f, hoverSoundTimer = 0.0f;
        /// <summary>
        /// Backup of the track that was playing when the menu opened; a normal close restores it.
        /// </summary>
        private bool hasLastMusic = false;
        private float lastMusicTime;
        private string lastMusicId;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Get content rect component.
            menuRectTransform = GetComponent<RectTransform>();
            // Adds a CanvasGroup when there is none, because the animation uses it for alpha and
            // for blocking input.
            if (!TryGetComponent(out canvasGroup))
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // Ensure prompt is closed.
            if (modalPrompt)
                modalPrompt.Close();
        }
        /// <summary>
        /// The hover cooldown counts down before the console check, so it keeps running while the
        /// console is open. Pressing escape closes the menu and skips the highlight pass for that
        /// frame.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Update sound timer.
            if (hoverSoundTimer > 0.0f)
                hoverSoundTimer -= Time.unscaledDeltaTime;

            // Don't run updates if the console is open.
            if (ConsoleController.Instance.IsOpen)
                return;
            UpdateAnimation();

            // Exit menu if cancel pressed and is open.
            if (isOpen && Input.InputManager.WasPressed(Input.InputActions.Escape))
            {
                CloseWindow();
                PlaySelectSound();
                return;
            }

            // Update highlight states.
            foreach (SaveSlotPanel slot in saveSlotPanels)
            {
                // Each panel compares its own slot index with selectedSlot and fades its highlight
                // toward the matching color.
                int index = slot.GetSlot();
                slot.SetSelected(index == selectedSlot);
                slot.UpdateHighlight();
            }
            // Update button lock state.
            UpdateButtonLockStates();
        }

        /// <summary>
        /// Both prompt openers copy the targeted save into the modal's slot panel, so the player
        /// sees which save is affected; without a target they do nothing.
        /// </summary>
        public void OpenDeletePrompt()
        {
            if (targetSaveInfo == null)
                return;
            SetSlotInfo(modalSlotPanel, targetSaveInfo);
            modalPrompt.Open(modalDeleteConfig);
        }
        public void OpenOverwritePrompt()
        {
            if (targetSaveInfo == null)
                return;
            SetSlotInfo(modalSlotPanel, targetSaveInfo);
            modalPrompt.Open(modalOverwriteConfig);
        }
        public void DeleteSelectedSave()
        {
            if (targetSaveInfo == null)
                return;
            // Removes the save's folder, and a quicksave also has its quick-save record cleared.
            // The slot list is then rebuilt from disk and the target is cleared, which disables
            // both buttons.
            SaveLoadManager.ClearSaveFolder(targetSaveInfo, true);
            if (targetSaveInfo.saveType == SaveInfoType.Quicksave)
                SaveLoadManager.ClearQuickSaveInfo();

            targetSaveInfo = null;
            UpdateSaveSlots();
            UpdateButtonLockStates();
        }
        public void PlayHoverSlotSound()
        {
            // Silent during the open and close animations and while the cooldown runs; with a 0.1
            // s cooldown, two hovers 0.05 s apart play one sound.
            if (hoverSoundTimer > 0.0f || animationState != AnimationState.None)
                return;
            if (hoverSlotSound)
                menuManager.SoundSource.Play(hoverSlotSound);
            hoverSoundTimer = hoverSoundCooldown;
        }
        /// <summary>
        /// Sets the entering state, zero alpha and the off-screen anchor before OpenWindow, so the
        /// first visible frame starts from below rather than at the center. 0.5 + -0.75 puts the
        /// anchor at y = -0.25, below the parent's bottom edge.
        /// </summary>
        public void AnimateOpen()
        {
            TryInitialize();
            animationTimer = 0.0f;
            animationState = AnimationState.Entering;
            if (canvasGroup) canvasGroup.alpha = 0.0f;
            Vector2 anchor = new(0.5f, 0.5f + -0.75f);
            menuRectTransform.anchorMin = anchor;
            menuRectTransform.anchorMax = menuRectTransform.anchorMin;
            OpenWindow();
            if (animateOpenSound)
                soundSource.Play(animateOpenSound);
        }
        /// <summary>
        /// Only starts the exit; UpdateAnimation fades and slides the window out and closes it once
        /// the timer reaches 1.
        /// </summary>
        public void AnimateClosed()
        {
            animationTimer = 0.0f;
            animationState = AnimationState.Exiting;
        }

        void UpdateButtonLockStates()
        {
            // Save is enabled for any target, including an empty slot's placeholder. Delete also
            // needs a non-empty DirectoryPath, and the && keeps targetSaveInfo from being read
            // when it is null.
            bool lockButtons = targetSaveInfo != null;
            saveButton.interactable = lockButtons;
            deleteButton.interactable = lockButtons && !string.IsNullOrEmpty(targetSaveInfo.DirectoryPath);
        }
        void UpdateAnimation()
        {
            // The frame step is capped at 0.1, so one long frame cannot skip most of the
            // animation.
            float deltaTime = Mathf.Min(0.1f, Time.unscaledDeltaTime * animationSpeed);

            // Update timer.
            if (animationState != AnimationState.None)
                animationTimer += deltaTime;

            // Only interactable while not animating.
            canvasGroup.interactable = animationState == AnimationState.None;
            canvasGroup.blocksRaycasts = animationState == AnimationState.None;

            // Update interpolation.
            float interpolation = animationCurve.Evaluate(Mathf.Clamp01(animationTimer));
            // Progress mirrored through the curve for the exit fade; with a linear curve,
            // interpolation 0.3 gives 0.7, so alpha falls as the window slides out.
            float interpolationOffset = animationCurve.Evaluate(Mathf.Clamp01(1.0f - interpolation));

            switch (animationState)
            {
                case AnimationState.Entering:
                    // Update window alpha.
                    canvasGroup.alpha = interpolation;

                    // Update slide.
                    Vector2 outOfScreenAnchor = new(0.5f, 0.5f + -0.75f);
                    Vector2 centerAnchor = new(0.5f, 0.5f);
                    // The anchor's y goes from -0.25 to 0.5; at interpolation 0.5 it is -0.25 +
                    // 0.5 × 0.75 = 0.125.
                    menuRectTransform.anchorMin = Vector2.Lerp(outOfScreenAnchor, centerAnchor, interpolation);
                    menuRectTransform.anchorMax = menuRectTransform.anchorMin;

                    // Transition effects.
                    menuManager.BackgroundVignette.FadeFromClear(fadeTime);
                    // The timer is not clamped here, so the state ends on the first frame the
                    // timer reaches or passes 1.
                    if (animationTimer >= 1.0f)
                    {
                        // Set default state.
                        animationState = AnimationState.None;
                    }
                    break;
                case AnimationState.Exiting:
                    // Update window alpha.
                    canvasGroup.alpha = interpolationOffset;

                    // Animation update.
                    Vector2 centerAnchor2 = new(0.5f, 0.5f);
                    Vector2 outOfScreenAnchor2 = new(0.5f, 0.5f + -0.75f);
                    menuRectTransform.anchorMin = Vector2.Lerp(centerAnchor2, outOfScreenAnchor2, interpolation);
                    menuRectTransform.anchorMax = menuRectTransform.anchorMin;

                    // Transition effects.
                    menuManager.BackgroundVignette.FadeToClear(fadeTime);
                    // The state is reset to None before CloseWindow is called, because CloseWindow
                    // returns early while the state is Exiting. Phonograph is already null at this
                    // point, so that call takes the normal close path.
                    if (animationTimer >= 1.0f)
                    {
                        // Set default state.
                        animationState = AnimationState.None;
                        // Close the window to let any overlaps update.
                        CloseWindow();
                    }
                    break;
                default:
                case AnimationState.None:
                    break;
            }
        }

        public override void OpenWindow()
        {
            // Each opening rebuilds the slots from disk and clears the selection, so an old target
            // never carries over.
            if (!isOpen)
            {
                base.OpenWindow();

                // Set player state.
                if (GameManager.Player)
                    GameManager.Player.Control.SetControlMode(Players.PlayerControlModes.Menu);

                // Update save slots.
                UpdateSaveSlots();

                GameManager.SetPause(true, pauseFlags);

                title.SetActive(true);

                selectedSlot = -1;
                targetSaveInfo = null;

                // Play music.
                if (Phonograph != null && playMusic)
                {
                    // Backup track.
                    if (MusicManager.IsPlaying)
                    {
                        lastMusicId = MusicManager.TrackId;
                        lastMusicTime = MusicManager.TrackTime;
                        hasLastMusic = true;
                    }

                    MusicManager.SetSaveOption(MusicSaveOption.Last);
                    MusicManager.PlayTrack(menuMusicId, musicFadeTime);
                }
                else hasLastMusic = false;
            }
        }
        public override void CloseWindow()
        {
            // Ignored before initialization and while the exit animation runs, so repeated close
            // requests don't restart it.
            if (!HasInitialized || animationState == AnimationState.Exiting)
                return;
            // Animate closing.
            if (Phonograph)
            {
                AnimateClosed();
                Phonograph = null;
                GameManager.SetPause(false, pauseFlags);
                // Set player state.
                if (GameManager.Player)
                    GameManager.Player.Control.SetControlMode(Players.PlayerControlModes.FirstPerson);
                // Play close sound.
                if (closeWindowSound) menuManager.PlaySound(closeWindowSound);
            }
            // Close window normally.
            else
            {
                // Read before base.CloseWindow runs, because the unpause below needs the state
                // from before the close.
                bool wasOpen = isOpen;
                base.CloseWindow();
                modalPrompt.Close();

                // Resume game, only when this menu had paused it.
                if (wasOpen)
                    GameManager.SetPause(false, pauseFlags);

                // Reset player state.
                if (GameManager.Player)
                    GameManager.Player.Control.SetControlMode(Players.PlayerControlModes.FirstPerson);

                // Reset phonograph reference.
                Phonograph = null;

                // Reset animation.
                animationTimer = 0.0f;
                // Puts the window back at full alpha and centered, so a later OpenWindow without
                // AnimateOpen shows it in place.
                animationState = AnimationState.None;
                if (canvasGroup) canvasGroup.alpha = 1.0f;
                menuRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                menuRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                menuRectTransform.anchoredPosition = Vector2.zero;

                // Stop music.
                if (playMusic)
                {
                    // Restore music.
                    if (hasLastMusic)
                    {
                        // Resumes the backed-up track from its saved time with a fade; without a
                        // backup, the menu track fades out instead.
                        MusicManager.PlayTrack(lastMusicId, true, lastMusicTime, 0, musicFadeTime);
                        hasLastMusic = false;
                    }
                    // Stop playing.
                    else MusicManager.StopTrack(false, musicFadeTime);
                    MusicManager.SetSaveOption(MusicSaveOption.Active);
                }

                SaveLoadManager.ClearScreenshot();
            }
        }

        /// <summary>
        /// Targeting the same stored save again returns early, with no sound. An empty slot gets a
        /// placeholder named Empty at version 0.0.0 that carries the slot index, which TrySaveGame
        /// then uses as the destination.
        /// </summary>
        public void SetTargetSaveSlot(SaveSlotPanel slotPanel)
        {
            if (SaveLoadManager.TryGetSaveInfo(slotPanel.GetSlot(), out SaveInfo saveInfo))
            {
                if (saveInfo == targetSaveInfo)
                    return;
                targetSaveInfo = saveInfo;
            }
            else
            {
                targetSaveInfo = new SaveInfo("Empty", new SaveVersion(0, 0, 0));
                targetSaveInfo.saveSlot = slotPanel.GetSlot();
            }

            selectedSlot = slotPanel.GetSlot();
            if (selectSlotSound)
                soundSource.Play(selectSlotSound);
        }
        private void UpdateSaveSlots()
        {
            if (saveSlotPanels == null)
                throw new System.NullReferenceException($"SaveGameMenu: Can't create save slot panels because saveSlotPanels is null!");
            // Throws rather than building a partial list when the template is unassigned.
            if (saveSlotTemplate == null)
                throw new System.NullReferenceException($"SaveGameMenu: Can't create save slot panels because saveSlotTemplate is null!");

            // Find all save files.
            SaveLoadManager.FindSaveFiles();
            // Remove old save panels.
            foreach (SaveSlotPanel panel in saveSlotPanels)
                Destroy(panel.gameObject);
            // The list is emptied so the loop below refills it with exactly ten panels.
            saveSlotPanels.Clear();

            // Update all save slots.
            _ = SaveLoadManager.SaveFolderCount;
            // Slot indexes are fixed at 0 to 9, and every panel gets its index and the hover-sound
            // handler.
            for (int i = 0; i < 10; i++)
            {
                SaveSlotPanel slot;

                // A slot shows as filled only when it holds a save that is neither persistent nor
                // a quicksave; otherwise the empty template is used.
                if (SaveLoadManager.TryGetSaveInfo(i, out SaveInfo saveInfo) &&
                    saveInfo.saveType != SaveInfoType.Persistent && saveInfo.saveType != SaveInfoType.Quicksave)
                {
                    slot = Instantiate(saveSlotTemplate, saveSlotScrollViewContent);
                    slot.gameObject.SetActive(true);
                    SetSlotInfo(slot, saveInfo);
                }
                else
                {
                    slot = Instantiate(emptySlotTemplate, saveSlotScrollViewContent);
                    slot.gameObject.SetActive(true);
                    slot.SetSlotIndex(i); // Set index of empty slot.
                }

                slot.OnHoverSelect += PlayHoverSlotSound;
                slot.SetSlotIndex(i);
                saveSlotPanels.Add(slot);
            }
        }
        /// <summary>
        /// Fills a panel from a save record; it serves both the list slots and the modal prompt's
        /// panel. The version line uses the normal highlight color when the save is compatible and
        /// incompatibilityColor otherwise, and the compatibility notice shows only in the
        /// incompatible case. A thumbnail is set only when one is found.
        /// </summary>
        void SetSlotInfo(SaveSlotPanel slotPanel, SaveInfo saveInfo)
        {
            // Set file name and description.
            slotPanel.SetFileName(saveInfo.name);
            slotPanel.SetFileDescription(saveInfo.GetLongDescription());

            // Set difficulty with associated color.
            Color difficultyColor = Color.gray;
            TryGetDifficultyColor(saveInfo.difficulty, out difficultyColor);
            slotPanel.SetFileDifficulty(saveInfo.difficulty, difficultyColor);

            // Set save version.
            bool isVersionCompatible = SaveLoadManager.IsSaveInfoVersionCompatible(saveInfo);
            Color compatibleColor = isVersionCompatible ? colors.normalColor : incompatibilityColor;
            slotPanel.SetFileVersion($"version: {saveInfo.version.ToString()}", compatibleColor);
            slotPanel.ShowCompatibilityText(!isVersionCompatible);

            // Set save screenshot.
            if (saveInfo != null && SaveLoadManager.TryGetSaveThumbnail(saveInfo, out Texture2D texture))
                slotPanel.SetThumbnailImage(texture);
        }
        /// <summary>
        /// The first case-insensitive name match wins; with no match, or an empty color list, the
        /// color stays gray and the method returns false.
        /// </summary>
        bool TryGetDifficultyColor(string difficulty, out Color color)
        {
            color = Color.gray;
            foreach (var c in difficultyColors)
            {
                // Return new color found.
                if (string.Equals(difficulty, c.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    color = c.Color;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Button entry point that saves to the targeted slot and asks before overwriting.
        /// </summary>
        public void TrySaveGame()
        {
            if (targetSaveInfo == null)
                return;
            TrySaveGame(targetSaveInfo.saveSlot, false);
        }
        /// <summary>
        /// If the slot already holds a save, this opens the overwrite prompt unless overwriteSave
        /// is true, which ConfirmOverwriteSave passes. Otherwise it unpauses, restores first-person
        /// control, saves through the Phonograph when one is set, and closes; if the Phonograph is
        /// still assigned, that close is animated.
        /// </summary>
        public void TrySaveGame(int saveSlot, bool overwriteSave)
        {
            if (targetSaveInfo == null)
                return;

            // Check if the save already exists.
            if (!overwriteSave && SaveLoadManager.TryGetSaveInfo(saveSlot, out _))
            {
                OpenOverwritePrompt();
                return;
            }

            if (saveSlotSound)
                menuManager.PlaySound(saveSlotSound);

            // Resume game.
            GameManager.SetPause(false, pauseFlags);

            // Enable player controls.
            if (GameManager.Player)
                GameManager.Player.Control.SetControlMode(Players.PlayerControlModes.FirstPerson);

            // Save game.
            if (Phonograph)
                Phonograph.SaveGame(saveSlot);
            CloseWindow();
        }
        public void ConfirmOverwriteSave()
        {
            TrySaveGame(targetSaveInfo.saveSlot, true);
        }
        private enum AnimationState
        {
            None, Entering, Exiting
        }
    }
}
