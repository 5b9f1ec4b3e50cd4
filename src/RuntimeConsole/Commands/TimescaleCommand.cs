/*
 * Console command that sets the game time scale from a float argument and matches sound pitch to
 * it. With no argument it returns the TIMESCALE help text.
 */
using System.Globalization;
using UnityEngine;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class TimescaleCommand
    {
        public static readonly string name = "TIMESCALE";
        public static readonly string description = "Set the time scale value.";
        public static readonly string usage = "TIMESCALE [float]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // timescale 0 = Float
            // timescale 1 = Float
            if (args.Length != 0)
            {
                float timescale = GameManager.TimeScale;

                // Parsed with the invariant culture, so "0.5" is read as 0.5 on any locale while
                // "0,5" is rejected.
                if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out timescale))
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                GameManager.SetTimeScale(timescale);
                // The same value goes to the sound manager so audio pitch follows the time scale.
                GameManager.SoundManager.SetSourceTimePitch(timescale);
                return $"Timescale has been set to '{timescale.ToString()}'.";
            }
            else
            {
                return HelpCommand.Execute(name);
            }
        }
    }
}
