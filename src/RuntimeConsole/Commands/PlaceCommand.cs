/*
 * Places a developer marker at the player's position and rotation for the current level. Only the
 * "marker" argument, matched case-insensitively, does anything. It reuses the marker the entity
 * manager holds for the level name, or creates a runtime marker object, keeps it across scene
 * loads and registers it. The reply is passed through string.Format with the success flag.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Elnevel;
    using Elnevel.Entity;
    using Elnevel.Levels;
    using Elnevel.Players;

    public static class PlaceCommand
    {
        public static readonly string name = "PLACE";
        public static readonly string description = "Allows the player to place entities such as developer markers.";
        public static readonly string usage = "PLACE [entity]";

        private static System.StringComparison comparer = System.StringComparison.OrdinalIgnoreCase;
        private const string devMarkerId = "marker";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            bool successfulExecution = false;
            string executionResult = string.Empty;
            PlayerEntity player = GameManager.Player;
            LevelManager levelManager = GameManager.LevelManager;
            EntityManager entityManager = GameManager.EntityManager;

            if (args.Length > 0)
            {
                if (player)
                {
                    // Any other argument, or a missing player, leaves the reply empty.
                    if (args[0].Equals(devMarkerId, comparer))
                    {
                        Vector3 position = player.position;
                        Quaternion rotation = player.rotation;
                        string levelId = levelManager.CurrentLevelName;

                        // Look for marker here
                        if(!entityManager.TryGetMarker(levelId, out var marker))
                        {
                            // Create one if not.
                            GameObject entity = new GameObject("RuntimeMarker");
                            // A new marker is flagged Runtime, kept across scene loads and
                            // registered under the level name, so the next PLACE marker in that
                            // level moves it instead of creating another.
                            marker = entity.AddComponent<EntityMarker>();
                            marker.AddMarkerFlags(MarkerFlags.Runtime);

                            Object.DontDestroyOnLoad(entity);
                            entityManager.RegisterMarker(levelId, marker);
                        }

                        // Overwrite its position if it exists.
                        marker.SetPositionAndRotation(position, rotation);

                        // The reply quotes the marker's object name, e.g. "RuntimeMarker" for a
                        // newly created marker.
                        executionResult = $"Placed '{marker.name}' at '{position}'.";
                        successfulExecution = true;
                    }
                }
            }
            else
            {
                executionResult = "No input to place.";
                successfulExecution = false;
            }

            return string.Format(executionResult, successfulExecution.ToString());
        }
    }
}
