/*
 * Shows the player's life or sets it. With an argument, the value is parsed as a float in the
 * invariant culture, rounded to an integer and applied. With none, it prints the current life, the
 * maximum and the percentage rounded to two decimals.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel.Players;
    
    public static class LifeCommand
    {
        public static readonly string name = "LIFE";
        public static readonly string description = "Show or set the player life amount.";
        public static readonly string usage = "LIFE [int] / [float]";

        /// <summary>
        /// Stored in a static field, but reassigned from the current player on every call before
        /// any use.
        /// </summary>
        private static PlayerHealth hp;

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            if (!GameManager.Player)
            {
                return "No active player found.";
            }

            hp = GameManager.Player.Health;

            if (args.Length > 0)
            {
                float arg1 = hp.LifeAmount * 1f;

                if (!float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out arg1))
                {
                    return $"Input '{args[0]}' could not be read.";
                }

                // Mathf.RoundToInt rounds halves to even, e.g. "42.6" sets 43 and "42.5" sets 42.
                hp.SetLifeAmount(Mathf.RoundToInt(arg1));
                return $"Setting player health to '{hp.LifeAmount}'.";
            }

            // LifePercentage is scaled by 100, e.g. 0.756 prints 75.6%.
            return $"Player health is '{hp.LifeAmount}/{hp.LifeAmountMax} ({MathHelper.Round(hp.LifePercentage * 100, 2)}%)'."; ;
        }
    }
}
