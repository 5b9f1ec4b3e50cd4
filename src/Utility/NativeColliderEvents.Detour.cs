using NewBlood;

namespace Elnevel.Utility
{
    static partial class NativeColliderEvents
    {
        /// <summary>
        /// Runs in place of the engine's Collider enable setter and hands the call on to the
        /// original through the trampoline.
        /// </summary>
        static unsafe void Collider_SetEnabled_Detour(NativeObject* @this, byte enable)
        {
            s_Collider_SetEnabled_Bypass(@this, enable);
        }
    }
}
