/*
 * Console command that shows or hides the in-game crosshair. It parses the argument with
 * StringHelper.TryParseBool, stores the choice in settings and blocks or unblocks the crosshair
 * flag on the HUD. With no argument it returns this command's help text.
 */
using Elnevel.UI;
using Elnevel.Utility;

namespace Elnevel.RuntimeConsole.Commands {
    public static class CrosshairCommand {
        public static readonly string name = "CROSSHAIR";
        public static readonly string description = "Set whether the crosshair is shown.";
        public static readonly string usage = "CROSSHAIR [int]";

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            bool showCrosshair = false;
            if (args.Length > 0)
            {
                if (StringHelper.TryParseBool(args[0], out showCrosshair))
                {
                    SettingsManager settingsManager = GameManager.SettingsManager;
                    // Settings are saved only when the value actually changes, but the HUD flag is
                    // applied on every valid call; hiding the crosshair sets the block.
                    if (settingsManager.Crosshair != showCrosshair)
                    {
                        settingsManager.Crosshair = showCrosshair;
                        settingsManager.SaveSettings();                    
                    }

                    GameManager.UIManager.inGameHUD.SetBlockFlags(HUDFlags.Crosshair, !showCrosshair);
                }
                else
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                return $"Crosshair shown has been set to '{showCrosshair}'.";
            }

            return $"{HelpCommand.Execute(name)}";
        }
    }
}
