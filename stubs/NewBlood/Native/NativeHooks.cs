// Stand-in for NewBlood's native hooking helpers NativeObject, UnityModuleHelpers and Detours (NewBlood shared library).
// There is no native engine here to hook: nothing is patched, and the engine module has no base address.
using System;

namespace NewBlood
{
    /// <summary>The head of a native engine object, only ever used through a pointer.</summary>
    public partial struct NativeObject
    {
        public IntPtr vtable;
    }

    public static partial class UnityModuleHelpers
    {
        /// <summary>The load address of the native engine module: none is loaded, so zero.</summary>
        public static nint GetBaseAddress() => 0;
    }

    /// <summary>
    /// Function-hook transactions. Attach and detach are accepted and left as they are (the pointer keeps
    /// the original function), since no native code runs that could be redirected.
    /// </summary>
    public static unsafe partial class Detours
    {
        public static int DetourTransactionBegin() => 0;
        public static int DetourAttach(void** pointer, void* detour) => 0;
        public static int DetourDetach(void** pointer, void* detour) => 0;
        public static int DetourTransactionCommit() => 0;
    }
}
