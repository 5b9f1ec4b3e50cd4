/*
 * Drives one journal row or diagram part made of an optional text label and a set of images.
 * SetAlpha changes alpha at once and FadeIn animates it, each applying the same value or timing to
 * the label and every image. The sprite and material setters only touch images whose index exists.
 */
using Elnevel.Research;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    public class JournalDiagramElement: MonoBehaviour
    {
        [Header("Element")]
        [SerializeField] private ResearchItemIdentifier identifier;
        [SerializeField] private TextBehaviour label;
        [SerializeField] private UIImage[] images;
        [SerializeField] private Sprite[] sprites;

        public ResearchItemIdentifier Identifier => identifier;

        public void SetAlpha(float value)
        {
            SetLabelAlpha(value);
            SetImageAlpha(value);
        }
        
        public void FadeIn(float delay, float duration)
        {
            FadeInLabel(delay, duration);
            FadeInImages(delay, duration);
        }

        /// <summary>
        /// Picks a sprite from the element's own sprites array and shows it on image 0; an index
        /// past the end of the array changes nothing.
        /// </summary>
        public void SetActiveSprite(int index)
        {
            if (sprites.Length > index)
            {
                var sprite = sprites[index];
                SetImageSprite(0, sprite);
            }
        }

        /// <summary>
        /// An index at or past the image count is ignored.
        /// </summary>
        public void SetImageSprite(int index, Sprite sprite)
        {
            int imageCount = images.Length;
            if (imageCount > index)
            {
                images[index].SetSprite(sprite);
            }
        }

        public void SetImageMaterial(int index, Material material)
        {
            int imageCount = images.Length;
            if (imageCount > index)
            {
                images[index].SetMaterial(material);
            }
        }

        public void SetImageAlpha(float value)
        {
            int imageCount = images.Length;
            if (imageCount > 0)
            {
                for (int i = 0; i < imageCount; i++)
                {
                    // Zero delay and duration make the change immediate.
                    images[i].SetAlpha(value, 0f, 0f);
                }
            }
        }
        
        public void FadeInImages(float delay, float duration)
        {
            int imageCount = images.Length;
            if (imageCount > 0)
            {
                for (int i = 0; i < imageCount; i++)
                {
                    var image = images[i];
                    // Snapping to 0 first makes every fade start from transparent, even on an
                    // image that was already visible, before reaching 1 after delay over duration.
                    image.SetAlpha(0f, 0f, 0f);
                    image.SetAlpha(1f, delay, duration);
                }
            }
        }

        public void SetLabelAlpha(float value)
        {
            if (label)
            {
                label.SetAlpha(value);
                // Stopping the label's fade keeps a running fade-in from overriding the alpha just
                // set.
                label.StopFade();
            }
        }

        public void SetLabelText(string text)
        {
            if (label)
            {
                label.SetString(text);
            }
        }

        public void FadeInLabel(float delay, float duration)
        {
            if (label)
            {
                label.FadeIn(delay, duration);
            }            
        }
    }
}
