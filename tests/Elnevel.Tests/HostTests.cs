using System.Collections.Generic;
using System.Globalization;
using Elnevel.RuntimeConsole;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The host's devices and readout: what a player sees through `!look`, and the mouse.</summary>
    public class HostTests
    {
        private static void SetConsoleOpen(bool open)
        {
            if (ConsoleController.Instance.IsOpen != open) Game.Console("!press BackQuote", 3);
        }

        /// <summary>The main camera's yaw, as `!look` reads it.</summary>
        private static float Yaw()
        {
            string camera = Game.Look().Find(l => l.StartsWith("[screen] camera "));
            // [screen] camera (x, y, z) (pitch, yaw, roll) fov F
            string[] angles = camera.Substring(camera.IndexOf(") (") + 3).Split(',');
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
            Assert.Contains(look, l => l.StartsWith("[screen] hud Visibility shown "));
            Assert.Matches(@"^\[screen\] camera \(4\.00, 1\.60, 6\.00\) \(-?0\.00, 90\.00, -?0\.00\) fov 58\.72$", look.Find(l => l.StartsWith("[screen] camera")));

            SetConsoleOpen(false);
            Assert.DoesNotContain("[screen] window Console Window", Game.Look());
        }

        [Fact]
        public void MouseAndNamedAxesTurnTheView()
        {
            Game.StartLevel();
            SetConsoleOpen(false);
            float yaw = Yaw();
            Game.Console("!mouse 50 0 20", 3);
            Assert.Equal(yaw + 50f, Yaw(), 1);

            var settings = GameManager.SettingsManager;
            settings.RawLookInput = false;   // the smoothed look reads the "Mouse X" axis
            try
            {
                Game.Console("!axis Mouse X -5 10", 3);
                Assert.Equal(yaw, Yaw(), 1);
            }
            finally { settings.RawLookInput = true; }
        }
    }
}
