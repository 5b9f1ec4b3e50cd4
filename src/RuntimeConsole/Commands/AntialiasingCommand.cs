/*
 * Console command that reads or changes the anti-aliasing sample count held by the settings
 * manager. With an argument it parses an integer, stores it and calls ApplySettings so the change
 * takes effect. With none it only reports the current value.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class AntialiasingCommand
    {
        public static readonly string name = "Antialiasing";
        public static readonly string description = "Set the anti-aliasing sample amount.";
        public static readonly string usage = "Antialiasing [int]";

        /// <summary>
        /// Wraps the name, description, usage and Execute delegate into a ConsoleCommand for
        /// registration.
        /// </summary>
        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            var sm = GameManager.SettingsManager;
            if (sm == null)
            {
                return $"Could not find settings manager.";
            }

            if (args.Length != 0)
            {
                int aa = sm.AntiAliasing;
                var hasParsed = int.TryParse(args[0], out aa);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                // No range check is made here, so any parsed integer, such as 0 or 8, reaches the
                // settings manager as given.
                sm.AntiAliasing = aa;
                sm.ApplySettings();
                return $"Antialiasing has been set to '{aa.ToString()}'.";
            }

            return $"Antialiasing is set to '{sm.AntiAliasing}' samples.";
        }
    }
}
