/*
 * Central singleton that holds references to the game's managers and exposes them through static
 * properties, together with global pause, time scale and per-frame time data. The first
 * GameManager to wake becomes the instance and survives scene loads; later copies destroy
 * themselves. Each Update records frame times, eases any running time-scale transition back toward
 * 1, and then drives the early-updated managers in a fixed order. Scene setup and clear reach the
 * managers in set orders. The static manager accessors dereference the instance, so they need one
 * to exist.
 */
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Input;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.RuntimeConsole;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using System;
using UnityEngine;

namespace Elnevel
{
    public class GameManager : MonoBehaviour
    {
        public GameSetup gameSetup;
        public GameStateManager stateManager;
        public GameLoopManager gameLoopManager;
        public SettingsManager settingsManager;
        public DifficultySettings difficultySettings;
        public DateTimeManager dateTimeManager;
        public CheatsManager cheatsManager;
        public AIManager aiManager;
        public PlayerManager playerManager;
        public LevelManager levelManager;
        public InputManager inputManager;
        public LanguageManager languageManager;
        public UIManager uiManager;
        public SaveLoadManager saveLoadManager;
        public EntityManager entityManager;
        public RenderManager renderManager;
        public PhysicsManager physicsManager;
        public WorldManager worldManager;
        public RoomManager roomManager;
        public SoundManager soundManager;
        public MusicManager musicManager;
        public WeatherManager weatherManager;
        public PostProcessManager postProcessManager;
        public Screenshotter screenshots;
        public CaptionManager captionManager;
        public ResearchManager researchManager;

        public static bool IsPaused => isPaused;
        /// <summary>
        /// Reads only the cached field, so it stays false until Player has been read once and found
        /// a PlayerEntity.
        /// </summary>
        public static bool HasPlayer => player != null;
        public static float CurrentTime => Time.time;
        /// <summary>
        /// Before initialization this falls back to Unity's delta time, because timeData is not
        /// created yet.
        /// </summary>
        public static float DeltaTime => HasInitialized ? timeData.deltaTime : Time.deltaTime;

        public static float TimeScale 
        { 
            get => timeScale;
            set => SetTimeScale(value);
        }

        public static GameManager Instance => instance;
        public static GameSetup GameSetup => instance.gameSetup;
        public static GameLoopManager GameLoopManager => instance.gameLoopManager;

        public static GameStateManager StateManager => instance.stateManager;
        public static GameStartBehaviour StartBehaviour
        {
            get
            {
                // Cached after the first scene search; a destroyed component compares false
                // through Unity's object bool conversion, so the search runs again.
                if (startBehaviour) { return startBehaviour; }
                else { return startBehaviour = FindComponentInScene<GameStartBehaviour>(); }
            }
            set { startBehaviour = value; }
        }

        public static SettingsManager SettingsManager => instance.settingsManager;
        public static DifficultySettings DifficultySettings => instance.difficultySettings;
        public static DateTimeManager DateTimeManager => instance.dateTimeManager;
        public static CheatsManager CheatsManager => instance.cheatsManager;
        public static EntityManager EntityManager => instance.entityManager;
        public static PlayerEntity Player
        {
            get
            {
                // Same lazy search as StartBehaviour; while no PlayerEntity exists, every read
                // searches the scene again.
                if (player) { return player; }
                else { return player = FindComponentInScene<PlayerEntity>(); }
            }
        }
        public static Camera MainCamera
        {
            get
            {
                // Takes whichever Camera FindObjectOfType returns, not necessarily the one tagged
                // main.
                if (mainCamera) { return mainCamera; }
                else { return mainCamera = FindObjectOfType<Camera>(); }
            }
        }

        public static InputManager InputManager => instance.inputManager;
        public static AIManager AIManager => instance.aiManager;
        public static PlayerManager PlayerManager => instance.playerManager;
        public static LanguageManager LanguageManager => instance.languageManager;
        public static UIManager UIManager => instance.uiManager;
        public static LevelManager LevelManager => instance.levelManager;
        public static PhysicsManager PhysicsManager => instance.physicsManager;
        public static RenderManager RenderManager => instance.renderManager;
        public static WorldManager WorldManager => instance.worldManager;
        public static RoomManager RoomManager => instance.roomManager;
        public static SaveLoadManager SaveLoadManager => instance.saveLoadManager;
        public static SoundManager SoundManager => instance.soundManager;
        public static MusicManager MusicManager => instance.musicManager;
        public static WeatherManager WeatherManager => instance.weatherManager;
        public static PostProcessManager PostProcessManager => instance.postProcessManager;
        public static CaptionManager CaptionManager => instance.captionManager;
        public static ResearchManager ResearchManager => instance.researchManager;

        private static bool isPaused = false;

        /// <summary>
        /// Set once in QuitGame so Application.Quit is requested only once.
        /// </summary>
        private static bool isQuitting = false;

        /// <summary>
        /// The game-side scale; it can differ from Time.timeScale while paused, since SetTimeScale
        /// writes through only when not paused.
        /// </summary>
        private static float timeScale = 1.0f;

        private static float targetTimeScale = 1.0f;

        /// <summary>
        /// Counts down in unscaled seconds while a LerpTimeScale transition runs; zero means no
        /// transition.
        /// </summary>
        private static float timeScalerTimer = 0;

        private static float timeScalerDuration = 0;

        private static GameLoopTimeData timeData;

        private static GameLoopTimeData timeDataFixed;

        private static PlayerEntity player;

        private static Camera mainCamera;

        private static GameStartBehaviour startBehaviour;

        private static bool HasInitialized { get; set; }

        private static GameManager instance;

        // ---------------- //

