/*
 * Sets or toggles the player's invulnerability. A recognised boolean argument sets the state
 * directly, an unreadable one returns an error without any change, and no argument flips the
 * current Invulnerable value.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel;
    using Elnevel.Players;

    public static class GodCommand
    {
        public static readonly string name = "GOD";
        public static readonly string description = "Set the invincibility state on player.";
        public static readonly string usage = "GOD [int]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        /// <summary>
        /// Set the invincibility to a state on the player.
        /// </summary>
        /// <param name="args">int godModeState: Setting feature enabled as boolean</param>
        public static string Execute(params string[] args)
        {
            bool godModeState = false;
            PlayerEntity player = GameManager.Player;

            if (args.Length > 0)
            {
                // Parsing goes through the project's StringHelper, so the accepted spellings are
                // the ones that helper recognises.
                if (!Elnevel.Utility.StringHelper.TryParseBool(args[0], out godModeState))
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                godModeState = !player.Health.Invulnerable;
            }

            // The state is applied and echoed back, so repeating GOD with no argument switches it
            // on and off in turn.
            player.Health.SetInvulnerable(godModeState);

            return $"God mode has been set to '{godModeState.ToString()}'";
        }
    }
}
