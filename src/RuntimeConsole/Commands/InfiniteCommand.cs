/*
 * Sets or toggles infinite ammo through the cheats manager. When cheats are not allowed, it
 * returns the manager's message and does nothing else. The AMMO selector is matched with the
 * console's shared comparison; a parsable second argument sets the state and anything else flips
 * the current value. Other selectors return an error, and no arguments return the help text.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel;
    using Elnevel.Players;
    public static class InfiniteCommand
    {
        public static readonly string name = "INFINITE";
        public static readonly string description = "Set infinite quantities or values.";
        public static readonly string usage = "INFINITE [target] [int]";

        /// <summary>
        /// The only mode id handled, matched with ConsoleController.Comparison rather than a local
        /// comparer.
        /// </summary>
        private const string ammoId = "AMMO";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        /// <summary>
        /// Set an infinite quantity mode such as ammo.
        /// </summary>
        /// <param name="args">string infiniteId: string id for each mode.</param>
        /// bool state: Parseable bool, will default to a swap.
        public static string Execute(params string[] args)
        {
            CheatsManager manager = GameManager.CheatsManager;
            
            if (!manager.AllowCheats)
            {
                return manager.NoCheatsExceptionMessage;
            }

            bool state = false;
            bool parsed = false;

            PlayerEntity player = GameManager.Player;

            if (args.Length > 0)
            {
                if (args[0].Equals(ammoId, ConsoleController.Comparison))
                {
                    // An unparseable second argument such as "maybe" raises no error and falls
                    // through to the toggle.
                    if (args.Length > 1 && Elnevel.Utility.StringHelper.TryParseBool(args[1], out bool argInfinite))
                    {
                        state = argInfinite;
                    }
                    else
                    {
                        state = !manager.InfiniteAmmo;
                    }
                    manager.SetInfiniteAmmo(state);
                    return $"Infinite ammo has been set to '{state.ToString()}'";
                }
                else if (!parsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
            }

            return HelpCommand.Execute(name);
        }
    }
}
