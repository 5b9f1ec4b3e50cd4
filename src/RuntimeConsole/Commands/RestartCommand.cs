/*
 * Console command that reloads the current level through the level manager and returns a status
 * line. Any arguments are ignored.
 */
using UnityEngine;

namespace Elnevel.RuntimeConsole.Commands
{
    public class RestartCommand
    {
        public static readonly string name = "RESTART";
        public static readonly string description = "Restart the current level.";
        public static readonly string usage = "RESTART";

        /// <summary>
        /// Wraps the metadata and Execute into a ConsoleCommand for registration.
        /// </summary>
        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            GameManager.LevelManager.ReloadLevel();
            return "Reloading the current level.";
        }
    }
}
