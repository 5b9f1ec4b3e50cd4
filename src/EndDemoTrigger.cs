using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Trigger that will signal the ending the demo and return the game to its start state.
    /// </summary>
    public class EndDemoTrigger : MonoBehaviour
    {
        // Root variables
        public string nextLevel = "PostDemo";

        /// <summary>
        /// Seconds of fade to black before the next level is loaded.
        /// </summary>
        public float fadeOutTime = 3.0f;

        // Reference
        public FlashParams demoFlash;

        [SerializeField] private Sound.SoundAsset endSound;

        // Managers
        private UIManager uiManager;
        private Levels.LevelManager levelManager;
        private GameStateManager stateManager;
        private GameStartBehaviour startBehaviour;

        // Components
        private Sound.SoundSource soundSource;
        private PlayerEntity player;

        // Methods[Core]
        private void Awake()
        {
            // Managers
            uiManager = GameManager.UIManager;
            levelManager = GameManager.LevelManager;
            startBehaviour = GameManager.StartBehaviour;
            stateManager = GameManager.StateManager;
            player = GameManager.Player;

            // Components
            soundSource = GetComponent<Sound.SoundSource>();
        }

        // Methods[Public]
        public void OnActivate(GameObject instigator)
        {
            // Only the player's own object ends the demo; other instigators are ignored.
            if (instigator == player.gameObject)
            {
                // Change start path
                startBehaviour.StartMethod = GameStartupMethods.TitleMenu;

                // Missing source or sound just skips the cue; the fade and load still run.
                if (soundSource && endSound)
                {
                    soundSource.Play(endSound);
                }

                // Fade and load start level
                uiManager.FadeFX.FadeToBlack(fadeOutTime, LoadEndLevel);
            }
        }

        // Methods[Private]
        private void LoadEndLevel()
        {
            // Runs as the fade callback, so the level changes only once the screen is black.
            levelManager.LoadLevel(nextLevel);
        }
    }
}
