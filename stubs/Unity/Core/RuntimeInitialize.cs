// Stand-in for the Unity player's start-up calls to [RuntimeInitializeOnLoadMethod] methods (Unity engine).
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static bool s_InitializedBeforeScene, s_InitializedAfterScene;

        /// <summary>Calls the static [RuntimeInitializeOnLoadMethod] methods of the loaded game assemblies once:
        /// every load type but AfterSceneLoad before the first scene loads, AfterSceneLoad after it.</summary>
        internal static void RunInitializeOnLoadMethods(bool afterSceneLoad)
        {
            if (afterSceneLoad ? s_InitializedAfterScene : s_InitializedBeforeScene) return;
            if (afterSceneLoad) s_InitializedAfterScene = true; else s_InitializedBeforeScene = true;
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && Array.Exists(a.GetReferencedAssemblies(), n => n.Name == typeof(EngineLoop).Assembly.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null && (x.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == afterSceneLoad)
                .OrderByDescending(x => (int)x.attribute.loadType)
                .ToList();
            foreach (var (method, _) in methods)
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
