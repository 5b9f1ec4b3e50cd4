using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Holds the cheat states the console sets (infinite ammo, thief mode). Cheats that need
    /// permission check AllowCheats, which follows the CHEATS setting.
    /// </summary>
    public class CheatsManager : MonoBehaviour
    {
        private const string noCheatsMessage = "Cheats are disabled. Enter 'CHEATS 1' to enable them.";

        private bool infiniteAmmo;
        private bool thiefMode;

        public bool AllowCheats => GameManager.SettingsManager != null && GameManager.SettingsManager.Cheats;
        public string NoCheatsExceptionMessage => noCheatsMessage;
        /// <summary>
        /// The player's weapons stop using up ammunition while this is set.
        /// </summary>
        public bool InfiniteAmmo => infiniteAmmo;
        /// <summary>
        /// Key locks open for the player without a key while this is set.
        /// </summary>
        public bool ThiefMode => thiefMode;

        public void SetInfiniteAmmo(bool enabled)
        {
            infiniteAmmo = enabled;
        }

        public void SetThiefMode(bool enabled)
        {
            thiefMode = enabled;
        }
    }
}
