// Stand-in for Il2CppInterop (the IL2CPP interop layer BepInEx 6 uses): the object model every
// wrapped game and engine object derives from, with a registry from native pointers back to objects;
// IL2CPP types, arrays and class injection; and the native method infos behind the game's methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The base of every interop object: a unique, never reused pointer, and whether it was collected.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();

        public IntPtr Pointer { get; }
        public bool WasCollected { get; internal set; }

        public Il2CppObjectBase()
        {
            Pointer = new IntPtr(Interlocked.Add(ref _next, 16));
            lock (Live) Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>Marks the object gone: its pointer no longer maps back to it.</summary>
        public void MarkCollected()
        {
            WasCollected = true;
            lock (Live) Live.Remove(Pointer);
        }

        /// <summary>The live object behind a pointer, or null.</summary>
        public static Il2CppObjectBase? FromPointer(IntPtr pointer)
        {
            lock (Live)
                return Live.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var o) ? o : null;
        }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    /// <summary>Stand-in for the game's System.Object as IL2CPP wraps it.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        /// <summary>The object's IL2CPP class.</summary>
        public Type GetIl2CppType() => Type.Of(GetType());
    }

    /// <summary>An IL2CPP class, standing for the managed type it wraps.</summary>
    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Known = new();

        private Type(System.Type managed) => ManagedType = managed;

        /// <summary>The managed type this class stands for (the stand-ins look objects up by it).</summary>
        internal System.Type ManagedType { get; }

        public string Name => ManagedType.Name;

        /// <summary>One Type per managed type.</summary>
        internal static Type Of(System.Type managed)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(managed, out var type)) Known[managed] = type = new Type(managed);
                return type;
            }
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>The IL2CPP class of T.</summary>
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: its own storage, copied from and to plain arrays.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = (T[])items.Clone();

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array._items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }

        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Managed classes made known to IL2CPP, so the engine can create them as components.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            lock (Registered) return Registered.Contains(typeof(T));
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    [Flags]
    public enum Il2CppMethodFlags : ushort
    {
        METHOD_ATTRIBUTE_ABSTRACT = 0x0400,
    }

    /// <summary>A native method info in the stand-in's layout: the code first, then the flags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        public Il2CppMethodFlags flags;
    }

    public static unsafe class UnityVersionHandler
    {
        /// <summary>A readable view of a native method info.</summary>
        public static INativeMethodInfoStruct Wrap(Il2CppMethodInfo* methodInfo) => new NativeMethodInfo(methodInfo);

        private sealed class NativeMethodInfo : INativeMethodInfoStruct
        {
            private readonly Il2CppMethodInfo* _info;
            public NativeMethodInfo(Il2CppMethodInfo* info) => _info = info;
            public ref IntPtr MethodPointer => ref _info->methodPointer;
            public ref Il2CppMethodFlags Flags => ref _info->flags;
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo
{
    public interface INativeMethodInfoStruct
    {
        ref IntPtr MethodPointer { get; }
        ref Il2CppMethodFlags Flags { get; }
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>How many bytes of code each method's unwind entry covers.</summary>
        private const uint CodeSize = 64;

        private static readonly Dictionary<MethodBase, FieldInfo> Fields = new();

        [DllImport("kernel32.dll")]
        private static extern byte RtlAddFunctionTable(IntPtr table, uint count, ulong baseAddress);

        /// <summary>
        /// The static field holding the address of a method's native method info; null for a method
        /// that is not one of the game's (the stand-ins' assembly).
        /// </summary>
        public static FieldInfo? GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            if (method.DeclaringType?.Assembly != typeof(Il2CppInteropUtils).Assembly || method.ContainsGenericParameters)
                return null;
            lock (Fields)
            {
                if (!Fields.TryGetValue(method, out var field))
                    Fields[method] = field = new MethodInfoPointerField(method, MakeNativeInfo(method));
                return field;
            }
        }

        /// <summary>A native method info whose code is the method's compiled function, with that code registered.</summary>
        private static unsafe IntPtr MakeNativeInfo(MethodBase method)
        {
            if (!method.IsAbstract) RuntimeHelpers.PrepareMethod(method.MethodHandle);
            IntPtr code = method.MethodHandle.GetFunctionPointer();

            var info = (Il2CppMethodInfo*)Marshal.AllocHGlobal(sizeof(Il2CppMethodInfo));
            info->methodPointer = code;
            info->flags = method.IsAbstract ? Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT : 0;

            // One RUNTIME_FUNCTION (begin, end, unwind data) with the code as its image base.
            IntPtr entry = Marshal.AllocHGlobal(12);
            Marshal.WriteInt32(entry, 0, 0);
            Marshal.WriteInt32(entry, 4, (int)CodeSize);
            Marshal.WriteInt32(entry, 8, 0);
            RtlAddFunctionTable(entry, 1, (ulong)code.ToInt64());
            return (IntPtr)info;
        }

        /// <summary>The static field NativeMethodInfoPtr_... of one method: it holds the info's address.</summary>
        private sealed class MethodInfoPointerField : FieldInfo
        {
            private readonly MethodBase _method;
            private readonly IntPtr _info;

            public MethodInfoPointerField(MethodBase method, IntPtr info) => (_method, _info) = (method, info);

            public override string Name => "NativeMethodInfoPtr_" + _method.Name + "_" + _method.MetadataToken.ToString("X", CultureInfo.InvariantCulture);
            public override Type FieldType => typeof(IntPtr);
            public override Type DeclaringType => _method.DeclaringType;
            public override Type ReflectedType => _method.DeclaringType;
            public override FieldAttributes Attributes => FieldAttributes.Private | FieldAttributes.Static | FieldAttributes.InitOnly;
            public override RuntimeFieldHandle FieldHandle => throw new NotSupportedException();
            public override object GetValue(object obj) => _info;
            public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, CultureInfo culture)
                => throw new FieldAccessException(Name + " is read-only");
            public override object[] GetCustomAttributes(bool inherit) => Array.Empty<object>();
            public override object[] GetCustomAttributes(Type attributeType, bool inherit) => Array.Empty<object>();
            public override bool IsDefined(Type attributeType, bool inherit) => false;
        }
    }
}
