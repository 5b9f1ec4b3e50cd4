/*
 * Tracks the game's state in static fields, so the current, last and pending states are shared by
 * all instances and survive scene changes. SetState records the previous state and runs an entry
 * handler for the new one. TryApplyNextState defers a change while the game is paused, and
 * ApplyNextState later applies and clears it. The Paused and Playing handlers stop or resume only
 * the subsystems selected by the pause flags, and they save and restore the player's control mode.
 * Level transitions save persistent state before loading, and a game reset chooses between the
 * slot save, the quick save or a reload.
 */
using System;
using UnityEngine;
using Elnevel;
using Elnevel.UI;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;

namespace Elnevel
{
    public class GameStateManager : MonoBehaviour
    {
        public static System.Action OnStartGame;
        public static System.Action OnLoadGame;
        public static System.Action OnReloadGame;
        /// <summary>
        /// False while the save system is restoring persistent state, so setup that should not run
        /// during a restore can check it.
        /// </summary>
        public static bool AllowStartSetup{get{ return !GameManager.SaveLoadManager.RestoringPersistentState; }}
        public GameStates startState = GameStates.Playing;
        public bool reloadOnDeath;

        private bool gameInProgress = false;
        private bool developerMode = false;
        private bool inNewGameInitialization = false;
        private GamePauseFlags pauseFlags;
        private float gameTime;

        /// <summary>
        /// Static, so state values carry over from scene to scene; GameStartBehaviour relies on
        /// this when it applies states after a scene loads.
        /// </summary>
        private static GameStates currentState = GameStates.None;
        private static GameStates lastState = GameStates.None;
        private static GameStates nextState = GameStates.None;
        private static string newGameLevel = "Demo";

        private PlayerEntity player;
        private SaveLoadManager saveLoadManager;
        private LevelManager levelManager;

        private AmbienceManager AmbienceManager { get { return GameManager.WorldManager.AmbienceManager; } }
        private MusicManager MusicManager { get { return GameManager.MusicManager; } }
        private SoundManager SoundManager { get { return GameManager.SoundManager; } }
        private UIManager UIManager { get { return GameManager.UIManager; } }

        public bool GameInProgress { get { return gameInProgress; } }
        public float GameTime { get { return gameTime; } }
        public bool DeveloperMode { get { return developerMode; } }

        public static GameStates CurrentState { get { return currentState; } }
        public static GameStates LastState { get { return lastState; } }
        public static GameStates NextState { get { return nextState; } }

        private void Awake()
        {
            saveLoadManager = GameManager.SaveLoadManager;
            levelManager = GameManager.LevelManager;
        }

        /// <summary>
        /// Set game state and trigger events associated with new state
        /// </summary>
        public bool SetState(GameStates nextState)
        {
            // Inside SetState, nextState is the parameter, which hides the static pending field.
            // Setting the current state again returns false and runs no handler.
            if (nextState != currentState)
            {
                lastState = currentState;
                currentState = nextState;

                switch (currentState)
                {
                    case GameStates.Title: OnTitle(); break;
                    case GameStates.Loading: OnLoading(); break;
                    case GameStates.Playing: OnPlaying(); break;
                    case GameStates.Paused: OnPaused(); break;
                    case GameStates.Death: OnDeath(); break;
                    // Wait only restores the time scale; any state without a case, such as None,
                    // runs no handler.
                    case GameStates.Wait: Time.timeScale = GameManager.TimeScale; break;
                }

                // gameInProgress turns on the first time Playing is entered; OnTitle and
                // OnGameReset turn it off.
                if (currentState == GameStates.Playing && !gameInProgress)
                    gameInProgress = true;

                return true;
            }

            return false;
        }

        public void SetCurrentStateToNext()
        {
            // A later ApplyNextState then finds no change, so it runs no handler and just clears
            // the pending state.
            nextState = currentState;
        }

