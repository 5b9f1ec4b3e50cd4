/*
 * Tests the host's devices and readout on the shared game. It covers the !look lines for windows,
 * HUD and camera, !mouse and !axis look input, repeated !press lines, and !click and !drag on UI
 * buttons, including a click whose handler throws. The last test runs the host program as separate
 * dotnet processes on a root of its own, to check that user.ini key binds carry over between
 * starts. Most tests return the game to a known state in finally blocks, since every other test
 * shares it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Elnevel.RuntimeConsole;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The host's devices and readout: what a player sees through `!look`, and the mouse.</summary>
    public class HostTests
    {
        private static void SetConsoleOpen(bool open)
        {
            // BackQuote toggles the console, so it is pressed only when the current state differs
            // from the wanted one.
            if (ConsoleController.Instance.IsOpen != open) Game.Console("!press BackQuote", 3);
        }

        /// <summary>The main camera's yaw, as `!look` reads it.</summary>
        private static float Yaw()
        {
            string camera = Game.Look().Find(l => l.StartsWith("[screen] camera "));
            // [screen] camera (x, y, z) (pitch, yaw, roll) fov F
            string[] angles = camera.Substring(camera.IndexOf(") (") + 3).Split(',');
            // Invariant culture, because the readout writes a dot as the decimal separator.
            return float.Parse(angles[1], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void LookListsTheOpenWindowsTheHudAndTheCamera()
        {
            Game.StartLevel();
            SetConsoleOpen(true);
            List<string> look = Game.Look();
            Assert.Contains("[screen] window Console Window", look);
            Assert.Contains(look, l => l.StartsWith("[screen] hud Crosshair hidden") || l.StartsWith("[screen] hud Crosshair shown"));
            Assert.Contains(look, l => l.StartsWith("[screen] hud Visibility shown"));
            // The camera must sit at (4, 1.6, 6) with yaw 90; the pattern also accepts -0.00 for
            // pitch and roll.
            Assert.Matches(@"^\[screen\] camera \(4\.00, 1\.60, 6\.00\) \(-?0\.00, 90\.00, -?0\.00\) fov [0-9.]+$", look.Find(l => l.StartsWith("[screen] camera")));

            SetConsoleOpen(false);
            Assert.DoesNotContain("[screen] window Console Window", Game.Look());
            // With the console closed, Escape opens the pause window and a second Escape closes
            // it.
            Game.Console("!press Escape", 5);
            Assert.Contains("[screen] window Pause", Game.Look());
            Game.Console("!press Escape", 5);
            Assert.DoesNotContain("[screen] window Pause", Game.Look());
        }

        [Fact]
        public void MouseAndNamedAxesTurnTheView()
        {
            Game.StartLevel();
            SetConsoleOpen(false);
            float yaw = Yaw();
            Game.Console("!mouse 50 0 20", 3);
            // The horizontal move of 50 must turn the yaw by 50 degrees, compared to one decimal
            // place.
            Assert.Equal(yaw + 50f, Yaw(), 1);

            var settings = GameManager.SettingsManager;
            settings.RawLookInput = false;   // the smoothed look reads the "Mouse X" axis
            try
            {
                Game.Console("!axis Mouse X -5 10", 3);
                // The negative Mouse X input must bring the yaw back to its value before the mouse
                // move.
                Assert.Equal(yaw, Yaw(), 1);
            }
            finally { settings.RawLookInput = true; }
        }

        [Fact]
        public void TheSameKeyOnTwoLinesInARowIsTwoPresses()
        {
            Game.Boot();
            bool open = ConsoleController.Instance.IsOpen;
            // Two presses of the same key on consecutive lines toggle the console twice, so it
            // ends as it began.
            Game.Console("!press BackQuote\n!press BackQuote", 3);
            Assert.Equal(open, ConsoleController.Instance.IsOpen);
        }

        [Fact]
        public void AClickWhoseHandlerThrowsIsLoggedAndTheNextLineIsAnswered()
        {
            // Loads the title level through the console so that its Quit button exists.
            Game.Console("LEVEL " + Elnevel.Host.Assets.TitleLevel, 60);
            Button quit = System.Array.Find(UnityEngine.Object.FindObjectsOfType<Button>(), b => b.name == "Quit");
            UnityEngine.Events.UnityAction fail = () => throw new System.InvalidOperationException("the quit button fails");
            var exceptions = new List<string>();
            // Collects only exception-type log messages, which is how the handler's thrown error
            // is observed.
            Application.LogCallback logged = (text, trace, type) => { if (type == LogType.Exception) exceptions.Add(text); };
            quit.onClick.AddListener(fail);
            Application.logMessageReceived += logged;
            try
            {
                // The VERSION answer after the click shows that the failing handler did not stop
                // the queued input.
                List<string> log = Game.Console("!click Quit\nVERSION", 3);
                Assert.NotEmpty(exceptions);
                Assert.Contains(log, l => l.StartsWith("Elnevel Development v"));
            }
            finally
            {
                Application.logMessageReceived -= logged;
                quit.onClick.RemoveListener(fail);
                Game.Console("!press Escape", 5);
            }
        }

        [Fact]
        public void ThePointerEntersWhatItClicksAndDragsOntoAndLeavesWhatItLeaves()
        {
            Game.Console("LEVEL " + Elnevel.Host.Assets.TitleLevel, 60);
            Game.Console("!press Escape", 5);
            Game.Console("!click New Game", 5);
            // The difficulty buttons of the new game menu that the click above opened.
            var buttons = GameManager.UIManager.MenuManager.newGameMenu.difficulty.buttons;
            try
            {
                // A right click moves the pointer onto Easy, so Easy reports the pointer over it.
                Game.Console("!click Easy right", 3);
                Assert.True(buttons.easyButton.IsPointerOver);

                // Dragging from Easy to Expert leaves Easy and enters Expert.
                Game.Console("!drag Easy Expert", 5);
                Assert.False(buttons.easyButton.IsPointerOver);
                Assert.True(buttons.expertButton.IsPointerOver);
            }
            finally { Game.Console("!press Escape", 5); }
        }

        /// <summary>Runs the host program on ROOT with the given lines on standard input, as a player starts the game.</summary>
        private static void RunHost(string root, string input)
        {
            // Runs the host assembly through dotnet with all three standard streams redirected.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            start.ArgumentList.Add(typeof(Elnevel.Host.Program).Assembly.Location);
            start.ArgumentList.Add("--root");
            start.ArgumentList.Add(root);
            using Process host = Process.Start(start);
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            // Both outputs are drained so that a full pipe does not stall the host; the reads are
            // not awaited.
            host.StandardOutput.ReadToEndAsync();
            host.StandardError.ReadToEndAsync();
            // Fails the test if the host has not exited within 120 seconds.
            Assert.True(host.WaitForExit(120000));
        }

        [Fact]
        public void KeybindsInUserIniLastFromOneStartToTheNext()
        {
            // A root separate from Game.Root, so this test's user.ini does not exist before the
            // first start.
            string root = Path.Combine(Path.GetTempPath(), "elnevel-keybinds-" + Guid.NewGuid().ToString("N"));
            string ini = Path.Combine(root, "user.ini");
            try
            {
                // The first start creates user.ini, and the second reads and writes it again; the
                // default Quicksave bind F6 must survive both.
                RunHost(root, "VERSION\n");
                RunHost(root, "VERSION\n");
                Assert.Contains("Quicksave = F6", File.ReadAllLines(ini));

                File.WriteAllText(ini, File.ReadAllText(ini).Replace("Quicksave = F6", "Quicksave = F5"));
                // After Quicksave is rebound to F5 in the file, a third start loads the level,
                // closes the console that the LEVEL command leaves open, and presses F5.
                RunHost(root, "LEVEL Tutorial\n!wait 40\n!press BackQuote\n!wait 3\n!press F5\n!wait 30\n");
                // The QuickSave folder shows that F5 was read as the quicksave key, and the file
                // still holds the F5 bind after that start.
                Assert.True(Directory.Exists(Path.Combine(root, "Saves", "QuickSave")));
                Assert.Contains("Quicksave = F5", File.ReadAllLines(ini));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
