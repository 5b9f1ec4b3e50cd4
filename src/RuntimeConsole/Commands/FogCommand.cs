/*
 * Console command that turns fog rendering on or off through the weather manager, parsing the
 * argument with StringHelper.TryParseBool. With no argument it reads HasFog and passes that same
 * state back to SetFogEnabled, re-applying the current setting. In both cases it reports the state
 * it sent.
 */
using UnityEngine;
using Elnevel.Utility;
using Elnevel.World.Weather;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class FogCommand
    {
        public static readonly string name = "FOG";
        public static readonly string description = "Set the fog rendering state.";
        public static readonly string usage = "FOG [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // FOG 0 = False
            // FOG 1 = True
            bool b = false;
            var wm = GameManager.WeatherManager;

            if (args.Length != 0)
            {
                // A value TryParseBool rejects returns here before the weather manager is changed.
                if (!StringHelper.TryParseBool(args[0], out b))
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                b = wm.HasFog;
            }

            wm.SetFogEnabled(b);
            return $"Fog rendering has been set to '{b.ToString()}'";
        }
    }
}
