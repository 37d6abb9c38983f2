// Stand-in for Unity's binding helpers (UnityEngine.Bindings): the span a string is marshalled in for an
// injected engine call, and the mapping from a returned native handle back to the live object.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Bindings
{
    /// <summary>A pinned span: its first element and its length (UTF-16 chars for a string, no terminator).</summary>
    public unsafe struct ManagedSpanWrapper
    {
        public void* begin;
        public int length;

        public ManagedSpanWrapper(void* begin, int length)
        {
            this.begin = begin;
            this.length = length;
        }
    }

    public static class Unmarshal
    {
        /// <summary>The live object behind a native handle, or null when there is none or it is not a T.</summary>
        public static T UnmarshalUnityObject<T>(IntPtr gcHandlePtr) where T : Il2CppObjectBase
            => Il2CppObjectBase.FromPointer(gcHandlePtr)?.TryCast<T>();
    }
}
