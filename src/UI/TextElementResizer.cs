/*
 * Resizes a RectTransform to fit a TextMeshPro text's preferred size plus padding, on the
 * horizontal axis, the vertical axis or both. Refresh measures the text within the allowed maxima
 * and clamps the result between the per-axis minima and maxima. It applies the size to the image's
 * RectTransform, or to this object's when no image is set, and optionally to the text's own rect.
 * With dynamic set, Update repeats Refresh whenever the rect size or the control axis has changed
 * since the last one, in edit mode as well as in play mode.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    [ExecuteInEditMode]
    public class TextElementResizer : MonoBehaviour
    {
        [SerializeField] private TMP_Text text;
        [SerializeField] private Image image;

        [SerializeField] private bool dynamic;
        [SerializeField] [EnumMask] private Mode controlAxis = Mode.Both;
        [SerializeField] private bool resizeText;
        [SerializeField] private Vector2 padding;
        [SerializeField] private Vector2 minSize;
        [SerializeField] private Vector2 maxSize = new Vector2(100f, 100f);

        /// <summary>
        /// The values are None 0, Horizontal 1, Vertical 2 and Both 3, so Both carries both
        /// single-axis flags for HasFlag.
        /// </summary>
        [System.Flags] public enum Mode { None, Horizontal, Vertical, Both };

        private bool initialized;
        private RectTransform rectTr;
        private RectTransform textRectTr;
        private Vector2 lastSize;
        private Mode lastControlAxis;

        /// <summary>
        /// On an axis not under control, min and max both equal the current rect size minus
        /// padding, which pins measuring and clamping to the existing size: a rect 200 wide with
        /// padding.x of 20 gives 180.
        /// </summary>
        float MinX
        {
            get 
            {
                if (controlAxis.HasFlag(Mode.Horizontal))
                    return minSize.x;
                else
                    return rectTr.rect.width - padding.x;
            }
        }

        float MinY
        {
            get
            {
                if (controlAxis.HasFlag(Mode.Vertical))
                    return minSize.y;
                else
                    return rectTr.rect.height - padding.y;
            }
        }

        float MaxX
        {
            get 
            {
                if (controlAxis.HasFlag(Mode.Horizontal))
                    return maxSize.x;
                else
                    return rectTr.rect.width - padding.x;
            }
        }

        float MaxY
        {
            get
            {
                if (controlAxis.HasFlag(Mode.Vertical))
                    return maxSize.y;
                else
                    return rectTr.rect.height - padding.y;
            }
        }

        // Flow

        void Awake()
        {
            if (!initialized)
                FindReferences();
        }

        void Update()
        {
            if (dynamic && text)
            {
                if (rectTr.rect.size != lastSize || controlAxis != lastControlAxis)
                    Refresh();
            }
        }

        // Resizer

        public void Refresh()
        {
            if (!initialized)
                FindReferences();

            text.ForceMeshUpdate();

            // A max of -1 means no fixed limit and falls back to the screen size.
            var maxX = MaxX == -1f ? Screen.width : MaxX;
            var maxY = MaxY == -1f ? Screen.height : MaxY;
            // Preferred size is queried with the maxima after the -1 fallback is applied.
            var textSize = text.GetPreferredValues(maxX, maxY);

            textSize.x = Mathf.Clamp(textSize.x, MinX, maxX);
            textSize.y = Mathf.Clamp(textSize.y, MinY, maxY);

            // Example: a preferred size of 150 by 40, with minSize 50 by 20, maxSize 300 by 100
            // and padding 10 by 8, gives 160 by 48.
            var size = textSize + padding;

            if (controlAxis.HasFlag(Mode.Horizontal))
            {
                rectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
                if (resizeText)
                    textRectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            }

            if (controlAxis.HasFlag(Mode.Vertical))
            {
                rectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
                if (resizeText)
                    textRectTr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            }

            // Recording the size after resizing keeps Update from refreshing again until something
            // else changes the rect.
            lastSize = rectTr.rect.size;
            lastControlAxis = controlAxis;
        }

        private void FindReferences()
        {
            if (text)
                textRectTr = text.GetComponent<RectTransform>();

            // The image's rect is resized when an image is set, and this object's own rect
            // otherwise.
            rectTr = image ? image.GetComponent<RectTransform>() : GetComponent<RectTransform>();
        }

        void OnValidate()
        {
            if (!initialized)
                FindReferences();
        }
    }
}
