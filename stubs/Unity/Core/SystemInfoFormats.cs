// Stand-in for UnityEngine.SystemInfo's texture-format queries (Unity engine); the format enum is the rendering stand-in's.
namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
