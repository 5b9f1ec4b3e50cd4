// Stand-in for the namespaces UnityEngine.Rendering.Universal (URP package) and UnityEngine.Experimental.Rendering (Unity engine): src/ names them in usings but calls none of their members.
namespace UnityEngine.Rendering.Universal
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.Experimental.Rendering
{
    internal static class NamespaceAnchor { }
}
