using System;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The scenes of the build, each a method making the objects the scene file holds. LevelManager
    /// loads a level by the scene id "Level_" + name ("DevLevel_" for developer levels).
    /// </summary>
    internal static partial class Scenes
    {
        public const string Title = "Level_" + Assets.TitleLevel;
        public const string Loading = "Level_" + Assets.LoadingLevel;
        public const string Play = "Level_" + Assets.PlayLevel;

        /// <summary>Where the level's start marker stands.</summary>
        public static readonly Vector3 StartPoint = new Vector3(4f, 0f, 6f);

        private static Assets assets;
        private static GameStartBehaviour watchedStart;

        public static void Register(Assets a)
        {
            assets = a;
            SceneManager.RegisterScene(Title, BuildTitle);
            SceneManager.RegisterScene(Loading, BuildLoading);
            SceneManager.RegisterScene(Play, BuildPlay);
            SceneManager.RegisterScene("Level_" + Assets.CellarLevel, BuildCellar);
        }

        private static GameStartBehaviour Start(GameStartupMethods method)
        {
            // First in the scene, so its Awake makes the GameManager and console before anything else wakes.
            var start = Add<GameStartBehaviour>(Go("GameStart"), ("gameSetup", assets.GameSetup), ("levelSetupConfig", assets.LevelSetup));
            start.StartMethod = method;
            return start;
        }

        private static void BuildTitle()
        {
            Start(GameStartupMethods.TitleMenu);

            GameObject cameraGo = Go("Title Camera", null, new Vector3(0f, 2f, -6f));
            cameraGo.tag = "MainCamera";
            cameraGo.AddComponent<Camera>();
            // the dolly the camera runs when a new game starts: a slow push in toward the menu
            var dolly = Add<Animation.TransformAnimator>(cameraGo, ("target", cameraGo.transform));
            var push = new Animation.TransformAnimationBuilder.AnimationSegment
            {
                name = "Push In", positionSpace = Space.World, startPosition = cameraGo.transform.position,
                targetPosition = new Vector3(0f, 2f, -3f), speed = 0.5f,
            };
            Defaults(push);
            Set(Get(dolly, "animationBuilder"), "segments", new[] { push });
            var titleCamera = Add<TitleCamera>(cameraGo, ("dolly", dolly));

            GameObject canvasGo = Go("Title Canvas");
            canvasGo.AddComponent<RectTransform>();
            canvasGo.AddComponent<Canvas>();
            var menu = Assets.Window<TitleMenu>(canvasGo.transform, "Title Menu", ("menuCamera", titleCamera));
            // the buttons' On Click lists, as the scene file holds them
            Button(canvasGo.transform, "New Game", menu.OpenNewGameMenu);
            Button(canvasGo.transform, "Start Game", menu.OnPressStartGame);
            Button(canvasGo.transform, "Load Game", menu.OpenLoadGameMenu);
            Button(canvasGo.transform, "Settings", menu.OpenSettingsMenu);
            Button(canvasGo.transform, "Quit", menu.OpenQuitConfirm);
        }

        private static void Button(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            go.AddComponent<Button>().onClick.AddListener(onClick);
        }

        /// <summary>The loading scene: a loader that starts the target level's load at once.</summary>
        private static void BuildLoading()
        {
            var loader = Add<LevelLoader>(Go("Level Loader"));
            loader.loadOnStart = true;
            GameObject cameraGo = Go("Loading Camera");
            cameraGo.tag = "MainCamera";
            cameraGo.AddComponent<Camera>();
        }

        internal static void BuildPlay()
        {
            watchedStart = Start(GameStartupMethods.NewGame);

            GameObject floor = Go("Floor", null, new Vector3(0f, -0.5f, 0f));
            floor.layer = LayerMask.NameToLayer("Default");
            floor.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);

            GameObject markerGo = Go("Player Start", null, StartPoint);
            markerGo.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Add<EntityMarker>(markerGo, ("markerFlags", MarkerFlags.Start), ("controlMode", PlayerControlModes.FirstPerson));

            // The level holds the player, so what wakes with the scene (the guard) finds him.
            GameObjectGenerator.Create(assets.GameSetup.player, StartPoint, markerGo.transform.rotation);

            BuildAI();
            BuildWorld();
            BuildSoundAndLight();
            BuildPlayerThings();
            BuildSeasonalAndDifficulty();
        }

        private static string Point(Vector3 p) => FormattableString.Invariant($"({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");

        /// <summary>
        /// Reports the level start once the start behaviour has placed the player, as a player log
        /// would show it.
        /// </summary>
        public static void AfterFrame()
        {
            if (watchedStart == null) return;
            if (!watchedStart) { watchedStart = null; return; }
            // every start path ends by switching physics simulation back on, after placing the player
            if (!watchedStart.HasLoadedState || watchedStart.IsLoadingState || !UnityEngine.Physics.autoSimulation) return;
            PlayerEntity player = GameManager.Player;
            string where = player ? Point(player.transform.position) : "none";
            string marker = "none";
            foreach (EntityMarker m in EntityMarker.ActiveMarkers)
                if (m.HasMarkerFlags(MarkerFlags.Start)) { marker = Point(m.transform.position); break; }
            System.Console.Out.WriteLine($"[host] level '{SceneManager.GetActiveScene().name}' started ({watchedStart.StartMethod}): " +
                $"player at {where}, start marker at {marker}, game state {GameStateManager.CurrentState}");
            watchedStart = null;
        }
    }
}
