using Elnevel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The menus as a player clicks through them: title and quit confirmation.</summary>
    public class UIMenuTests
    {
        private static MenuManager Menus => GameManager.UIManager.MenuManager;

        /// <summary>Back on the title scene, with the console closed.</summary>
        private static void Title()
        {
            Game.Console("LEVEL " + Elnevel.Host.Assets.TitleLevel, 60);
            Game.Console("!press Escape", 5);
            Assert.Equal(Elnevel.Host.Scenes.Title, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void QuitAsksForConfirmationAndEscapeCancelsIt()
        {
            Title();
            Game.Console("!click Quit", 5);
            Assert.True(Menus.GetMenu(MenuTypes.QuitConfirm).IsOpen);

            Game.Console("!press Escape", 5);

            Assert.False(Menus.GetMenu(MenuTypes.QuitConfirm).IsOpen);
            Assert.False(EngineLoop.QuitRequested);
        }
    }
}
