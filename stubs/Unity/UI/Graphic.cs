// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image and RawImage (Unity UI package): hold their values; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI element's colour, material and raycast switch. A cross-fade tints the element's
    /// CanvasRenderer, as in Unity: at once when the duration is 0, else over the frames that follow.
    /// Adding one adds the CanvasRenderer it draws through (callers look it up on any text or image).
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        protected Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => m_Material; set => m_Material = value; }
        /// <summary>The material used to draw; the one set on the graphic.</summary>
        public virtual Material materialForRendering => material;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The CanvasRenderer that cross-fades tint (added when missing).</summary>
        internal CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CanvasRenderer r = canvasRenderer;
            Color from = r.GetColor();
            Color to = targetColor;
            if (!useAlpha) to.a = from.a;
            ColorTween.Start(r, from, to, duration, ignoreTimeScale);
        }

        /// <summary>Moves CanvasRenderer colours toward their targets once per frame (after Update).</summary>
        sealed class ColorTween
        {
            static readonly List<ColorTween> running = new List<ColorTween>();
            static bool hooked;

            CanvasRenderer target;
            Color from, to;
            float duration, elapsed;
            bool unscaled;

            public static void Start(CanvasRenderer target, Color from, Color to, float duration, bool ignoreTimeScale)
            {
                running.RemoveAll(t => t.target == target);
                if (duration <= 0f) { target.SetColor(to); return; }
                if (!hooked) { EngineLoop.AfterUpdate += Step; hooked = true; }
                running.Add(new ColorTween { target = target, from = from, to = to, duration = duration, unscaled = ignoreTimeScale });
            }

            static void Step()
            {
                for (int i = running.Count - 1; i >= 0; i--)
                {
                    ColorTween t = running[i];
                    if (t.target == null) { running.RemoveAt(i); continue; }
                    t.elapsed += t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                    float k = Mathf.Clamp01(t.elapsed / t.duration);
                    t.target.SetColor(Color.Lerp(t.from, t.to, k));
                    if (k >= 1f) running.RemoveAt(i);
                }
            }
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
