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
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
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
