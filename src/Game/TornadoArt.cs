using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>The game's own tornado art, for the Air element's whirlwind.</summary>
internal static class TornadoArt
{
    private static GameObject? _template;
    private static float _height = 1f;
    private static float _nextScan;
    private static int _scans;

    /// <summary>Height of the copied art in its own local units; 1 until it has been measured.</summary>
    public static float NaturalHeight => _height;

    /// <summary>The art to play, or null while it can't be had yet.</summary>
    /// <returns>
    /// A copy of the game's tornado, parented under <paramref name="root"/>, left inactive and cached.
    /// </returns>
    public static GameObject? Template(Transform root, float now)
    {
        if (_template != null) return _template;
        // Scans are rate-limited: at most six, thirty seconds apart. After six failures this
        // returns null for the rest of the run, and callers keep the drawn whirlwind.
        if (now < _nextScan || _scans >= 6) return null;

        _nextScan = now + 30f;
        _scans++;

        // Prefers a tornado's Air visual, then any visual of that tornado, then an object named
        // "Tornado_Default".
        var source = FromTornadoPrefab() ?? ByName("Tornado_Default");
        if (source == null)
        {
            // Logged only on the first failed scan, so the retries stay quiet.
            if (_scans == 1) ModLog.Info("Air: the game's tornado art isn't loaded yet; using the drawn whirlwind for now.");
            return null;
        }

        // Passing false keeps the copy's local transform relative to root instead of keeping its
        // world pose.
        var copy = UnityEngine.Object.Instantiate(source, root, false);
        copy.SetActive(false);
        // An inactive copy nothing else references could otherwise be unloaded as an unused asset.
        copy.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        _height = Measure(copy);
        _template = copy;

        ModLog.Info(System.FormattableString.Invariant($"Air: whirlwind uses the game's tornado '{source.name}' (height {_height:0.##}). {Describe(copy)}"));
        return copy;
    }

    /// <summary>Restarts every effect in the art from its first frame.</summary>
    public static void Play(GameObject go)
    {
        // Inactive children are included. Clear before Play makes a reused copy start over instead
        // of carrying on.
        foreach (var system in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            system.Clear(true);
            system.Play(true);
        }
    }

    private static GameObject? FromTornadoPrefab()
    {
        foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Tornado>()))
        {
            var tornado = found?.TryCast<Tornado>();
            var visuals = tornado?.elementalTornadoVisuals;
            if (visuals == null) continue;

            GameObject? any = null;
            foreach (var v in visuals)
            {
                if (v == null || v.TornadoVisual == null) continue;
                any ??= v.TornadoVisual;
                if (v.ElementType == Element.Air) return v.TornadoVisual;
            }

            // Only a tornado with no Air visual reaches here, and its first non-null visual is
            // used.
            if (any != null) return any;
        }

        return null;
    }

    private static GameObject? ByName(string name)
    {
        foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>()))
        {
            var go = found?.TryCast<GameObject>();
            if (go != null && go.name == name) return go;
        }

        return null;
    }

    /// <summary>Height in its own local units, measured with it active so the renderers report right.</summary>
    private static float Measure(GameObject go)
    {
        var wasActive = go.activeSelf;
        // Renderers under an inactive object may not report bounds. The previous state is restored
        // below.
        go.SetActive(true);

        var ground = float.MaxValue;
        var top = float.MinValue;
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are left out: only the column's geometry is measured.
            if (renderer.TryCast<ParticleSystemRenderer>() != null) continue;

            var b = renderer.bounds;
            if (b.size.y <= 0f) continue;

            ground = Mathf.Min(ground, b.min.y);
            top = Mathf.Max(top, b.max.y);
        }

        go.SetActive(wasActive);
        // Divides by the world scale to get local units: bounds 0 to 6 at scale 2 give 3. The
        // 0.0001 floor guards a zero scale. Falls back to 4 when nothing had height.
        return top > ground ? (top - ground) / Mathf.Max(0.0001f, go.transform.lossyScale.y) : 4f;
    }

    private static string Describe(GameObject go)
    {
        var sb = new System.Text.StringBuilder("Parts:");
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            sb.Append(' ').Append(renderer.gameObject.name).Append('[').Append(renderer.GetIl2CppType().Name).Append(']');
        return sb.ToString();
    }
}
