/*
 * Console command that asks the game manager to quit the game and returns a message. Any arguments
 * are ignored.
 */
using UnityEngine;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class QuitCommand
    {
        public static readonly string name = "QUIT";
        public static readonly string description = "Quit the current game.";
        public static readonly string usage = "QUIT";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] arg)
        {
            // The reply is returned only after QuitGame itself returns.
            GameManager.QuitGame();
            return "Quiting the game...";
        }
    }
}
