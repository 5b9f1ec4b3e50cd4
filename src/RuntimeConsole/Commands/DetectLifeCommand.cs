/*
 * Toggles the detect-life post-process effect around the player. It needs the post-process
 * manager, its detect-life manager and a player, and otherwise returns an error. An active effect
 * is disabled over a transition duration, and an inactive one is enabled on the player's
 * transform. The reply reports the resulting IsActive state.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel.Shaders;
    
    public static class DetectLifeCommand
    {
        public static readonly string name = "DETECTLIFE";
        public static readonly string description = "Toggles the detect life effect";
        public static readonly string usage = "DETECTLIFE [radius] [transitionDuration]";


        private static readonly float defaultRadius = 20f;
        private static readonly float defaultTransition = 2f;

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            if (!GameManager.PostProcessManager || !GameManager.PostProcessManager.DetectLifeManager || !GameManager.HasPlayer)
            {
                return "No Player or no Detect Life Manager";
            }

            DetectLifePostProcessManager inviewManager = GameManager.PostProcessManager.DetectLifeManager;


            int argCount = args.Length;

            // The transition defaults to 2. It is replaced only when exactly two arguments are
            // given and the second parses as an integer, e.g. "DETECTLIFE 30 5" gives 5, while
            // "1.5" fails integer parsing and keeps 2.
            float transitionDuration = defaultTransition;
            float customRadiusSize = defaultRadius;

            if (argCount > 0)
            {
                if (argCount == 1)
                {
                    if (int.TryParse(args[0], out int arg1))
                    {
                    }
                }
                else if (argCount == 2)
                {
                    int.TryParse(args[0], out int arg1);

                    if (int.TryParse(args[1], out int arg2))
                    {
                        transitionDuration = arg2;
                    }
                }
            }

            // The transition duration is used only when disabling; enabling takes just the
            // player's transform.
            if (!inviewManager.IsActive)
            {
                inviewManager.EnableDetectLife(GameManager.Player.transform);
            }
            else
            {
                inviewManager.DisableDetectLife(transitionDuration);
            }

            return "Detect Life has been set to " + inviewManager.IsActive.ToString();
        }
    }
}
