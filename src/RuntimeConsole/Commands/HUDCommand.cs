/*
 * Console command that shows or hides the in-game HUD as a whole, or toggles one named developer
 * flag on it. The first argument is tried as a boolean before it is tried as an element name, so a
 * boolean word switches the whole HUD. An element name (cursor, crosshair or visibility, in any
 * case) maps through TryParseHUDFlags to one HUDFlags value, which is added to or removed from the
 * HUD. The crosshair flag is also copied to the settings manager.
 */
using System;
using UnityEngine;
using Elnevel.UI;
using Elnevel.Utility;


namespace Elnevel.RuntimeConsole.Commands
{
    public static class HUDCommand
    {
        public static readonly string name = "HUD";
        public static readonly string description = "Enable and disable HUD elements.";
        public static readonly string usage = "HUD [element] [int]";

        const string cursor = "cursor";
        const string crosshair = "crosshair";
        const string visibility = "visibility";

        /// <summary>
        /// Shared by TryParseHUDFlags so "Cursor" and "CURSOR" match the same element.
        /// </summary>
        static StringComparison comparer = StringComparison.CurrentCultureIgnoreCase;

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // HUD cursor 0 = False
            // HUD cursor 1 = True

            if (args.Length != 0)
            {
                InGameHUD tempManager = GameManager.UIManager.inGameHUD;

                bool b = false;

                if (StringHelper.TryParseBool(args[0], out b))
                {
                    tempManager.SetActive(b);
                    return $"HUD display has been set to '{b}'.";
                }
                else if (TryParseHUDFlags(args[0], out HUDFlags flags))
                {
                    // A missing or unparseable second argument counts as enabling, so "HUD cursor"
                    // alone adds the cursor flag.
                    if (args.Length > 1 && StringHelper.TryParseBool(args[1], out bool result))
                    {
                        b = result;
                    }
                    else
                    {
                        b = true;
                    }

                    if (b)
                    {
                        tempManager.AddDeveloperFlags(flags);
                    }
                    else
                    {
                        tempManager.RemoveDeveloperFlags(flags);
                    }

                    // Handle flags specific to settings.
                    if (flags.HasFlag(HUDFlags.Crosshair))
                    {
                        // Only the stored setting is changed here; ApplySettings is not called.
                        GameManager.SettingsManager.Crosshair = b;
                    }

                    return $"HUD show flags '{flags.ToString()}' have been set to '{b}'.";
                }
                else
                {
                    return $"Could not set HUD with argument '{args[0]}'.";
                }
            }
            return HelpCommand.Execute(name);
        }

        /// <summary>
        /// Compares the whole parameter against each element name and sets the matching bit. Since
        /// one string can equal at most one name, at most one flag is ever set. Returns false when
        /// none matched, leaving flags at None.
        /// </summary>
        private static bool TryParseHUDFlags(string parameter, out HUDFlags flags)
        {
            flags = HUDFlags.None;

            if (parameter.Equals(cursor, comparer))
            {
                flags |= HUDFlags.Cursor;
            }
            if (parameter.Equals(crosshair, comparer))
            {
                flags |= HUDFlags.Crosshair;
            }
            if (parameter.Equals(visibility, comparer))
            {
                flags |= HUDFlags.Visibility;
            }
            return flags != HUDFlags.None;
        }
    }
}
