/*
 * Shows a tinted full-screen overlay image while underwater and hides it on exit. Awake fetches
 * the image from the game's HUD, and the isUnderwater flag turns repeated enter or exit calls into
 * no-ops.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.Effects
{
    public class UnderwaterEffect : MonoBehaviour
    {
        public ParticleSystem underwaterParticles;

        private bool isUnderwater;

        private Image underwaterOverlay;

        private void Awake()
        {
            underwaterOverlay = GameManager.UIManager.inGameHUD.underwater.targetImage;
        }

        public void OnEnterUnderwater(Color underwaterColor)
        {
            // Because of this guard, a second enter call with a different colour keeps the first
            // colour until an exit call.
            if (!isUnderwater)
            {
                underwaterOverlay.gameObject.SetActive(true);
                underwaterOverlay.color = underwaterColor;
                isUnderwater = true;
            }
        }

        public void OnExitUnderwater()
        {
            if (isUnderwater)
            {
                underwaterOverlay.gameObject.SetActive(false);
                isUnderwater = false;
            }
        }
    }
}
