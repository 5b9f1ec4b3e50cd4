/*
 * Console cheat that switches thief mode, writing one flag to the cheats manager, the player's
 * invisibility, the player's sound muting and the interaction component's thief field. An argument
 * is parsed as a boolean. With none, the mode flips from the interaction component's current thief
 * flag.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel.Utility;
using Elnevel.Players;


namespace Elnevel.RuntimeConsole.Commands
{
    public static class ThiefCommand
    {
        public static readonly string name = "THIEF";
        public static readonly string description = "Removes footstep noises and allows player to open any door without needing keys.";
        public static readonly string usage = "THIEF [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // thief 0 = False
            // thief 1 = True
            bool b = false;
            PlayerEntity player = GameManager.Player;

            if (args.Length != 0)
            {
                bool hasParsed = StringHelper.TryParseBool(args[0], out b);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                // With thief currently false, a bare "THIEF" turns every flag on, and a second
                // bare "THIEF" turns them all off again.
                b = !player.Interact.thief;
            }

            GameManager.CheatsManager.SetThiefMode(b);
            player.Invisible = b;
            player.Sounds.SetMuted(b);
            player.Interact.thief = b;

            return $"Thief mode has been set to '{b.ToString()}'";
        }
    }
}
