using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

namespace SpellBrigadeElements.Game;

/// <summary>What one method of the game looks like in memory: where its code is and how big it is.</summary>
internal sealed class NativeInfo
{
    public NativeInfo(string label) => Label = label;
    public string Label { get; }
    public nint Code { get; set; }
    public uint Size { get; set; }

    /// <summary>If not null, the method must not be patched; this says why.</summary>
    public string? Refusal { get; set; }

    /// <summary>What the log says.</summary>
    public override string ToString() =>
        Refusal ?? $"native 0x{Code.ToInt64():X}, {Size} bytes";
}

/// <summary>
/// Finds where a compiled method lives, and whether it is real.
///
/// An IL2CPP game is compiled ahead of time into native code. Every method the game calls has a
/// native address; what an interop method holds is that address. Whatever is going to be detoured
/// is checked first, so that a shared stub or a tiny helper is never patched in place of the method.
/// </summary>
internal static class NativeCode
{
    /// <summary>Functions smaller than this are treated as trivial helpers.</summary>
    private const uint MinBytes = 16;

    /// <summary>
    /// This is the x64 unwind-table lookup: it returns the RUNTIME_FUNCTION that covers an address,
    /// whose first two 32-bit fields are the begin and end offsets from the image base.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint RtlLookupFunctionEntry(ulong controlPc, out ulong imageBase, nint historyTable);

    /// <summary>Each method, inspected once.</summary>
    private static readonly Dictionary<MethodBase, NativeInfo> Cache = new();

    /// <summary>Which methods a given native code belongs to, to refuse shared functions.</summary>
    private static readonly Dictionary<nint, List<string>> Owners = new();

    /// <summary>
    /// The method's code, read through Il2CppInterop's own method info pointer field for a
    /// generated method. Zero if there is none.
    /// </summary>
    public static nint Pointer(MethodBase method)
    {
        // Any failure while reading the field counts as no code, so a caller gets zero rather than
        // an exception.
        try
        {
            FieldInfo? field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
            if (field == null) { return nint.Zero; }
            // The static field holds the address of the native method info; the first
            // pointer-sized value there is returned.
            nint info = (nint)field.GetValue(null)!;
            return info == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(info);
        }
        catch { return nint.Zero; }
    }

    /// <summary>
    /// Asks what the method really is: whether it has code, whether that code is a stub shared by
    /// abstract methods, and, through RtlLookupFunctionEntry, whether the address is the start of a
    /// real function of a sensible size.
    /// </summary>
    public static NativeInfo Inspect(MethodBase method, string label)
    {
        // The entry is stored before any check runs, so a refusal is remembered too and a method
        // is inspected only once, under the label of its first call.
        if (Cache.TryGetValue(method, out NativeInfo? info)) { return info; }
        info = new NativeInfo(label);
        Cache[method] = info;

        bool isAbstract;
        try { info.Code = MethodPointer(method, out isAbstract); }
        catch (Exception e)
        {
            info.Refusal = "native code not found: " + e.GetType().Name + ": " + e.Message;
            return info;
        }
        if (info.Code == nint.Zero) { info.Refusal = "no native code"; return info; }
        if (isAbstract)
        {
            info.Refusal = $"abstract or interface method: 0x{info.Code.ToInt64():X} is a stub shared by all abstract methods with this signature";
            return info;
        }

        // Recorded before the size checks, so a method refused later still counts as an owner.
        // Owners are listed by label, so two methods with the same label count as one.
        if (!Owners.TryGetValue(info.Code, out List<string>? owners)) { Owners[info.Code] = owners = new(); }
        if (!owners.Contains(label)) { owners.Add(label); }

        ulong pc = (ulong)info.Code.ToInt64();
        nint entry = RtlLookupFunctionEntry(pc, out ulong imageBase, nint.Zero);
        // No unwind entry means the address has no prologue of its own.
        if (entry == nint.Zero)
        {
            info.Refusal = $"leaf function at 0x{pc:X} [{FirstBytes(info.Code)}]: empty or trivial, the compiler shares such code between methods";
            return info;
        }
        // For example, an image base of 0x7FF600000000 with begin 0x1000 and end 0x1040 gives a
        // 64-byte function.
        ulong begin = imageBase + (uint)Marshal.ReadInt32(entry);
        ulong end = imageBase + (uint)Marshal.ReadInt32(entry, 4);
        info.Size = (uint)(end - begin);
        // An address past the function's start is an entry into the middle of other code.
        if (begin != pc)
        {
            info.Refusal = $"0x{pc:X} is not the start of a function (it starts at 0x{begin:X})";
        }
        else if (info.Size < MinBytes)
        {
            info.Refusal = $"tiny function at 0x{pc:X} ({info.Size} bytes [{FirstBytes(info.Code)}])";
        }
        return info;
    }

    /// <summary>The method's address, and whether the method is abstract.</summary>
    private static unsafe nint MethodPointer(MethodBase method, out bool isAbstract)
    {
        isAbstract = false;
        FieldInfo? field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        if (field == null) { throw new InvalidOperationException("not a generated interop method"); }
        nint info = (nint)field.GetValue(null)!;
        if (info == nint.Zero) { return nint.Zero; }
        var readable = UnityVersionHandler.Wrap((Il2CppMethodInfo*)info);
        isAbstract = (readable.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT) != 0;
        return readable.MethodPointer;
    }

    /// <summary>Can the function at <paramref name="method"/> be patched?</summary>
    public static bool CanPatch(MethodBase method, string label, out string why)
    {
        NativeInfo info = Inspect(method, label);
        // Sharing is checked here and not in Inspect, because the owner list grows as more methods
        // are inspected. A method checked before its twin is inspected still passes.
        if (info.Refusal == null && Owners.TryGetValue(info.Code, out List<string>? owners) && owners.Count > 1)
        {
            why = $"native code 0x{info.Code.ToInt64():X} is shared with {string.Join(", ", owners.Where(o => o != label))}";
            return false;
        }
        why = info.ToString();
        return info.Refusal == null;
    }

    /// <summary>Bytes at a native address, for the warnings and the logs.</summary>
    private static string FirstBytes(nint code)
    {
        try
        {
            // Eight bytes are enough to tell a jump or a return apart. An unreadable address makes
            // Marshal.Copy throw, and the log then shows "?".
            byte[] bytes = new byte[8];
            Marshal.Copy(code, bytes, 0, bytes.Length);
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }
        catch { return "?"; }
    }
}
