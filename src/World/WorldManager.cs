/*
 * Holds the ambience and shop managers. OnSetup gives the ambience manager the current player and
 * keeps a camera transform, taken from the player or else from the main camera. If neither exists,
 * the transform stays null. It then searches the scene for the shop manager. WorldStateData is a
 * plain container for global world values.
 */
using UnityEngine;
using Elnevel.World.Weather;
using Elnevel.AI;

namespace Elnevel.World
{
    [System.Serializable]
    public class WorldManager : MonoBehaviour
    {
        [SerializeField]
        private AmbienceManager ambienceManager;
        [SerializeField]
        private ShopManager shopManager;

        private Transform cameraTr;

        public AmbienceManager AmbienceManager { get { return ambienceManager; } }
        public ShopManager ShopManager { get { return shopManager; } }

        public void OnSetup()
        {
            if (GameManager.Player)
            {
                // Set default player.
                ambienceManager.SetPlayer(GameManager.Player);

                // Set default player camera.
                cameraTr = GameManager.Player.mainCameraTr;
            }
            else if (Camera.main)
            {
                // Set default main camera.
                cameraTr = Camera.main.transform;
            }

            // The scene search replaces any shop manager assigned in the Inspector, and leaves
            // null if none is found.
            shopManager = FindObjectOfType<ShopManager>();
        }
    }

    // Writeable data.
    public class WorldStateData
    {
        public int menuStyle;
        public int globalAlertLevel;
        public float globalLostContactTime;
        public object globalValues;
        public object globaEncounterValues;
    }
}
