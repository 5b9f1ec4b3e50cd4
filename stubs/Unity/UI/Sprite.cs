// Stand-in for UnityEngine.Sprite (Unity engine): a rectangle of a texture.
namespace UnityEngine
{
    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>A sprite over rect of texture (the pivot is not kept: nothing is drawn).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
