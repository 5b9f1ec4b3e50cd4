/*
 * Runs the startup sequence for a scene in a fixed order. Awake finds or creates the GameManager
 * and console and caches manager references. Start picks a start method: a pending static override
 * wins over the inspector value. It then runs one setup path, which places the player at a marker
 * where needed, loads any saved state, notifies GameLoopComponents and moves GameStateManager to
 * the next state. Physics simulation is off from Awake until a path re-enables it. LastStartMethod
 * and LastTransition record what ran, for later HasStartupFlag checks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.UI;
using Elnevel.Levels;
using Elnevel.World.Rooms;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Rendering;
using Elnevel.Languages;
using Elnevel.RuntimeConsole;
using Elnevel.World;

namespace Elnevel
{
    /// <summary>
    /// Handles initialization sequence on Awake, including references and managers
    /// </summary>
    public class GameStartBehaviour : MonoBehaviour
    {
        /// <summary>
        /// One-shot override for the inspector StartMethod; Start copies it in and resets it to
        /// None, so it affects only the next scene that starts.
        /// </summary>
        public static GameStartupMethods NextStartMethod = GameStartupMethods.None;
        /// <summary>
        /// Written by Start after it launches a setup path; HasStartupFlag reads this static value
        /// rather than the instance StartMethod.
        /// </summary>
        public static GameStartupMethods LastStartMethod = GameStartupMethods.None;
        public GameStartupMethods StartMethod;

        /// <summary>
        /// Read by StartFromTransition into transition; it is never reset here, so it keeps its
        /// value until it is assigned again.
        /// </summary>
        public static LevelTransitionType NextTransition = LevelTransitionType.None;
        public static LevelTransitionType LastTransition = LevelTransitionType.None;

        public GameSetup gameSetup;
        public LevelSetupConfig levelSetupConfig;

        /// <summary>
        /// Taken from the inspector StartMethod in Awake, which runs before Start applies
        /// NextStartMethod, so it reflects the scene's configured method.
        /// </summary>
        private bool isTitleLevel = false;
        /// <summary>
        /// Set true by each path except Splash and TitleMenu; New game and Developer set it before
        /// their frame wait, while Transition and Save set it at the very end.
        /// </summary>
        private bool hasLoadedState = false;
        /// <summary>
        /// True while saved level state is being restored: from the Save path's start to its end,
        /// and in the Transition path only when the current level has stored state.
        /// </summary>
        private bool isLoadingState = false;

        /// <summary>
        /// Assigned only in StartFromTransition; other paths leave it unchanged, so LastTransition
        /// then gets whatever this field already held.
        /// </summary>
        private LevelTransitionType transition;

        private EntityManager entityManager;
        private GameManager gameManager;
        private GameStateManager gameStateManager;
        private LevelManager levelManager;
        private SaveLoadManager saveLoadManager;
        private PersistentState persistentState;
        private SettingsManager settingsManager;
        private MenuCursor menuCursor;
        private MenuManager menuManager;
        private PostProcessManager postProcessManager;
        private ConsoleController console;
        private PlayerEntity player;

        /// <summary>
        /// True for the New game and Developer methods, which both start without loading saved
        /// state.
        /// </summary>
        public bool InNewGameSetup { get { return StartMethod == GameStartupMethods.NewGame || StartMethod == GameStartupMethods.Developer; } }
        public bool IsLoadingState{ get { return isLoadingState; }}
        public bool HasLoadedState{ get { return hasLoadedState; }}

        private AmbienceManager AmbienceManager { get { return GameManager.WorldManager.AmbienceManager; } }
        private LevelManager LevelManager { get { return GameManager.LevelManager; } }
        private MusicManager MusicManager { get { return GameManager.MusicManager; } }
        private CaptionManager CaptionManager { get { return GameManager.CaptionManager; } }
        private UIManager UIManager { get { return GameManager.UIManager; } }
        private RenderManager RenderManager { get { return GameManager.RenderManager; } }
        private SoundManager SoundManager { get { return GameManager.SoundManager; } }

        private void Awake()
        {
            // The manager references below are all read through gameManager, so it must resolve
            // before anything else in Awake.
            gameManager = GetGameManager();
            console = GetConsole();

            // Ensure physics is disabled
            UnityEngine.Physics.autoSimulation = false;

            levelManager = gameManager.levelManager;
            saveLoadManager = gameManager.saveLoadManager;
            persistentState = saveLoadManager.PersistentState;
            gameStateManager = gameManager.stateManager;
            settingsManager = gameManager.settingsManager;
            entityManager = gameManager.entityManager;
            menuCursor = UIManager.menuCursor;
            menuManager = UIManager.menuManager;
            postProcessManager = gameManager.postProcessManager;
            postProcessManager.FindReferences();

            // Registers this instance globally so other code can query startup status through
            // GameManager.
            GameManager.StartBehaviour = this;

            isTitleLevel = StartMethod == GameStartupMethods.TitleMenu;
            hasLoadedState = false;
        }

        private void Start()
        {
            // Runs scene setup on the manager before any start path, and also when StartMethod is
            // None.
            gameManager.OnSceneSetup();

            if (NextStartMethod != GameStartupMethods.None)
            {
                StartMethod = NextStartMethod;
                NextStartMethod = GameStartupMethods.None;
            }

            // With no method, no path runs and physics stays disabled from Awake.
            if (StartMethod == GameStartupMethods.None)
                return;

            // StartCoroutine runs each coroutine synchronously up to its first yield. The
            // synchronous part, such as StartFromTransition copying NextTransition into
            // transition, is therefore done before the lines below.
            switch (StartMethod)
            {
                case GameStartupMethods.Splash: StartSplash(); break;
                case GameStartupMethods.TitleMenu: StartTitleMenu(); break;
                case GameStartupMethods.NewGame: StartCoroutine(StartNewGame()); break;
                case GameStartupMethods.LoadTransition: StartCoroutine(StartFromTransition()); break;
                case GameStartupMethods.LoadSave: StartCoroutine(StartFromSave()); break;
                case GameStartupMethods.Developer: StartCoroutine(StartDeveloperSetup()); break;
                case GameStartupMethods.PostDemo: StartPostDemo(); break;
            }

            // Recorded while coroutine paths are still waiting a frame, so LastStartMethod is set
            // before their setup finishes.
            LastStartMethod = StartMethod;
            LastTransition = transition;
        }

        private GameManager GetGameManager()
        {
            // An existing GameManager in the scene is reused; the gameSetup prefab is instantiated
            // only when none is found, with its name copied to drop Unity's "(Clone)" suffix.
            GameManager newManager = FindObjectOfType<GameManager>();
            if (newManager)
                return newManager;

            if (gameSetup == null || gameSetup.gameManager == null)
                return null;

            newManager = Instantiate(gameSetup.gameManager);
            newManager.name = gameSetup.gameManager.name;

            return newManager;
        }

        private ConsoleController GetConsole()
        {
            ConsoleController newManager = FindObjectOfType<ConsoleController>();
            if (newManager)
                return newManager;

            if (gameSetup == null || gameSetup.console == null)
                return null;

            newManager = Instantiate(gameSetup.console);
            newManager.name = gameSetup.console.name;

            return newManager;
        }

        public bool HasStartupFlag(GameStartupFlags flags)
        {
            if (flags == GameStartupFlags.None)
                return false;

            // Uses the static last method, so the result describes the most recent startup rather
            // than this instance's inspector value.
            GameStartupMethods startMethod = LastStartMethod;
            if (startMethod == GameStartupMethods.None)
                return false;

            GameStartupFlags startFlag = startMethod switch
            {
                GameStartupMethods.TitleMenu => GameStartupFlags.TitleMenu,
                GameStartupMethods.NewGame => GameStartupFlags.NewGame,
                GameStartupMethods.LoadTransition => GameStartupFlags.LoadTransition,
                GameStartupMethods.LoadSave => GameStartupFlags.LoadSave,
                GameStartupMethods.Developer => GameStartupFlags.Developer,
                GameStartupMethods.PostDemo => GameStartupFlags.PostDemo,
                GameStartupMethods.Splash => GameStartupFlags.Splash,
                GameStartupMethods.Loading => GameStartupFlags.Loading,
                _ => GameStartupFlags.None
            };

            // True when the queried flags include every bit of the mapped flag. For example, if
            // LastStartMethod is LoadSave and flags are NewGame | LoadSave, the test is true.
            return HasStartupFlag(flags, startFlag);
        }

        private bool HasStartupFlag(GameStartupFlags f1, GameStartupFlags f2)
        {
            return (f1 & f2) == f2;
        }

        private void StartSplash()
        {
            UIManager.HideUI();

            // Precedence is a configured start level, then SkipIntro going straight to the title
            // level, then the splash video. The first two return before physics is enabled.
            if (!string.Equals(settingsManager.StartLevel, string.Empty))
            {
                levelManager.LoadLevel(settingsManager.StartLevel);
                return;
            }

            if (settingsManager.SkipIntro)
            {
                levelManager.LoadTitleLevel();
                return;
            }

            // Wait holds the game idle while the splash video plays; TryApplyNextState defers it
            // if the game is paused.
            gameStateManager.TryApplyNextState(GameStates.Wait);

            var playVideo = FindObjectOfType<PlayVideo>();
            if (playVideo)
                playVideo.Play();

            UnityEngine.Physics.autoSimulation = true;
        }

        private void StartTitleMenu()
        {
            // Leaves the game paused while the console is open; later TryApplyNextState calls then
            // only store their state until unpaused.
            if (!console.IsOpen)
                GameManager.SetPause(false);

            RenderManager.PrewarmShaders();

            OnLoadComplete();

            // Snaps to black instantly and fades in over 3, so the title appears from black.
            UIManager.FadeFX.FadeToBlack(0f);
            UIManager.FadeFX.FadeFromBlack(3f);
            UIManager.inGameHUD.Hide();
            UIManager.inGameHUD.RemoveDeveloperFlags(HUDFlags.Visibility);
            UIManager.inGameHUD.SetShown(HUDFlags.Cursor);

            // Entering Title runs GameStateManager.OnTitle, which also clears gameInProgress.
            gameStateManager.TryApplyNextState(GameStates.Title);
            menuCursor.SetShow(true);

            UnityEngine.Physics.autoSimulation = true;
        }

        private IEnumerator StartNewGame()
        {
            if (!console.IsOpen)
                GameManager.SetPause(false);

            // Sound propagation stays off while the player is found and placed, and is switched
            // back on only after placement.
            SoundManager.Propagation.SetPropagation(false);

            UIManager.FadeFX.FadeToBlack(0f);
            // Clears persisted level data so the new game starts without state carried over from
            // earlier play.
            saveLoadManager.DeletePersistentData();
            UIManager.CloseWindows();
            UIManager.ClearText();
            UIManager.HideUI();
            UIManager.inGameHUD.crosshair.SetDefaultSprite();

            player = FindPlayer();

            isLoadingState = false;
            // Marked as loaded before the frame wait, since this path has no saved state to
            // restore.
            hasLoadedState = true;

            // Waits one frame so objects created or found above take part in the marker placement
            // that follows.
            yield return new WaitForEndOfFrame();

            if (player)
            {
                // The active room is captured before any move, so the code can tell whether
                // SetPlayer changed rooms.
                RoomListener listener = player.Model.RoomListener;
                Room activeRoom = listener.ActiveRoom;

                player.Model.AllowRoomFX = true;

                // Uses the first active marker flagged Start; if SetPlayer left the active room
                // unchanged, room FX are applied here by hand.
                if (TryFindPlayerMarker(MarkerFlags.Start, out EntityMarker marker))
                {
                    marker.SetPlayer(player);

                    if (listener.ActiveRoom == activeRoom)
                        player.Model.ApplyRoomFX();
                }
                else
                {
                    player.Model.ApplyRoomFX();
                }
            }

            SoundManager.Propagation.SetPropagation(true);
            // Notifies GameLoopComponents only after the player is placed, and before the state
            // switches to Playing.
            OnLoadComplete();

            gameStateManager.TryApplyNextState(GameStates.Playing);
            UnityEngine.Physics.autoSimulation = true;

            // A player flagged noHUD gets the in-game HUD deactivated after play has started.
            if (player && player.noHUD)
            {
                UIManager.inGameHUD.SetActive(false);
            }
        }

        private IEnumerator StartFromTransition()
        {
            transition = NextTransition;

            if (!console.IsOpen)
                GameManager.SetPause(false);

            SoundManager.Propagation.SetPropagation(false);

            // Audio from the previous level is stopped before the new level is set up.
            AmbienceManager.Stop(true);
            MusicManager.StopTrack(true);

            // Only Fade and Mirror show a covering effect; other transition types start with no
            // cover and get no reveal at the end.
            switch (transition)
            {
                case LevelTransitionType.Fade: UIManager.FadeFX.FadeToBlack(0f); break;
                case LevelTransitionType.Mirror: UIManager.MirrorFX.FadeIn(0f); break;
            }

            UIManager.CloseWindows();
            UIManager.ClearText();

            // On the title level no player is looked up, so player stays null and all player
            // placement below is skipped.
            if (!isTitleLevel)
                player = FindPlayer();

            // Load mode is entered only when persistent state holds an entry for this level; a
            // first visit loads without it.
            isLoadingState = persistentState.HasLevelState(levelManager.CurrentLevelName);

            yield return new WaitForEndOfFrame();

            RoomListener listener = null;
            Room activeRoom = null;

            bool hasPlayer = player != null;
            if (hasPlayer)
            {
                listener = player.Model.RoomListener;
                activeRoom = listener.ActiveRoom;
            }

            SoundManager.Propagation.SetPropagation(true);

            // Restores the saved level state before the player is placed at a marker.
            saveLoadManager.LoadPersistentState();

            if (hasPlayer)
            {
                player.Model.AllowRoomFX = true;

                // Since && binds before ||, a Runtime marker is tried only in developer mode, then
                // a Transition marker matching the previous level and connection index, then any
                // Start marker; the first match wins.
                if (gameStateManager.DeveloperMode && TryFindPlayerMarker(MarkerFlags.Runtime, out EntityMarker marker1) ||
                    TryFindPlayerMarker(MarkerFlags.Transition, levelManager.LastLevelName, levelManager.ConnectionIndex, out marker1) ||
                    TryFindPlayerMarker(MarkerFlags.Start, out marker1))
                {
                    marker1.SetPlayer(player);

                    if (listener.ActiveRoom == activeRoom)
                        player.Model.ApplyRoomFX();
                }
                else
                {
                    // Apply FX when player wasn't moved (so door transition didn't run and still a null room)
                    player.Model.ApplyRoomFX();
                }

                // Stored, not applied: GameStateManager.OnPlaying calls ApplyNextControlMode when
                // the state becomes Playing.
                player.Control.SetNextControlMode(PlayerControlModes.FirstPerson);
            }

            OnLoadComplete();

            // Reveals the scene with the effect that covered it: a 3.5 fade from black or a 1.5
            // mirror fade out.
            switch (transition)
            {
                case LevelTransitionType.Fade: UIManager.FadeFX.FadeFromBlack(3.5f); break;
                case LevelTransitionType.Mirror: UIManager.MirrorFX.FadeOut(1.5f); break;
            }

            // The title level returns to Title rather than Playing, which also keeps
            // gameInProgress false.
            gameStateManager.TryApplyNextState(isTitleLevel ? GameStates.Title : GameStates.Playing);
            isLoadingState = false;
            hasLoadedState = true;

            UnityEngine.Physics.autoSimulation = true;
        }

        private IEnumerator StartFromSave()
        {
            if (!console.IsOpen)
                GameManager.SetPause(false);

            SoundManager.Propagation.SetPropagation(false);

            MusicManager.ClearTracks();
            UIManager.CloseWindows();
            UIManager.ClearText();

            player = FindPlayer();

            // Set before the frame wait, so code running during the load can see that a save is
            // being restored.
            isLoadingState = true;

            yield return new WaitForEndOfFrame();

            RoomListener listener = null;
            Room activeRoom = null;

            bool hasPlayer = player != null;
            if (hasPlayer)
            {
                listener = player.Model.RoomListener;
                activeRoom = listener.ActiveRoom;
                player.Model.AllowRoomFX = true;
            }

            SoundManager.Propagation.SetPropagation(true);

            // No marker lookup happens on this path; where the player ends up is left to the
            // loaded state.
            saveLoadManager.LoadPersistentState();

            // Room FX are applied by hand only when loading left the player's active room
            // unchanged.
            if (hasPlayer && listener.ActiveRoom == activeRoom)
            {
                player.Model.ApplyRoomFX();
            }

            OnLoadComplete();

            // Fades from black with no FadeToBlack in this path, so it relies on the screen
            // already being black.
            UIManager.FadeFX.FadeFromBlack(2.5f);

            if (player)
            {
                player.Control.SetNextControlMode(PlayerControlModes.FirstPerson);
            }

            gameStateManager.TryApplyNextState(GameStates.Playing);
            isLoadingState = false;
            hasLoadedState = true;

            UnityEngine.Physics.autoSimulation = true;
        }

        private IEnumerator StartDeveloperSetup()
        {
            if (!console.IsOpen)
                GameManager.SetPause(false);

            UIManager.HideUI();
            UIManager.CloseWindows();
            UIManager.ClearText();
            UIManager.FadeFX.FadeToBlack(0f);
            SoundManager.Propagation.SetPropagation(false);

            if (!isTitleLevel)
                player = FindPlayer();

            isLoadingState = false;
            hasLoadedState = true;

            yield return new WaitForEndOfFrame();

            if (player)
            {
                RoomListener listener = player.Model.RoomListener;
                Room activeRoom = listener.ActiveRoom;
                player.Model.AllowRoomFX = true;

                // Developer priority: a Runtime marker (looked up through the entity manager for
                // the current level), then an Editor marker, then a Start marker.
                if (TryFindPlayerMarker(MarkerFlags.Runtime, out EntityMarker marker1) ||
                    TryFindPlayerMarker(MarkerFlags.Editor, out marker1) ||
                    TryFindPlayerMarker(MarkerFlags.Start, out marker1))
                {
                    marker1.SetPlayer(player);

                    if (listener.ActiveRoom == activeRoom)
                        player.Model.ApplyRoomFX();
                }
                else
                {
                    // Apply FX when player wasn't moved (so door transition didn't run and still a null room)
                    player.Model.ApplyRoomFX();
                }

                player.Control.SetNextControlMode(PlayerControlModes.FirstPerson);
            }

            OnLoadComplete();

            UIManager.FadeFX.FadeFromBlack(0.5f);
            SoundManager.Propagation.SetPropagation(true);
            gameStateManager.TryApplyNextState(isTitleLevel ? GameStates.Title : GameStates.Playing);
            // Developer mode is enabled after the state change, and the HUD then gets developer
            // visibility flags.
            gameStateManager.SetDeveloperMode(true);
            UIManager.inGameHUD.SetDeveloperFlags(HUDFlags.Visibility);

            UnityEngine.Physics.autoSimulation = true;
        }

        private void StartPostDemo()
        {
            UIManager.CloseWindows();

            // In expo builds, user settings are reset when configured to, and the console history
            // is always cleared.
            if (gameSetup.IsExpoBuild)
            {
                if (gameSetup.expoConfig.resetUserSettings)
                    settingsManager.ResetUserFile();
                console.ClearOutputHistory();
            }

            if (!console.IsOpen)
                GameManager.SetPause(false);

            OnLoadComplete();

            UIManager.FadeFX.FadeFromBlack(3f);
            // Returns to Wait, and hasLoadedState is set true, without touching isLoadingState.
            gameStateManager.TryApplyNextState(GameStates.Wait);
            hasLoadedState = true;

            UnityEngine.Physics.autoSimulation = true;
        }

        private PlayerEntity FindPlayer()
        {
            // Reuses a PlayerEntity already in the scene, creating one from the gameSetup prefab
            // otherwise. It returns null when neither exists.
            PlayerEntity foundPlayer = FindObjectOfType<PlayerEntity>();
            if (!foundPlayer && gameSetup.player)
                foundPlayer = GameObjectGenerator.Create(gameSetup.player);
            return foundPlayer;
        }

        /// <summary>
        /// Find players at a start point in a level. This is a priority system based on ActiveMarkers list order.
        /// </summary>
        private bool TryFindPlayerMarker(MarkerFlags flags, out EntityMarker foundMarker)
        {
            // When Runtime is requested and a current level name exists, only the entity manager's
            // marker for that level is checked; a miss returns false without scanning
            // ActiveMarkers.
            if (flags.HasFlag(MarkerFlags.Runtime) && levelManager.CurrentLevelName != null)
            {
                if (entityManager.TryGetMarker(levelManager.CurrentLevelName, out foundMarker))
                    return true;
            }
            else if (EntityMarker.ActiveMarkers.Count > 0)
            {
                // Scans in ActiveMarkers order, so the first qualifying marker wins; flags None
                // accepts the first marker in the list.
                foreach (EntityMarker marker in EntityMarker.ActiveMarkers)
                {
                    if (flags == MarkerFlags.None || marker.HasMarkerFlags(flags))
                    {
                        foundMarker = marker;
                        return true;
                    }
                }
            }

            foundMarker = null;
            return false;
        }

        /// <summary>
        /// Try to find player at level marker as adjacent to the last level played
        /// </summary>
        private bool TryFindPlayerMarker(MarkerFlags flags, string lastLevelName, int connectionIndex, out EntityMarker foundMarker)
        {
            if (EntityMarker.ActiveMarkers.Count > 0)
            {
                foreach (EntityMarker marker in EntityMarker.ActiveMarkers)
                {
                    if (flags == MarkerFlags.None || marker.HasMarkerFlags(flags))
                    {
                        // Besides matching the flags, the marker must accept the previous level
                        // name and connection index to be used as the entry point.
                        if (marker.IsValidMarker(lastLevelName, connectionIndex))
                        {
                            foundMarker = marker;
                            return true;
                        }
                    }
                }
            }
            
            foundMarker = null;
            return false;
        }

        private void OnLoadComplete()
        {
            // Every GameLoopComponent found by FindObjectsOfType gets OnLoadComplete, in the order
            // Unity returns them.
            var components = FindObjectsOfType<GameLoopComponent>();
            foreach (var comp in components)
                comp.OnLoadComplete();
        }
    }
}
