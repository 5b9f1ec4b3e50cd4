/*
 * Compile-time asset folder paths, built by string concatenation from one root, plus the game
 * state and game loop cycle enums.
 */
using UnityEngine;

namespace Elnevel
{
    public static class AssetMenuOrder
    {
        // Folders that help categorize new assets appropriately
        public const int configMenuOrder = 40;

        public const string configPath = "Configs/";
        /// <summary>
        /// Each nested path appends to its parent, so configEntityMobilityPath is
        /// "Configs/Entity/Mobility/".
        /// </summary>
        public const string configEntityPath = configPath + "Entity/";
        public const string configEntityMobilityPath = configEntityPath + "Mobility/";
        public const string configEntityModelPath = configEntityPath + "Model/";
        public const string configPlayerPath = configPath + "Player";
        /// <summary>
        /// Built on configPath, this gives "Configs/PlayerModel/" rather than a folder under
        /// Player.
        /// </summary>
        public const string configPlayerModelPath = configPath + "PlayerModel/";

        public const string configAIPath = configPath + "AI/";
        public const string configAIMobilityPath = configAIPath + "Mobility/";
        public const string configAISensePath = configAIPath + "Sense/";
        public const string configAISoundPath = configAIPath + "Sounds/";
        public const string configAIStatePath = configAIPath + "States/";
        public const string configAITaskPath = configAIPath + "Tasks/";
        public const string configAIWeaponPath = configAIPath + "Weapons/";

        public const string configPhysicsPath = configPath + "Physics/";
        /// <summary>
        /// These two are written out in full instead of being built from configPath, though they
        /// share its "Configs/" prefix.
        /// </summary>
        public const string configSound = "Configs/Sounds/";
        public const string configFX = "Configs/FX/";

        public const string configWorldPath = configPath + "World/";
    }

	public enum GameStates
	{
		None,
		Title,
		Loading,
		Transition,
		Playing,
		Paused,
		Death,
		Wait
	}

	/// <summary>
	/// Cycle bits are 1, 2 and 4, so Update | FixedUpdate is 5.
	/// </summary>
	public enum GameLoopCycleFlags
	{
		None				= 0,
		Update				= 1,
		LateUpdate			= 2,
		FixedUpdate			= 4
	}
}