        private void Awake()
        {
            // The first GameManager initializes; a later one finds HasInitialized already set and
            // destroys itself if it is not the instance.
            if(HasInitialized == false)
            {
                Initialize();
            }
            else if (instance != null && instance != this)
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            // Duplicates skip loading the entity database.
            if (instance != null && instance != this) { return; }
            InitializeStart();
        }

        private void Initialize()
        {
            if(instance != null && instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                instance = this;
                // Keeping the object across scene loads lets the static references outlive a level
                // change.
                DontDestroyOnLoad(gameObject);
            }

            // The time data and game loop manager are created here rather than serialized, so each
            // initialization replaces them.
            timeData = new GameLoopTimeData();
            timeDataFixed = new GameLoopTimeData();
            gameLoopManager = new GameLoopManager();
            HasInitialized = true;
        }

        private void InitializeStart()
        {
            if (entityManager)
            {
                entityManager.LoadDatabase(gameSetup);
            }
        }

        public void TryInitialize()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }
        }

        private void Update()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }

            timeData.paused = isPaused;
            timeData.time = Time.time;
            timeData.deltaTime = Time.deltaTime;
            timeData.unscaledTime = Time.unscaledTime;
            timeData.unscaledDeltaTime = Time.unscaledDeltaTime;

            // Ease timescale
            if (isPaused == false && timeScalerTimer > 0)
            {
                // Decrement timer
                timeScalerTimer -= timeData.unscaledDeltaTime;

                // Once the timer runs out the scale snaps to 1.
                float targetScale = 1.0f;

                if (timeScalerTimer > 0)
                {
                    // Eases from the target scale back to 1 as the timer runs down: with target
                    // 0.2, duration 2 and 0.5 seconds left, the fraction is 0.75 and the scale
                    // 0.8.
                    targetScale = Mathf.Lerp(targetTimeScale, 1.0f, 1.0f - (timeScalerTimer / timeScalerDuration));
                }

                SetTimeScale(targetScale);
                // Sound source pitch follows the eased scale.
                soundManager.SetSourceTimePitch(targetScale);
            }

            // The scaled frame delta is passed to each early-updated manager below, input first.
            var deltaTime = timeData.deltaTime;

            // Early updated managers! :O
            InputManager.OnUpdate(deltaTime);
            RenderManager.OnUpdate(deltaTime);
            AIManager.OnUpdate(deltaTime);
            MusicManager.OnUpdate(deltaTime);
            SaveLoadManager.OnUpdate(deltaTime);

            // Debug inputs!
            if (Input.InputManager.WasPressed(InputActions.Screenshot))
            {
                // Checked every frame, whether or not the game is paused.
                screenshots.CaptureScreenshot();
            }
        }

        public void OnSceneSetup()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }

            // Called after a scene loads; runs each manager's scene setup in this fixed order, AI
            // first and research last.
            AIManager.OnSceneSetup();
            worldManager.OnSetup();
            RoomManager.OnSceneSetup();
            RenderManager.OnSceneSetup();
            MusicManager.OnSceneSetup();
            SoundManager.OnSceneSetup();
            postProcessManager.OnSetup();
            WeatherManager.OnSceneSetup();
            SaveLoadManager.OnSceneSetup();
            ResearchManager.OnSceneSetup();
        }

        public void OnSceneClear()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }

            RenderManager.OnSceneClear();
            SaveLoadManager.OnSceneClear();
            // Empties the registered game loop components so the next scene starts with none.
            gameLoopManager?.ClearComponents();
        }

        public static void SetPause(bool doPause)
        {
            SetPause(doPause, GamePauseFlags.All);
        }

        public static void SetPause(bool doPause, GamePauseFlags pauseFlags)
        {
            // Only a real change of pause state does anything; a repeated call with the same value
            // is ignored, its pause flags included.
            if ((doPause == true && isPaused == false) || (doPause == false && isPaused == true))
            {
                StateManager.SetPauseFlags(pauseFlags);

                // Pause
                if (doPause == true && isPaused == false)
                {
                    isPaused = true;
                    // The current state is stored as the next state before switching to Paused,
                    // and resuming applies that stored state, so the game returns to whatever was
                    // active.
                    StateManager.SetCurrentStateToNext();
                    StateManager.SetState(GameStates.Paused);
                }
                // Resume
                else if (doPause == false && isPaused == true)
                {
                    isPaused = false;
                    StateManager.ApplyNextState();
                }
            }
        }

        public static void SetTimeScale(float scale)
        {
            timeScale = scale;

            // Don't resume game from pause with timeScale change
            if (!isPaused)
            {
                Time.timeScale = timeScale;
            }
        }

        public static void LerpTimeScale(float scale, float duration)
        {
            // A positive duration starts an eased transition in Update that moves from scale back
            // to 1 over that many unscaled seconds; zero or negative applies scale at once and
            // leaves it there.
            if(duration > 0.0f)
            {
                targetTimeScale = scale;
                timeScalerTimer = duration;
                timeScalerDuration = duration;
                return;
            }

            SetTimeScale(scale);
        }

        public static T FindComponentInScene<T>(bool printError = false) where T : MonoBehaviour
        {
            var component = FindObjectOfType(typeof(T)) as T;

            // When printError is set, a missing component is logged and then thrown as an
            // exception; otherwise null is returned.
            if (component == null && printError == true)
            {
                var errorMessage = $"GameManager could not find {typeof(T)}.";
                Debug.LogError(errorMessage);
                throw new Exception(errorMessage);
            }

            return component;
        }

        public static void QuitGame()
        {
            // Acts only in play mode and only on the first call.
            if (!isQuitting && Application.isPlaying)
            {
                isQuitting = true;
                Application.Quit();
            }
        }

        #region Application Events
        private void OnApplicationQuit()
        {
        }
        #endregion
    }
}
