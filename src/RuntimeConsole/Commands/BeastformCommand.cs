/*
 * Switches the local player's beast form component into a named mode, or cancels the active form.
 * The first argument is wrapped into a mode id with the "form_{0}" pattern and checked against the
 * component. A known id activates that mode with an optional duration parsed in the invariant
 * culture. An unknown id that parses as an integer of zero or below cancels an active form. With
 * no arguments it returns the help text, and with no player or no component it returns an error
 * message.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel;
    using Elnevel.Entity;
    using Elnevel.Players;
    
    public static class BeastformCommand
    {
        public static readonly string name = "BEASTFORM";
        public static readonly string description = "Set the player or target to beast form.";
        public static readonly string usage = "BEASTFORM [string] [float]";


        /// <summary>
        /// Duration used when no second argument parses; -1 is passed as is to SetBeastModeForm.
        /// </summary>
        private const float durationDefault = -1f;
        /// <summary>
        /// Composite format that turns the raw argument into a mode id, e.g. "wolf" becomes
        /// "form_wolf" and "0" becomes "form_0".
        /// </summary>
        private const string formFormatId = "form_{0}";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        /// <summary>
        /// Set the player or target to beast form.
        /// </summary>
        /// <param name="args">string formModeId: Beast form mode id, float duration: Optional duration of the form</param>
        public static string Execute(params string[] args)
        {
            string result = "";
            PlayerEntity player = GameManager.Player;

            // The component lookup uses the entity's flag-based TryGetComponent, so a null player
            // and a missing component both end in the error branch.
            if (player && player.TryGetComponent<EntityBeastForm>(EntityComponentFlags.BeastForm, out var beastFormMode))
            {
                if (args.Length > 0)
                {
                    string formModeArg = args[0];
                    string beastModeId = string.Format(formFormatId, formModeArg);

                    float duraction = durationDefault;

                    if (beastFormMode.HasBeastFormModeId(beastModeId))
                    {
                        // The invariant culture keeps "2.5" parsing as 2.5 whatever the system
                        // locale is; a missing or unparseable duration keeps -1.
                        if (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float duraArg))
                        {
                            duraction = duraArg;
                        }

                        beastFormMode.SetBeastModeForm(beastModeId, duraction, true, player.gameObject);
                        result = string.Format("Activating beastform mode '{0}' with duration '{1}'.", beastModeId, duraction); ;
                    }
                    else
                    {
                        // Cancel beast form
                        if (beastFormMode.InBeastForm && int.TryParse(formModeArg, out int formMode))
                        {
                            // Only zero or negative integers cancel, e.g. "0" cancels the form,
                            // while a positive integer such as "3" with no matching "form_3" mode
                            // leaves the reply empty.
                            if (formMode <= 0)
                            {
                                beastFormMode.CancelBeastForm(false);
                                result = string.Format("Canceling the active beast form.");
                            }
                        }
                        else
                        {
                            result = string.Format("Beastform mode id '{0}' not found.", beastModeId);
                        }
                    }
                }
                else
                {
                    // An empty argument list falls back to the help text for BEASTFORM.
                    result = HelpCommand.Execute(name);
                }
            }
            else
            {

                result = $"No active player or beastform component was found.";
            }

            return result;
        }
    }
}