        public void ApplyNextState()
        {
            // If nothing was stored, the pending state is None and the game switches to None,
            // which runs no handler.
            SetState(nextState);
            nextState = GameStates.None;
        }

        /// <summary>
        /// Store state to be set later
        /// </summary>
        public void SetNextState(GameStates state)
        {
            nextState = state;
        }

        /// <summary>
        /// Directly set game state, or stores the next state if game is currently paused
        /// </summary>
        public void TryApplyNextState(GameStates state)
        {
            // While paused, the state is only stored; it takes effect when ApplyNextState is
            // called.
            if (GameManager.IsPaused)
                SetNextState(state);
            else
                SetState(state);
        }

        /// <summary>
        /// Revert to last known state
        /// </summary>
        public bool SetLastState()
        {
            // Since lastState updates on every change, repeated calls alternate: Playing→Paused,
            // then SetLastState gives Playing with lastState now Paused.
            return SetState(lastState);
        }

        public void SetPauseFlags(GamePauseFlags pauseFlags)
        {
            this.pauseFlags = pauseFlags;
        }

        private bool HasFlag(GamePauseFlags pauseFlags)
        {
            // True when any requested bit is set, not all of them.
            return (this.pauseFlags & pauseFlags) != 0;
        }

        public void SetDeveloperMode(bool mode)
        {
            developerMode = mode;
        }

        public void TransitionToTargetLevel(string levelName, int connectionIndex)
        {
            // Saving happens only during a game in progress, so leaving the title level writes
            // nothing. The current level is saved before the target level's state is preloaded.
            if (gameInProgress)
            {
                saveLoadManager.SavePersistentState();
                saveLoadManager.PreloadLevelPersistentState(levelName);
                AmbienceManager.Stop(true);
                MusicManager.StopTrack(true);
                UIManager.HideVersionText();
                UIManager.ClearText();
            }

            levelManager.LoadLevel(levelName, connectionIndex);
        }

        public void TransitionToTargetLevel(string levelName, int connectionIndex, int doorType)
        {

        }

        private void OnTitle()
        {
            // Restores the time scale and unpauses sound, whatever the pause flags were.
            Time.timeScale = GameManager.TimeScale;
            SoundManager.SetPause(false);
            UIManager.HideUI();
            UIManager.menuCursor.SetShow(true);
            UIManager.inGameHUD.SetShown(HUDFlags.Cursor);
            UIManager.ShowVersionText();
            gameInProgress = false;
            MusicManager.StopTrack(true);
        }

        /// <summary>
        /// Clean up and UI before or during a level transition
        /// </summary>
        private void OnLoading()
        {
            UIManager.TextCreditWindow.ClearPrompts();
            UIManager.TextPromptWindow.ClearPrompts();
            UIManager.CaptionWindow.ClearChannels();
            UIManager.inGameHUD.Hide();
            UIManager.inGameHUD.SetDeveloperFlags(HUDFlags.None);
            AmbienceManager.Stop(false);
            MusicManager.StopTrack();
        }

        /// <summary>
        /// Clean up and enable/disable UI before a map transition
        /// </summary>
        private void OnTransition()
        {
            UIManager.TextCreditWindow.ClearPrompts();
            UIManager.TextPromptWindow.ClearPrompts();
            UIManager.CaptionWindow.ClearChannels();
            UIManager.inGameHUD.Hide();
            UIManager.inGameHUD.SetDeveloperFlags(HUDFlags.None);
            AmbienceManager.Stop(false);
            MusicManager.StopTrack();
        }

