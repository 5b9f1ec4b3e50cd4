using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// Full-screen image that flashes a colour and blends it away. Runs on unscaled time, so a
    /// flash plays out while the game is paused or slowed.
    /// </summary>
    public class FlashController : ScreenElement
    {
        private Color fromColor;
        private Color toColor;
        private float duration;
        private float elapsed;
        private bool isFlashing;

        /// <summary>
        /// Flashes the colour and fades it out to transparent over time seconds.
        /// </summary>
        public void FlashFromColor(Color color, float time)
        {
            Color clear = color;
            clear.a = 0f;
            Flash(color, clear, time);
        }

        public void FlashColors(FlashParams flashParams)
        {
            if (flashParams == null)
                return;

            Flash(flashParams.startColor, flashParams.endColor, flashParams.duration);
        }

        public void FlashColors(ScreenFlashConfig flashConfig)
        {
            if (!flashConfig)
                return;

            FlashColors(flashConfig.Flash);
        }

        private void Flash(Color startColor, Color endColor, float time)
        {
            fromColor = startColor;
            toColor = endColor;
            duration = Mathf.Max(0f, time);
            elapsed = 0f;

            SetShowFlag(true);
            SetColor(duration > 0f ? fromColor : toColor);
            isFlashing = duration > 0f;
        }

        private void Update()
        {
            if (!isFlashing)
                return;

            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            SetColor(Color.Lerp(fromColor, toColor, t));

            if (t >= 1f)
            {
                isFlashing = false;
            }
        }
    }
}
