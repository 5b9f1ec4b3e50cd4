/*
 * Checks that picking up a key writes a line in the action log only when the ActionLog setting is
 * nonzero. The test reads the window's private line counter through reflection and reads its shown
 * texts from TextBehaviour children. The setting's value is saved first and restored in finally,
 * so later tests see it unchanged.
 */
using System.Linq;
using Elnevel.UI;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The action log: a line for a key picked up, when the action log setting allows it.</summary>
    public class UIActionLogTests
    {
        private static ActionLogWindow Log => GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

        /// <summary>
        /// The count is compared with its value taken before each GIVE, not with a fixed number,
        /// because lines from earlier pickups may still be counted.
        /// </summary>
        private static int ActiveLines => (int)Get(Log, "activeLineCount");

        private static string[] Shown() => Log.GetComponentsInChildren<TextBehaviour>().Select(t => t.GetString()).ToArray();

        [Fact]
        public void PickingUpAKeyLogsItUnlessTheSettingIsOff()
        {
            AVRig.Start();
            // in play the HUD shows the crosshair and the visibility meter
            Assert.Equal("[screen] hud Crosshair shown", AVRig.Hud("Crosshair"));
            Assert.StartsWith("[screen] hud Visibility shown", AVRig.Hud("Visibility"));
            int setting = GameManager.SettingsManager.ActionLog;
            // The window is closed first, so IsOpen after the second GIVE shows that the new line
            // opened it.
            Log.CloseWindow();
            int before = ActiveLines;
            try
            {
                GameManager.SettingsManager.ActionLog = 0;
                AVRig.Command("GIVE item_key_brass keyid:log_a");
                Assert.False(Log.IsOpen);
                Assert.Equal(before, ActiveLines);

                GameManager.SettingsManager.ActionLog = 1;
                AVRig.Command("GIVE item_key_brass keyid:log_b");
                Assert.True(Log.IsOpen);
                Assert.Equal(before + 1, ActiveLines);
                Assert.Contains(Shown(), l => l.Contains("Picked up <gradient=\"tagGradient\">KEY_log_b"));
                Assert.Contains(Game.Look(), l => l.StartsWith("[screen] text Action Log Line") && l.Contains("Picked up"));
            }
            finally { GameManager.SettingsManager.ActionLog = setting; }
        }
    }
}
