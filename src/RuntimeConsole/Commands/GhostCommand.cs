/*
 * Console command that sets player noclip and the no-target flag together, either from a parsed
 * argument or by toggling when no argument is given.
 */
using Elnevel.Players;
using Elnevel.Utility;

namespace Elnevel.RuntimeConsole.Commands
{ 
    public static class GhostCommand
    {
        public static readonly string name = "GHOST";
        public static readonly string description = "Allows the player to noclip and not be targetable by enemies.";
        public static readonly string usage = "GHOST [int]";

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args) { 
            bool showGhost = false;
            PlayerEntity player = GameManager.Player;

            if (args.Length > 0)
            {
                if (StringHelper.TryParseBool(args[0], out showGhost))
                {
                }
                else
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                // The toggle turns both on unless both are already on: with noclip on and
                // no-target off, GHOST enables both, and only when both are on does it disable
                // both.
                showGhost = !player.movement.InNoclip || !player.noTarget;
            }

            player.movement.InNoclip = showGhost;
            player.noTarget = showGhost;

            return $"Ghost has been set to '{showGhost}'.";
        }
    }
}
