/*
 * Blinks the HUD visibility icon a set number of times while it is scaled up, then leaves it shown
 * and restores its scale, optionally after a hold delay. Play arms the counters and hides the
 * image; Update advances them each frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class FlashIcon : MonoBehaviour
    {
        public bool visibilityIcon;

        public float flashSpeed = 1f;
        public int flashCount = 3;
        public float scale = 1f;
        public float scaleHoldDelay;

        private bool isFlashing;
        private int flashCounter;
        private float flashTimer;
        private float scaleTimer;

        private Vector3 startScale;

        private UIManager uiManager;
        private VisibilityMeter visMeter;
        private Image targetImage;

        /// <summary>
        /// Reads the HUD through GameManager.UIManager, so that must be set before this Awake runs.
        /// Only visibility icons get a targetImage; for others Play does nothing.
        /// </summary>
        private void Awake()
        {
            uiManager = GameManager.UIManager;
            visMeter = uiManager.inGameHUD.visibility;

            // * Define specific vis hud icons
            if (visibilityIcon)
            {
                targetImage = visMeter.targetImage;
                startScale = targetImage.transform.localScale;
            }
        }

        private void Update()
        {
            // isFlashing is never cleared; the loop ends because flashCounter reaches 0.
            if (isFlashing && flashCounter > 0)
            {
                flashTimer += Time.deltaTime * flashSpeed;

                if (flashTimer >= 1f)
                {
                    // Example: flashCount 3 gives hidden, shown, hidden, then shown for good, one
                    // step every 1/flashSpeed seconds.
                    flashCounter--;

                    if (flashCounter == 0)
                    {
                        targetImage.enabled = true;

                        if (scaleHoldDelay > 0f)
                        {
                            scaleTimer = scaleHoldDelay;
                        }
                        else
                        {
                            targetImage.transform.localScale = startScale;
                        }
                    }
                    else
                    {
                        targetImage.enabled = !targetImage.enabled;
                    }

                    flashTimer = 0f;
                }
            }

            if (scaleTimer > 0f)
            {
                scaleTimer -= Time.deltaTime;

                if (scaleTimer <= 0f)
                    targetImage.transform.localScale = startScale;
            }
        }

        public void Play()
        {
            if (targetImage)
            {
                flashTimer = 0f;
                flashCounter = flashCount;
                isFlashing = true;

                targetImage.enabled = false;
                // Scaling from the captured startScale keeps repeated Plays from compounding the
                // enlargement.
                targetImage.transform.localScale = new Vector3(startScale.x, startScale.y, startScale.z) * scale;
            }
        }
    }
}
