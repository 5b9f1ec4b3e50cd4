/*
 * Holds a texture, color, scale and scroll speed for a flame material, as an asset created from
 * the FX menu.
 */
using Elnevel.Rendering;
using UnityEngine;

namespace Elnevel.VFX
{
    [CreateAssetMenu(fileName = "FlameMaterial", menuName = "FX/Flame Material")]
    public class FlameMaterialConfig : ScriptableObject
    {
        public Texture texture;
        public Color color = new Color(1, 0.45f, 0, 0.15f);
        public Vector2 scale = new Vector2(0.75f, 0.2f);
        public Vector2 scroll = new Vector2(0.5f, -1.5f);
    }
}
