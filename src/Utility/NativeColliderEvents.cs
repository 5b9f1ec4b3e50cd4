/*
 * Redirects a native engine function, found at the module base address plus a fixed offset and
 * taking an object pointer and a byte flag, to a managed delegate. Initialize runs during
 * subsystem registration, before any scene loads, and installs the redirect inside a Detours
 * transaction. The native target stays callable through s_Collider_SetEnabled_Bypass.
 */
using System;
using System.Runtime.InteropServices;
using NewBlood;
using UnityEngine;

namespace Elnevel.Utility
{
    static partial class NativeColliderEvents
    {
        /// <summary>
        /// ThisCall matches the native member-function convention, with the object pointer passed
        /// as the first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        unsafe delegate void Collider_SetEnabled_Delegate(NativeObject* @this, byte enable);

        /// <summary>
        /// Held in a static field so the delegate stays alive while native code holds the function
        /// pointer made from it.
        /// </summary>
        static unsafe Collider_SetEnabled_Delegate s_Collider_SetEnabled_Detour = Collider_SetEnabled_Detour;

        static unsafe delegate* unmanaged[Thiscall]<NativeObject*, byte, void> s_Collider_SetEnabled_Bypass;
        static unsafe delegate* unmanaged[Thiscall]<NativeObject*, byte, void> Collider_SetEnabled => (delegate* unmanaged[Thiscall]<NativeObject*, byte, void>)(UnityModuleHelpers.GetBaseAddress() + 0x585950);


        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Initialize()
        {
            SetDetourEnabled(true);
        }

        static unsafe void SetDetourEnabled(bool enable)
        {
            // Pinning the field gives Detours a stable address that it can update in place.
            fixed (delegate* unmanaged[Thiscall]<NativeObject*, byte, void>* fp = &s_Collider_SetEnabled_Bypass)
            {
                Detours.DetourTransactionBegin();

                if (enable)
                {
                    *(nint*)fp = (nint)Collider_SetEnabled;
                    // The field first receives the native target address. DetourAttach is then
                    // given the field's address so the hook library can rewrite it.
                    Detours.DetourAttach((void**)fp, (void*)Marshal.GetFunctionPointerForDelegate(s_Collider_SetEnabled_Detour));
                }
                else
                {
                    Detours.DetourDetach((void**)fp, (void*)Marshal.GetFunctionPointerForDelegate(s_Collider_SetEnabled_Detour));
                }

                Detours.DetourTransactionCommit();
            }
        }
    }
}
