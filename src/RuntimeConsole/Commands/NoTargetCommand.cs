/*
 * Sets or toggles the player's noTarget field. A boolean argument parsed by StringHelper sets it,
 * an unreadable one returns an error, and no argument flips the current value; the reply echoes
 * the result.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel;
    using Elnevel.Players;

    public static class NoTargetCommand
    {
        public static readonly string name = "NOTARGET";
        public static readonly string description = "Set the player as untargetable.";
        public static readonly string usage = "NOTARGET [int]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        /// <summary>
        /// Setting untargetable state to player.
        /// </summary>
        /// <param name="args">int enabled: Setting feature enabled as boolean</param>
        public static string Execute(params string[] args)
        {
            bool noTarget = false;
            PlayerEntity player = GameManager.Player;

            if (args.Length > 0)
            {
                if (!Elnevel.Utility.StringHelper.TryParseBool(args[0], out noTarget))
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }
            else
            {
                noTarget = !player.noTarget;
            }

            // The field is written directly on the player entity, so any code reading noTarget
            // sees the change on its next check.
            player.noTarget = noTarget;
            return $"Notarget has been set to '{noTarget.ToString()}'";
        }
    }
}
