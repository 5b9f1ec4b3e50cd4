/*
 * Console command that shows or sets the light flare flag in the settings manager, reading the
 * argument as an integer where any value above zero means on. A successful parse stores the flag
 * and calls ApplySettings. With no argument the current flag is printed.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class LightFlaresCommand
    {
        public static readonly string name = "FLARES";
        public static readonly string description = "Set the light flare setting.";
        public static readonly string usage = "FLARES [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // Flares 0 = False
            // Flares 1 = True
            var sm = GameManager.SettingsManager;
            if (sm == null)
            {
                return $"Could not find settings manager.";
            }

            if (args.Length != 0)
            {
                int lf = sm.LightFlares.ToInt();
                var hasParsed = int.TryParse(args[0], out lf);

                // A non-integer such as "on" returns here without touching the settings.
                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                // "FLARES 1" or "FLARES 5" gives true; "FLARES 0" or "FLARES -3" gives false.
                bool clf = lf > 0;
                sm.LightFlares = clf;
                sm.ApplySettings();

                return $"Light flares have been set to '{clf.ToString()}'.";
            }

            return $"Light flares have been set to '{sm.LightFlares}'.";
        }
    }

}