        /// <summary>
        /// Continue from loaded game
        /// </summary>
        private void OnPlaying()
        {
            // Each subsystem is resumed only if its pause flag is set, mirroring OnPaused, so
            // unflagged systems keep running through a pause.
            if (HasFlag(GamePauseFlags.Timescale)) Time.timeScale = GameManager.TimeScale;
            if (HasFlag(GamePauseFlags.Sound)) SoundManager.SetPause(false);
            if (HasFlag(GamePauseFlags.Music)) MusicManager.SetPaused(false);

            player = GameManager.Player;
            if (player)
            {
                // Applies the mode stored by OnPaused, or FirstPerson as queued by
                // GameStartBehaviour, and re-enables any open readable window or journal.
                player.Control.ApplyNextControlMode();
                if (player.Interact.InteractMode == InteractMode.Examine)
                {
                    player.Interact.ReadableWindow.ToggleInteractable(true);
                }
                if (player.Equipment.IsJournalOpen && player.Equipment.TryGetJournal(out PlayerJournal journal))
                {
                    journal.SetInteractive(true);
                }
            }
        }

        /// <summary>
        /// Pause game state and show menu
        /// </summary>
        private void OnPaused()
        {
            if (HasFlag(GamePauseFlags.Timescale)) Time.timeScale = 0f;
            if (HasFlag(GamePauseFlags.Sound)) SoundManager.SetPause(true);
            if (HasFlag(GamePauseFlags.Music)) MusicManager.SetPaused(true);

            player = GameManager.Player;
            if (player)
            {
                // Saves the current control mode before switching to Menu, so OnPlaying can
                // restore it on resume.
                player.Control.SetNextControlMode(player.Control.ControlMode);
                if (player.Interact.InteractMode == InteractMode.Examine)
                {
                    player.Interact.ReadableWindow.ToggleInteractable(false);
                }
                if (player.Equipment.IsJournalOpen && player.Equipment.TryGetJournal(out PlayerJournal journal))
                {
                    journal.SetInteractive(false);
                }
                player.Control.SetControlMode(PlayerControlModes.Menu);
                // Pending movement input is cancelled so it does not carry over once play resumes.
                player.movement.CancelInput();
            }
        }

        private void OnDeath()
        {

        }

        public void OnGameReset()
        {
            AmbienceManager.Stop(true);
            MusicManager.StopTrack(true);

            bool loaded = false;
            // Looks for saves only when at least one save folder exists; otherwise it falls
            // through to a reload.
            if (saveLoadManager.SaveFolderCount > 0)
            {
                SaveInfo qsInfo = saveLoadManager.QuickSaveInfo;
                bool hasQuickSave = qsInfo != null;
                int slot = saveLoadManager.CurrentSaveSlot;
                bool hasSlot = saveLoadManager.TryGetSaveInfo(slot, out SaveInfo saveInfo);
                bool loadSlot = false;

                // The timestamps are compared only when the quick save belongs to the current
                // slot; loadSlot is true only when both dates parse and the quick save is newer.
                if (hasQuickSave && hasSlot && qsInfo.saveSlot == slot)
                {
                    bool parseSlot = saveLoadManager.TryParseDateTime(saveInfo, out DateTime saveTime);
                    bool parseQS = saveLoadManager.TryParseDateTime(qsInfo, out DateTime qsTime);

                    if (parseSlot && parseQS)
                        loadSlot = qsTime > saveTime;
                }

                // If loadSlot is false and the slot has info, the slot save loads. Otherwise a
                // quick save is used if present, for example when it is newer than the slot save
                // or when the slot has no info.
                if (!loadSlot && hasSlot)
                {
                    saveLoadManager.LoadGame(saveLoadManager.CurrentSaveSlot);
                    loaded = true;
                }
                else if (hasQuickSave)
                {
                    saveLoadManager.QuickLoad();
                    loaded = true;
                }
            }

            // With nothing loaded, developer mode reloads the current level and normal play
            // returns to the title level.
            if (!loaded)
            {
                // Never saved game before, just start level over again
                if (DeveloperMode)
                    levelManager.ReloadLevel();
                else
                    levelManager.LoadTitleLevel();
            }

            // Cleared on every path, so the next entry into Playing marks the game as in progress
            // again.
            gameInProgress = false;
        }
    }
}
