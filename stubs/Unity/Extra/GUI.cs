// Stand-in for UnityEngine.GUI, GUIStyle and GUIStyleState (Unity engine, immediate-mode GUI).
namespace UnityEngine
{
    /// <summary>Text state of a style: the colour text is drawn in.</summary>
    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>Holds the font size and normal state set on it.</summary>
    public partial class GUIStyle
    {
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    /// <summary>Nothing is drawn here, so a label call has no effect.</summary>
    public static partial class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
