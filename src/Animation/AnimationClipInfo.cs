/*
 * Pairs a clip's name with its length as a small value type whose fields are public and mutable.
 */
namespace Elnevel.Animation
{
    public struct AnimationClipInfo
    {
        public string name;
        public float length;
    }
}
