/*
 * Declares combinable layer action bits and two layer blend modes.
 */
namespace Elnevel.Animation
{
    public enum AnimationLayerActionFlags
    {
        /// <summary>
        /// The other values are distinct powers of two, so they combine with bitwise OR; for
        /// example, 0x1 | 0x4 gives 0x5.
        /// </summary>
        None = 0x0,
        LayerWeight = 0x1,
        LayerPosition = 0x2,
        NodeWeight = 0x4,
        NodePosition = 0x8,
    }

    public enum AnimationBlendLayerMode
    {
        Override,
        Additive,
    }
}
