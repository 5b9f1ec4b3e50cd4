using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Elnevel.Entity;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.RuntimeConsole;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Steps the core tests share: keys as the host presses them, and the level as a player finds it.</summary>
    internal static class Core
    {
        public static string Saves => Path.Combine(Game.Root, "Saves");

        /// <summary>Presses a key for one frame (the console stays as it is), then runs a few frames.</summary>
        public static void Press(KeyCode key, int framesAfter = 3) => Game.Console("!press " + key, framesAfter);

        /// <summary>Closes the console with Escape when it is open, so the game runs unpaused.</summary>
        public static void CloseConsole()
        {
            Game.Boot();
            if (ConsoleController.Instance.IsOpen) Press(KeyCode.Escape);
        }

        /// <summary>A fresh playable level with the console closed: the game state is Playing.</summary>
        public static void Play()
        {
            Game.StartLevel();
            CloseConsole();
            Game.Frames(5);
        }

        /// <summary>The result line the console logged for a command (the line after its echo).</summary>
        public static string Run(string line)
        {
            var log = Game.Console(line);
            int echo = log.IndexOf("> " + line);
            Assert.True(echo >= 0 && echo + 1 < log.Count, $"no answer to '{line}': {string.Join(" | ", log)}");
            return log[echo + 1];
        }

        /// <summary>Loads the title level as the pause menu's return to title does, and lets it fade in.</summary>
        public static void Title()
        {
            CloseConsole();
            GameManager.LevelManager.LoadTitleLevel();
            Game.Frames(40);
        }
    }

    public class CoreStartTests
    {
        [Fact]
        public void BootWritesSettingsAndShowsTitle()
        {
            Game.Boot();
            // the first lines the game logged at boot: the new user.ini, then the console's version line
            Assert.StartsWith("Creating new 'user.ini'", Game.Log[0]);
            Assert.Equal("Elnevel Development v0.1.0", Game.Log[1]);
            Assert.True(File.Exists(Path.Combine(Game.Root, "defaults.ini")));
            Assert.True(File.Exists(Path.Combine(Game.Root, "user.ini")));

            Core.Title();
            Assert.Equal(Scenes.Title, SceneManager.GetActiveScene().name);
            Assert.Equal(GameStates.Title, GameStateManager.CurrentState);
            Assert.False(GameManager.StateManager.GameInProgress);
            Assert.Equal(GameStartupMethods.TitleMenu, GameStartBehaviour.LastStartMethod);
        }

        [Fact]
        public void FirstMainLevelStartsNewGameAtStartMarker()
        {
            Core.Title();
            // what the title menu's start does once its fade is over: the first main level, whose scene starts a new game
            GameManager.LevelManager.LoadLevel(0);
            Game.Frames(60);

            Assert.Equal(Scenes.Play, SceneManager.GetActiveScene().name);
            Assert.Equal(GameStartupMethods.NewGame, GameStartBehaviour.LastStartMethod);
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            Assert.True(GameManager.StateManager.GameInProgress);
            Assert.Equal(Scenes.StartPoint, GameManager.Player.transform.position);
            Assert.False(Directory.Exists(Path.Combine(Core.Saves, "PersistentData")));
        }

        [Fact]
        public void LevelCommandStartsDeveloperLevelAtStartMarker()
        {
            var log = Game.Console("LEVEL " + Assets.PlayLevel, 60);
            Assert.Contains("Loading level 'Tutorial'.", log);
            Core.CloseConsole();

            Assert.Equal(Scenes.Play, SceneManager.GetActiveScene().name);
            Assert.Equal(GameStartupMethods.Developer, GameStartBehaviour.LastStartMethod);
            Assert.True(GameManager.StateManager.DeveloperMode);
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            Assert.Equal(Scenes.StartPoint, GameManager.Player.transform.position);
            Assert.Equal(PlayerControlModes.FirstPerson, GameManager.Player.Control.ControlMode);
        }

        [Fact]
        public void UnknownLevelIsRefused()
        {
            Core.Play();
            string answer = Core.Run("LEVEL Nowhere");
            Game.Frames(30);
            Assert.DoesNotContain("Loading level", answer);
            Assert.Equal(Scenes.Play, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void PlacedMarkerWinsOverStartMarkerOnRestart()
        {
            Core.Play();
            var spot = new Vector3(10f, 0f, 3f);
            GameManager.Player.transform.position = spot;
            Assert.StartsWith("Placed 'RuntimeMarker'", Core.Run("PLACE marker"));

            Game.Console("RESTART", 60);
            Core.CloseConsole();
            Assert.Equal(GameStartupMethods.Developer, GameStartBehaviour.LastStartMethod);
            Assert.Equal(spot, GameManager.Player.transform.position);

            // the runtime marker outlives the scene and cannot be removed: put it back on the start marker
            GameManager.EntityManager.TryGetMarker(Assets.PlayLevel, out EntityMarker marker);
            marker.SetPositionAndRotation(Scenes.StartPoint, Quaternion.Euler(0f, 90f, 0f));
        }

        [Fact]
        public void LevelExitSavesPersistentStateAndStartsTargetLevel()
        {
            WorldRig.Start();
            Assert.Equal("Global key 'door_count' has been set to value '3'.", Core.Run("SET global door_count 3"));
            Core.CloseConsole();

            // the level's exit door (z = 26): its use starts the level trigger's fade to the cellar
            WorldRig.At(26f);
            Game.Console("!press F", 5);
            Assert.Equal(PlayerControlModes.Wait, GameManager.Player.Control.ControlMode);
            Assert.True(GameManager.Player.Health.Invulnerable);
            Game.Frames(200);

            Assert.Equal("Level_" + Assets.CellarLevel, SceneManager.GetActiveScene().name);
            Assert.Equal(GameStartupMethods.LoadTransition, GameStartBehaviour.LastStartMethod);
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);

            string persist = Path.Combine(Core.Saves, "PersistentData");
            foreach (string file in new[] { "SaveInfo.txt", "SaveData.sav", "PlayerData.sav", "WorldData.sav", "LevelData_Tutorial.sav" })
                Assert.True(File.Exists(Path.Combine(persist, file)), file);
            Assert.Contains("door_count", File.ReadAllText(Path.Combine(persist, "WorldData.sav")));
            Assert.Equal("Global key 'door_count' has value '3'.", Core.Run("GET global door_count"));

            // the level file is written as the LevelStateData its readers ask for, as a slot save writes it
            using var level = JsonDocument.Parse(File.ReadAllText(Path.Combine(persist, "LevelData_Tutorial.sav")));
            Assert.False(level.RootElement.TryGetProperty("$type", out _));
            Assert.Equal(Assets.PlayLevel, level.RootElement.GetProperty("levelID").GetString());
            WorldRig.End();
        }

        [Fact]
        public void ALevelLoadedFromTheConsoleStaysPausedUntilTheConsoleCloses()
        {
            Game.StartLevel();
            Assert.True(ConsoleController.Instance.IsOpen);
            Assert.True(GameManager.IsPaused);
            Core.CloseConsole();
            Assert.False(GameManager.IsPaused);
        }

        [Fact]
        public void ConsolePausesGameAndTimescaleHolds()
        {
            Core.Play();
            Press(KeyCode.BackQuote);
            Assert.True(ConsoleController.Instance.IsOpen);
            Assert.True(GameManager.IsPaused);
            Assert.Equal(GameStates.Paused, GameStateManager.CurrentState);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(PlayerControlModes.Menu, GameManager.Player.Control.ControlMode);

            // a scale set while paused waits for the resume
            Assert.Equal("Timescale has been set to '0.5'.", Core.Run("TIMESCALE 0.5"));
            Assert.Equal(0f, Time.timeScale);
            Core.CloseConsole();
            Assert.False(GameManager.IsPaused);
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.Equal(PlayerControlModes.FirstPerson, GameManager.Player.Control.ControlMode);

            Core.Run("TIMESCALE 1");
            Core.CloseConsole();
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TimescaleReadsADotFractionOnACommaDecimalMachine()
        {
            Core.Play();
            var before = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            try
            {
                CultureInfo.CurrentCulture = comma;
                Core.Run("TIMESCALE 0.5");
                Core.CloseConsole();
                Assert.Equal(0.5f, Time.timeScale);
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
                Core.Run("TIMESCALE 1");
                Core.CloseConsole();
            }
        }

        private static void Press(KeyCode key) => Core.Press(key);
    }
}
