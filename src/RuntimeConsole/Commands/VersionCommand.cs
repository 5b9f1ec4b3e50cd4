/*
 * Console command that returns the long version text from the game setup's version info. Arguments
 * are ignored and nothing is changed.
 */
using UnityEngine;
using Elnevel;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class VersionCommand
    {
        public static readonly string name = "VERSION";
        public static readonly string description = "Display the current game version.";
        public static readonly string usage = "VERSION";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // The text comes from GetLongVersionText on each call rather than being stored.
            var version = GameManager.GameSetup.versionInfo.GetLongVersionText();
            return version;
        }
    }
}
