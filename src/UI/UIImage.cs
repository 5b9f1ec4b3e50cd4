using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    /// <summary>
    /// Wraps a uGUI Image: colour, sprite and material changes, and alpha fades after a delay.
    /// The first colour change remembers the image's colour so ResetColor can restore it. Fades
    /// run on unscaled time so they play in a paused menu.
    /// </summary>
    public class UIImage : MonoBehaviour
    {
        [SerializeField] private Image image;

        private Color defaultColor;
        private bool hasDefaultColor;

        private float fromAlpha;
        private float toAlpha;
        private float fadeDelay;
        private float fadeDuration;
        private float fadeTime;
        private bool isFading;

        private Image Image
        {
            get
            {
                if (!image)
                {
                    image = GetComponent<Image>();
                }

                return image;
            }
        }

        public void SetColor(Color color)
        {
            if (!Image)
                return;

            CacheDefaultColor();
            Image.color = color;
        }

        public void ResetColor()
        {
            if (Image && hasDefaultColor)
            {
                Image.color = defaultColor;
            }
        }

        public void SetSprite(Sprite sprite)
        {
            if (Image)
            {
                Image.sprite = sprite;
            }
        }

        public void SetMaterial(Material material)
        {
            if (Image)
            {
                Image.material = material;
            }
        }

        /// <summary>
        /// Sets the alpha at once when delay and duration are both zero; otherwise waits delay
        /// seconds and blends from the current alpha over duration seconds. A new call replaces a
        /// running fade.
        /// </summary>
        public void SetAlpha(float alpha, float delay, float duration)
        {
            if (!Image)
                return;

            CacheDefaultColor();

            if (delay <= 0f && duration <= 0f)
            {
                isFading = false;
                ApplyAlpha(alpha);
                return;
            }

            fromAlpha = Image.color.a;
            toAlpha = alpha;
            fadeDelay = Mathf.Max(0f, delay);
            fadeDuration = Mathf.Max(0f, duration);
            fadeTime = 0f;
            isFading = true;
        }

        private void Update()
        {
            if (!isFading)
                return;

            fadeTime += Time.unscaledDeltaTime;

            if (fadeTime < fadeDelay)
                return;

            float t = fadeDuration > 0f ? Mathf.Clamp01((fadeTime - fadeDelay) / fadeDuration) : 1f;
            ApplyAlpha(Mathf.Lerp(fromAlpha, toAlpha, t));

            if (t >= 1f)
            {
                isFading = false;
            }
        }

        private void ApplyAlpha(float alpha)
        {
            Color color = Image.color;
            color.a = alpha;
            Image.color = color;
        }

        private void CacheDefaultColor()
        {
            if (!hasDefaultColor)
            {
                defaultColor = Image.color;
                hasDefaultColor = true;
            }
        }
    }
}
