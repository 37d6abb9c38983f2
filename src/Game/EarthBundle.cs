using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The optional Unity particle effects for Earth spells come from earthvfx.bundle, which is embedded. Each cast picks a random
/// variant, scaled to the radius, and the crack's particles are sped up or slowed to fit the burst delay. If Unity effects are
/// off, there is no bundle in the build, or loading fails, every spell keeps its rendered animation. The bundle is written to
/// the cache and loaded from there.
/// </summary>
internal static class EarthBundle
{
    /// <summary>
    /// Empty until loaded, so Ready stays false before a load succeeds.
    /// </summary>
    private static string[] _crackNames = Array.Empty<string>(), _burstNames = Array.Empty<string>();
    private static bool _tried;
    private static AssetBundle _bundle;
    private static byte[] _bytes;
    private static Transform _parent;
    private static readonly System.Random Rnd = new();

    public static bool Ready => _bundle != null && _crackNames.Length > 0 && _burstNames.Length > 0;

    /// <summary>Load the bundle once, from the embedded resource (cached on disk). False if not built, off, or unreadable.</summary>
    public static bool TryLoad(Transform parent)
    {
        // Only one attempt: a failure, or a later config change, is not retried.
        if (_tried) return Ready;
        _tried = true;
        _parent = parent;
        if (!ModConfig.UnityEffects.Value) { ModLog.Info("Effects: Unity effects are off in the config."); return false; }
        try
        {
            using Stream s = typeof(EarthBundle).Assembly.GetManifestResourceStream("SpellBrigadeElements.Assets.earthvfx.bundle");
            if (s == null) { ModLog.Info("Effects: no Unity effect bundle in this build; using the rendered animations."); return false; }
            using MemoryStream ms = new();
            s.CopyTo(ms);
            _bytes = ms.ToArray();
            string dir = Path.Combine(Paths.CachePath, "SpellBrigadeElements");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "earthvfx.bundle");
            // Length is checked first, so a full read of the cached file happens only when the
            // sizes match.
            if (!File.Exists(file) || new FileInfo(file).Length != _bytes.Length || !SameBytes(file, _bytes)) File.WriteAllBytes(file, _bytes);
            ModLog.Step("Effects: AssetBundle.LoadFromFile " + file);
            _bundle = BundleCalls.LoadFromFile(file);
            // Throwing sends this case through the catch, which leaves Ready false.
            if (_bundle == null) throw new InvalidDataException("AssetBundle.LoadFromFile returned null (Unity version mismatch?)");
            _bundle.hideFlags = HideFlags.DontSaveInEditor;
            ModLog.Step("Effects: listing bundle assets");
            Il2CppStringArray names = _bundle.GetAllAssetNames();
            List<string> cracks = new(), bursts = new();
            foreach (string name in names)
            {
                // Matched by a case-insensitive file-name prefix; the full asset path is kept for
                // LoadAsset.
                string fileName = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
                if (fileName.StartsWith("earthcrack")) cracks.Add(name);
                else if (fileName.StartsWith("earthburst")) bursts.Add(name);
            }
            _crackNames = cracks.ToArray();
            _burstNames = bursts.ToArray();
            ModLog.Info($"Effects: Unity effect bundle loaded ({_bytes.Length / 1024} KB): {_crackNames.Length} crack and {_burstNames.Length} burst variant(s).");
        }
        catch (Exception ex) { _bundle = null; ModLog.Warn($"Effects: Unity effect bundle failed; using the rendered animations. {ex}"); }
        return Ready;
    }

    /// <summary>Is the bundle on disk byte-for-byte the embedded file (a half-written cache from a killed game gets rewritten)?</summary>
    private static bool SameBytes(string file, byte[] bytes)
    {
        byte[] disk = File.ReadAllBytes(file);
        if (disk.Length != bytes.Length) return false;
        for (int i = 0; i < disk.Length; i++) if (disk[i] != bytes[i]) return false;
        return true;
    }

    private static GameObject Prefab(string[] names)
    {
        if (_bundle == null || names.Length == 0) return null;
        // A fresh random variant on every spawn.
        UnityEngine.Object asset = BundleCalls.LoadAsset(_bundle, names[Rnd.Next(names.Length)], Il2CppInterop.Runtime.Il2CppType.Of<GameObject>());
        return asset == null ? null : asset.TryCast<GameObject>();
    }

    /// <summary>
    /// The particles are timed to the delay: delay 2 gives speed 0.5 and life 3.8 s. Delay is
    /// floored at 0.2, so speed is at most 5 and life at least 0.92 s.
    /// </summary>
    public static GameObject Crack(Vector3 at, float radius, float delay) => Spawn(Prefab(_crackNames), at, radius, delay, 1f / Mathf.Max(0.2f, delay), 1.6f * Mathf.Max(0.2f, delay) + 0.6f, crack: true);

    /// <summary>
    /// Bursts play at normal speed and are destroyed after 2 s.
    /// </summary>
    public static GameObject Burst(Vector3 at, float radius) => Spawn(Prefab(_burstNames), at, radius, 0f, 1f, 2f, crack: false);

    public static void End(GameObject go)
    {
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    private static GameObject Spawn(GameObject prefab, Vector3 at, float radius, float delay, float speed, float life, bool crack)
    {
        if (prefab == null) return null;
        try { return SpawnUnsafe(prefab, at, radius, speed, life, crack, delay); }
        catch (Exception ex) { ModLog.ErrorThrottled("bundle-spawn", ex, Time.time, 30f); return null; }
    }

    private static GameObject SpawnUnsafe(GameObject prefab, Vector3 at, float radius, float speed, float life, bool crack, float delay)
    {
        // A random yaw keeps repeated variants from looking identical.
        float yaw = UnityEngine.Random.Range(0f, 360f);
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f), parent: _parent);
        go.transform.localScale = new Vector3(radius, radius, radius);
        // Speeds within 0.01 of 1 leave the particle systems untouched.
        if (Math.Abs(speed - 1f) > 0.01f)
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.main.simulationSpeed = speed;
        // Timed destroy, so the effect goes away even if End is never called.
        UnityEngine.Object.Destroy(go, life);
        if (ModConfig.GameArt.Value)
        {
            if (crack) GameArt.RestyleCrack(go, radius, delay);
            else GameArt.RestyleBurst(go);
        }
        return go;
    }
}
