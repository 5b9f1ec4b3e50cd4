/*
 * Asset that bundles build-wide setup: version info with build-type checks, expo options, scene
 * component references, the entity library, shader variant collections to precompile and the save
 * version.
 */
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "GameSetup", menuName = "ScriptableObject/Game Setup", order = 1)]
    public class GameSetup : ScriptableObject
    {
        public VersionInfo versionInfo;
        public ExpoConfig expoConfig;
        public bool showAlphaDisclaimer;

        [Header("Components")]
        public GameStartBehaviour startBehaviour;
        public GameManager gameManager;
        public ConsoleController console;
        public PlayerEntity player;

        [Header("Assets")]
        [SerializeField] private EntityLibrary entityLibrary;

        [Header("Shaders")]
        [SerializeField] private ShaderVariantCollection[] precompileShaderCollection;

        [Header("Data")]
        [SerializeField] private SaveVersion saveVersion;

        /// <summary>
        /// At most one of these is true for a given version type, and neither is true for any other
        /// type.
        /// </summary>
        public bool IsDevelopmentBuild => versionInfo.type == VersionInfo.VersionType.Development;
        public bool IsExpoBuild => versionInfo.type == VersionInfo.VersionType.Expo;

        public EntityLibrary EntityLibrary => entityLibrary;
        public ShaderVariantCollection[] PrecompileShaderCollection => precompileShaderCollection;
        public SaveVersion SaveVersion => saveVersion;
    }
}
