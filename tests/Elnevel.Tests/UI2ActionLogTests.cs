using Elnevel.UI;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The action log: a line for a key picked up, when the action log setting allows it.</summary>
    public class UI2ActionLogTests
    {
        private static ActionLogWindow Log => GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

        private static int ActiveLines => (int)Get(Log, "activeLineCount");

        [Fact]
        public void PickingUpAKeyLogsItUnlessTheSettingIsOff()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            int setting = GameManager.SettingsManager.ActionLog;
            Log.CloseWindow();
            int before = ActiveLines;

            GameManager.SettingsManager.ActionLog = 0;
            Game.Console("GIVE item_key_brass keyid:log_a");
            Assert.False(Log.IsOpen);
            Assert.Equal(before, ActiveLines);

            GameManager.SettingsManager.ActionLog = 1;
            Game.Console("GIVE item_key_brass keyid:log_b");
            Assert.True(Log.IsOpen);
            Assert.Equal(before + 1, ActiveLines);
            GameManager.SettingsManager.ActionLog = setting;
        }
    }
}
