/*
 * Loads an asset bundle from a file path, and an asset from a bundle, through the engine's
 * injected bindings. Each call pins the managed string, passes its characters and length as a
 * span, and turns a zero native pointer into null.
 */
using UnityEngine;
using UnityEngine.Bindings;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Asset-bundle loads. They call the engine's injected bindings directly, with
/// the path and the asset name marshalled by hand.
/// </summary>
internal static class BundleCalls
{
    public static unsafe AssetBundle? LoadFromFile(string path)
    {
        // The span points into this pinned string, so the native call must finish inside this
        // block.
        fixed (char* p = path)
        {
            var span = new ManagedSpanWrapper(p, path.Length);
            var res = AssetBundle.LoadFromFile_Internal_Injected(ref span, 0, default);
            return res == System.IntPtr.Zero
                ? null : Unmarshal.UnmarshalUnityObject<AssetBundle>(res);
        }
    }

    public static unsafe UnityEngine.Object? LoadAsset(AssetBundle bundle, string name,
                                                       Il2CppSystem.Type type)
    {
        // A bundle with no native pointer returns null before any name is pinned or sent.
        var mb = UnityEngine.Object.MarshalledUnityObject.MarshalNotNull(bundle);
        if (mb == System.IntPtr.Zero) return null;
        fixed (char* p = name)
        {
            var span = new ManagedSpanWrapper(p, name.Length);
            var res = AssetBundle.LoadAsset_Internal_Injected(mb, ref span, type);
            return res == System.IntPtr.Zero
                ? null : Unmarshal.UnmarshalUnityObject<UnityEngine.Object>(res);
        }
    }
}
