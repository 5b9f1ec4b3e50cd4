// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and RenderMode (Unity engine, UI module).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>Holds its render settings; nothing is drawn.</summary>
    public partial class Canvas : Behaviour
    {
        RenderMode m_renderMode;
        Camera m_worldCamera;

        /// <summary>A nested canvas renders as its root canvas does: the root's mode and camera are read.</summary>
        public RenderMode renderMode { get => rootCanvas.m_renderMode; set => m_renderMode = value; }
        public Camera worldCamera { get => rootCanvas.m_worldCamera; set => m_worldCamera = value; }

        /// <summary>The topmost canvas above this one (itself when none is above).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
        public int sortingLayerID { get; set; }

        /// <summary>Layout is computed when read, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>Group alpha and switches; interactable and blocksRaycasts are honoured by the UI below it.</summary>
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Holds the colour a graphic is tinted with; nothing is drawn.</summary>
    public partial class CanvasRenderer : Component
    {
        Color m_color = Color.white;

        public Color GetColor() => m_color;
        public void SetColor(Color color) => m_color = color;
    }
}
