/*
 * Console command that sets the player's noclip movement state from a parsed argument, or flips it
 * when called with no argument, and reports the new state.
 */
using Elnevel.Players;
using Elnevel.Utility;

namespace Elnevel.RuntimeConsole.Commands { 
    public static class NoclipCommand { 
        public static readonly string name = "NOCLIP";
        public static readonly string description = "Allows the player to boundlessly fly around the map.";
        public static readonly string usage = "NOCLIP [int]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            bool showNoclip = false;
            PlayerEntity player = GameManager.Player;

            if (args.Length > 0)
            {
                // An unparseable argument returns an error before the player is touched; a parsed
                // one is applied whatever the current state.
                if (StringHelper.TryParseBool(args[0], out showNoclip))
                {
                    
                }
                else
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                // With no argument the current state is inverted.
                showNoclip = !player.movement.InNoclip;
            }

            player.movement.InNoclip = showNoclip;
            return $"Noclip has been set to '{showNoclip}'.";
        }       
    }
}
