using Elnevel.UI;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A TextBehaviour drawn in the world with a TextMeshPro mesh rather than on a canvas, such
    /// as debug labels placed on scene objects.
    /// </summary>
    public class TextBehaviour3D : TextBehaviour
    {
    }
}
