using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeElements.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Makes an Earth or Air VARIANT of a projectile's own prefab. The copy gets its materials,
/// particle systems, VFX graph colours, trails, lights, sprites and the Dice's own colour fields
/// recoloured, and the Dice's indicator/effect prefabs are swapped for the same-element versions too.
/// The copy lives in an inactive, hidden holder and is always inactive (Instantiate under an
/// inactive parent), so it never runs on its own.
///
/// Networking: prefabs with a NetworkObject anywhere in their tree are not recoloured; they keep
/// the plain look.
/// </summary>
internal static class ElementLook
{
    private static GameObject? _holder;
    private static bool _registered;
    private static int _logs;
    private const float DiceEarthShade = 0.45f;
    private static int[]? _colIds;
    private static int[]? _matIds;
    public static int ApplierFixes;

    /// <summary>The palette for an element's look, or null when spell looks are off in settings or the element has neither look.</summary>
    public static Palette? PaletteFor(ElementType e)
    {
        if (!ModConfig.SpellLook.Value) return null;
        // Earth is checked first, so an element that looks both ways gets the Earth palette.
        if (Elements.LooksEarth(e)) return EarthPalette;
        if (Elements.LooksWind(e)) return AirPalette;
        return null;
    }

    public static int Built { get; private set; }
    public static int Skipped { get; private set; }

    public static GameObject Variant(GameObject prefab, Palette p)
    {
        // A null prefab is passed back as it is.
        if (prefab == null) return prefab;
        // The key is the native pointer plus the palette name, so one prefab can hold an Earth
        // copy and an Air copy side by side.
        var key = (prefab.Pointer, p.Name);
        // A cached null marks a prefab that was networked or failed to build, so it is not retried
        // until Clear and the plain prefab is returned. The Unity null check also sends a
        // destroyed copy back to the plain prefab.
        if (Cache.TryGetValue(key, out var hit)) return hit != null ? hit : prefab;
        GameObject? v = null;
        try { v = Make(prefab, p); }
        catch (Exception e) { ModLog.Warn($"Spell look: couldn't recolour '{prefab.name}' for {p.Name} ({e.GetType().Name}: {e.Message}); it keeps the plain look."); }
        // The result is cached even when it is null, so a failing prefab logs its warning only
        // once per palette.
        Cache[key] = v;
        return v != null ? v : prefab;
    }

    private static GameObject? Make(GameObject prefab, Palette p)
    {
        // Networked prefabs are left alone.
        foreach (var c in prefab.GetComponentsInChildren<Component>(true))
        {
            // Missing scripts show up as null components and are skipped.
            if (c == null) continue;
            var type = c.GetIl2CppType().Name;
            if (type.Contains("NetworkObject"))
            {
                // This counts once per prefab and palette, because the null result is cached.
                Skipped++;
                ModLog.Info($"Spell look: '{prefab.name}' is networked ({type}); it keeps the plain look.");
                return null;
            }
        }
        Register();
        if (_holder == null)
        {
            _holder = new GameObject("SpellBrigadeElements_SpellLooks");
            // This is deactivated before anything is parented to it, so no copy is ever active.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.HideAndDontSave;
        }
        // The holder is inactive, so the copy is inactive in the hierarchy and its Awake and
        // OnEnable do not run.
        var copy = UnityEngine.Object.Instantiate(prefab, _holder.transform);
        try
        {
            copy.name = prefab.name + "_" + p.Name;
            // Spawned clones of the copy keep this suffix in their name, which is how PaletteOf and
            // ApplyOnSpawn recognise them.
            BySuffix["_" + p.Name] = p;
            var n = Restyle(copy, p);
            // Earth dice are shaded darker.
            if (p == EarthPalette && prefab.name.StartsWith("Dice", System.StringComparison.OrdinalIgnoreCase)) Darken(copy, DiceEarthShade);

            foreach (var d in copy.GetComponentsInChildren<Dice>(true))
            {
                var em = Map(d.emissionColor, p);
                // The same shade is applied to emission, and alpha is kept.
                if (p == EarthPalette) em = new Color(em.r * DiceEarthShade, em.g * DiceEarthShade, em.b * DiceEarthShade, em.a);
                d.emissionColor = em;

                // Referenced prefabs outside the copy get their own element variant.
                if (d.dangerIndicator != null && !IsInside(d.dangerIndicator, copy)) d.dangerIndicator = Variant(d.dangerIndicator, p);
                if (d.explosionVfx != null && !IsInside(d.explosionVfx, copy)) d.explosionVfx = Variant(d.explosionVfx, p);
                if (d.chargeVfx != null && !IsInside(d.chargeVfx, copy)) d.chargeVfx = Variant(d.chargeVfx, p);
                n.other++;
            }
            // This is added only when registration succeeded, because the type has to be known to the
            // runtime before AddComponent can use it.
            if (_registered) copy.AddComponent<LookApplier>();
            Built++;
            // Only the first 8 builds are logged.
            if (_logs++ < 8)
                ModLog.Info($"Spell look: made '{copy.name}' ({n.materials} material(s), {n.particles} particle system(s), {n.vfx} VFX colour(s), {n.other} trail/light/sprite).");
            return copy;
        }
        catch
        {
            // A copy that failed partway is destroyed, so no half-built orphan stays in the holder.
            UnityEngine.Object.Destroy(copy);
            throw;
        }
    }

    /// <summary>Darkens every colour of the mesh renderers' materials on the copy by <paramref name="shade"/>.</summary>
    private static void Darken(GameObject copy, float shade)
    {
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh renderers are darkened; trail, line, sprite and particle materials keep
            // the Restyle colour.
            if (r.TryCast<MeshRenderer>() == null && r.TryCast<SkinnedMeshRenderer>() == null) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // A fresh material per slot keeps the darkening off the shared materials that
                // MaterialFor caches for other copies.
                var mat = new Material(mats[i]) { name = mats[i].name + "_Dark", hideFlags = HideFlags.DontUnloadUnusedAsset };
                Darkened.Add(mat);
                foreach (var pid in ColorIds(mat))
                { var c = mat.GetColor(pid); mat.SetColor(pid, new Color(c.r * shade, c.g * shade, c.b * shade, c.a)); }
                mats[i] = mat;
            }
            r.sharedMaterials = mats;
        }
    }

    /// <summary>True when <paramref name="go"/> shares its root with <paramref name="root"/>.</summary>
    private static bool IsInside(GameObject go, GameObject root) => go.transform.root == root.transform.root;

    /// <summary>Registers the LookApplier component type once, so copies can carry it.</summary>
    private static void Register()
    {
        if (_registered) return;
        try
        {
            // The type is registered only when it is not already known to the runtime.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<LookApplier>())
                ClassInjector.RegisterTypeInIl2Cpp<LookApplier>();
            // This is set only on success, so a failed registration is tried again on the next
            // Make.
            _registered = true;
        }
        catch (Exception e) { ModLog.Warn($"Spell look: couldn't register the VFX helper ({e.Message}); VFX colours rely on the copy only."); }
    }

    /// <summary>Recolours every colour in the variant by looking it up in the map.</summary>
    public static Counts Restyle(GameObject root, Palette p)
    {
        var c = new Counts();

        // Materials first: every renderer rebuilds its own list and recolours each material.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // VFX renderers are skipped because visual effects are recoloured through their graph
            // properties in RestyleVfx.
            if (r.TryCast<VFXRenderer>() != null) continue;
            var mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                mats[i] = MaterialFor(m, p);
                changed = true;
                c.materials++;
            }
            // sharedMaterials hands out an array copy, so the edited array has to be assigned
            // back.
            if (changed) r.sharedMaterials = mats;
            // TryCast is needed because the renderer is an IL2CPP object, and a managed type test
            // would not see its native type.
            var trail = r.TryCast<TrailRenderer>();
            if (trail != null)
            {
                trail.startColor = Map(trail.startColor, p); trail.endColor = Map(trail.endColor, p); c.other += 1;
            }
            var line = r.TryCast<LineRenderer>();
            if (line != null)
            {
                line.startColor = Map(line.startColor, p); line.endColor = Map(line.endColor, p); c.other += 1;
            }
            var sprite = r.TryCast<SpriteRenderer>();
            if (sprite != null)
            {
                sprite.color = Map(sprite.color, p); c.other += 1;
            }
        }

        // Particles: start colour, colour over lifetime and trail colours.
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The module is a handle onto the system, so setting its properties writes through
            // without reassigning.
            var main = ps.main;
            main.startColor = Map(main.startColor, p);

            var mod = ps.colorOverLifetime;
            // Disabled modules are left as they are.
            if (mod.enabled) mod.color = Map(mod.color, p);

            var trails = ps.trails;
            if (trails.enabled) trails.colorOverLifetime = Map(trails.colorOverLifetime, p);
            c.particles++;
        }

        // Unity lights and Visual Effect Graph instances.
        foreach (var l in root.GetComponentsInChildren<Light>(true)) { l.color = Map(l.color, p); c.other += 1; }
        foreach (var v in root.GetComponentsInChildren<VisualEffect>(true))
            c.vfx += RestyleVfx(v, p);
        return c;
    }

    /// <summary>
    /// True when the mod's maps know this visual's colours: either its graph asset name has known
    /// gradients, or it exposes one of the known colour vector properties.
    /// </summary>
    public static bool KnowsVfx(VisualEffect v)
    {
        var asset = v.visualEffectAsset;
        if (asset != null && VfxGradients.ContainsKey(asset.name)) return true;
        // Property ids are resolved once and then reused.
        _colIds ??= Array.ConvertAll(VfxColors, Ids.Of);
        foreach (var pid in _colIds) if (v.HasVector4(pid)) return true;
        return false;
    }

    /// <summary>Describes a shader's properties for the diagnosis report, so an unmapped material names its property layout.</summary>
    private static string PropertyList(Shader? shader)
    {
        if (shader == null) return "no shader";
        try
        {
            int count = shader.GetPropertyCount();
            var parts = new List<string>();
            // At most 16 properties are listed to keep each report line short.
            for (int i = 0; i < count && i < 16; i++) parts.Add($"#{shader.GetPropertyNameId(i)}:{shader.GetPropertyType(i)}");
            return string.Join(", ", parts);
        }
        catch (Exception e) { return "properties unreadable: " + e.GetType().Name; }
    }

    /// <summary>
    /// Everything in a copy that still carries an unmapped colour.
    /// A material with no colour property is reported with its shader's property ids.
    /// </summary>
    public static List<string> Leftovers(GameObject copy, Palette p)
    {
        var found = new List<string>();
        _matIds ??= Array.ConvertAll(MatColors, Ids.Of);
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            if (r.TryCast<VFXRenderer>() != null) continue;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                var ids = ColorIds(m);
                foreach (var pid in ids)
                {
                    var c = m.GetColor(pid);
                    if (!p.IsMapped(c.r, c.g, c.b))
                    { found.Add($"material {m.name} on {r.name}: colour ({c.r:0.##}, {c.g:0.##}, {c.b:0.##}) not mapped"); break; }
                }
                // With no colour property, only the texture gives the colour, and Restyle cannot
                // change it.
                if (ids.Length == 0)
                    found.Add($"material {m.name} on {r.name} (shader {m.shader?.name}) has no colour property: texture colour stays ({PropertyList(m.shader)})");
            }
        }
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var c = ps.main.startColor.color;
            // Only a plain single colour is checked; gradient and two-colour modes are not
            // reported.
            if (ps.main.startColor.mode == ParticleSystemGradientMode.Color && !p.IsMapped(c.r, c.g, c.b))
                found.Add("particles " + ps.name + ": start colour not mapped");
        }
        foreach (var v in copy.GetComponentsInChildren<VisualEffect>(true))
            if (!KnowsVfx(v))
                found.Add($"VFX graph {(v.visualEffectAsset == null ? "?" : v.visualEffectAsset.name)} on {v.name}: colours unknown, not recoloured");
        return found;
    }

    /// <summary>The gradient properties of a graph's colour sets, resolved by the graph's asset name.</summary>
    public static int[] GradientIds(VisualEffect v)
    {
        var asset = v.visualEffectAsset;
        // A graph without an asset uses the empty name, which has no gradients, so it gets an
        // empty list.
        string name = asset == null ? "" : asset.name;
        if (GradIdsByAsset.TryGetValue(name, out var hit)) return hit;
        // Misses are cached too, so each asset name is resolved only once.
        int[] ids = VfxGradients.TryGetValue(name, out var names) ? Array.ConvertAll(names, Ids.Of) : Array.Empty<int>();
        GradIdsByAsset[name] = ids;
        return ids;
    }

    /// <summary>Remaps a graph's gradients and colour vectors; returns how many it changed.</summary>
    public static int RestyleVfx(VisualEffect v, Palette p)
    {
        _colIds ??= Array.ConvertAll(VfxColors, Ids.Of);
        int n = 0;
        foreach (var pid in GradientIds(v))
        {
            if (!v.HasGradient(pid)) continue;
            var g = v.GetGradient(pid);
            if (g == null) continue;
            v.SetGradient(pid, Map(g, p));
            n++;
        }
        foreach (var pid in _colIds)
        {
            if (!v.HasVector4(pid)) continue;
            var col = v.GetVector4(pid);
            var (r, g, b) = p.Map(col.x, col.y, col.z);
            // w is kept as it was.
            v.SetVector4(pid, new Vector4(r, g, b, col.w));
            n++;
        }
        return n;
    }

    private static Material MaterialFor(Material src, Palette p)
    {
        var key = (src.Pointer, p.Name);
        // A destroyed cached material is rebuilt and its entry replaced.
        if (Materials.TryGetValue(key, out var hit) && hit != null) return hit;
        // Copying leaves the source material, and so the plain prefab, unchanged.
        var m = new Material(src) { name = src.name + "_" + p.Name };
        _matIds ??= Array.ConvertAll(MatColors, Ids.Of);
        foreach (var pid in ColorIds(m)) m.SetColor(pid, Map(m.GetColor(pid), p));
        // This keeps the material from being unloaded while nothing references it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Materials[key] = m;
        return m;
    }

    /// <summary>
    /// Colour properties to remap on a material: the known colour names it has, plus every colour
    /// property its shader declares.
    /// </summary>
    public static int[] ColorIds(Material m)
    {
        _matIds ??= Array.ConvertAll(MatColors, Ids.Of);
        var shader = m.shader;
        var set = new List<int>();
        // The known names are tried first; shader-declared colours follow without duplicates.
        foreach (var pid in _matIds) if (m.HasProperty(pid)) set.Add(pid);
        if (shader != null)
        {
            // This is cached per shader. After a listing failure the partial list is cached, so
            // the warning appears once.
            if (!ShaderColorIds.TryGetValue(shader.Pointer, out var cached))
            {
                var list = new List<int>();
                try
                {
                    int count = shader.GetPropertyCount();
                    for (int i = 0; i < count; i++) if (shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color) list.Add(shader.GetPropertyNameId(i));
                }
                catch (Exception e) { ModLog.Warn($"Spell look: couldn't list the colour properties of shader '{shader.name}' ({e.GetType().Name})."); }
                cached = list.ToArray();
                ShaderColorIds[shader.Pointer] = cached;
            }
            foreach (var pid in cached) if (!set.Contains(pid)) set.Add(pid);
        }
        return set.ToArray();
    }

    /// <summary>
    /// Alpha is kept.
    /// </summary>
    public static Color Map(Color c, Palette p) { var (r, g, b) = p.Map(c.r, c.g, c.b); return new(r, g, b, c.a); }

    public static Gradient Map(Gradient src, Palette p)
    {
        var ck = src.colorKeys; var mapped = new GradientColorKey[ck.Length];
        for (int i = 0; i < ck.Length; i++) mapped[i] = new GradientColorKey(Map(ck[i].color, p), ck[i].time);
        var ak = src.alphaKeys; var alphas = new GradientAlphaKey[ak.Length];
        // Alpha keys are copied unchanged; only colour keys are remapped.
        for (int i = 0; i < ak.Length; i++) alphas[i] = ak[i];
        var result = new Gradient { mode = src.mode };
        result.SetKeys(mapped, alphas);
        return result;
    }

    public static ParticleSystem.MinMaxGradient Map(ParticleSystem.MinMaxGradient src, Palette p)
    {
        var mode = src.mode;
        // The constructor sets Color mode, so the other modes fill their fields here and the mode
        // is restored afterwards.
        var m = new ParticleSystem.MinMaxGradient(Map(src.color, p));
        switch (mode)
        {
            case ParticleSystemGradientMode.Color: break;
            case ParticleSystemGradientMode.TwoColors: m.colorMin = Map(src.colorMin, p); m.colorMax = Map(src.colorMax, p); break;
            case ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor: if (src.gradient != null) m.gradient = Map(src.gradient, p); break;
            case ParticleSystemGradientMode.TwoGradients: if (src.gradientMin != null) m.gradientMin = Map(src.gradientMin, p); if (src.gradientMax != null) m.gradientMax = Map(src.gradientMax, p); break;
            // Unknown modes are returned untouched.
            default: return src;
        }
        m.mode = mode;
        return m;
    }

    public static Palette? PaletteOf(GameObject go)
    {
        var name = go.name;
        // The first matching suffix in dictionary order wins.
        foreach (var kv in BySuffix) if (name.Contains(kv.Key)) return kv.Value;
        return null;
    }

    public static void ApplyOnSpawn(GameObject go)
    {
        var name = go.name;
        // Only gradients are reapplied here, not colour vectors, and only for the first matching
        // suffix.
        foreach (var kv in BySuffix)
        {
            if (!name.Contains(kv.Key)) continue;
            foreach (var v in go.GetComponentsInChildren<VisualEffect>(true))
                RestyleVfxFromAsset(v, kv.Value);
            return;
        }
    }

    /// <summary>Recolours a graph's gradients from the given palette. Only gradients whose key colours the map does not know are touched, so an already-recoloured copy passes through.</summary>
    private static void RestyleVfxFromAsset(VisualEffect v, Palette p)
    {
        foreach (var pid in GradientIds(v))
        {
            if (!v.HasGradient(pid)) continue;
            var g = v.GetGradient(pid);
            // Gradients whose keys are all already mapped are skipped, so running this again on
            // the same object changes nothing.
            if (g == null || !LooksUnmapped(g, p)) continue;
            v.SetGradient(pid, Map(g, p));
            ApplierFixes++;
        }
    }

    /// <summary>Whether any colour key of the gradient lies outside the palette's grounds. Alpha keys stay put.</summary>
    private static bool LooksUnmapped(Gradient g, Palette p)
    {
        foreach (var k in g.colorKeys)
        {
            var c = k.color;
            // One unmapped key is enough to remap the whole gradient.
            if (!p.IsMapped(c.r, c.g, c.b)) return true;
        }
        return false;
    }

    /// <summary>Clears the per-element cache, destroying its copies and the materials Darken made for them.</summary>
    public static void Clear()
    {
        foreach (var copy in Cache.Values) if (copy != null) UnityEngine.Object.Destroy(copy);
        foreach (var mat in Darkened) if (mat != null) UnityEngine.Object.Destroy(mat);
        Cache.Clear();
        Darkened.Clear();
    }

    private static readonly Palette EarthPalette = new() { Name = "Earth", Map = ElementPalette.Earth, IsMapped = ElementPalette.IsEarth };
    private static readonly Palette AirPalette = new() { Name = "Air", Map = ElementPalette.Air, IsMapped = ElementPalette.IsAir };
    private static readonly Dictionary<string, Palette> BySuffix = new();
    private static readonly Dictionary<(nint, string), GameObject?> Cache = new();
    private static readonly Dictionary<(nint, string), Material> Materials = new();
    private static readonly List<Material> Darkened = new();
    private static readonly Dictionary<string, string[]> VfxGradients = new()
    {
        ["ClapGraph"] = new[] { "ColorOverLifeTime", "RockEmmisionOverLifeTime", "Smoke ColorOverLifeTime", "TeleGraphColor" },
        ["Acid_Effect"] = new[] { "Gradient" },
        ["BellExplosion"] = new[] { "ExplosionColorOverLifeTime", "FloorColorOverLifeTIme" },
        ["ExplodingTickElite_ExplosionVFX"] = new[] { "CoreGradient" },
        ["Windup"] = new[] { "InnerGradient", "OuterGradient" },
        ["PlayerDeath"] = new[] { "FloorColorOverLifeTime" },
        ["InvulnerabilityEffect"] = new[] { "Gradient" },
        ["Ping"] = new[] { "ColorOverLifeTime" },
    };
    private static readonly Dictionary<string, int[]> GradIdsByAsset = new();
    private static readonly string[] VfxColors = { "Color", "Color 2", "FireColor1", "FireColor2", "DoubleFireColor1", "DoubleFireColor2", "FloorColor", "FloorColor 2", "ColorBlend", "ColorRim", "ElementalColorBright", "ElementalColorDark", "SparksColor", "AcidColor", "AcidDoubleColor", "Emmision" };
    private static readonly string[] MatColors = { "_BaseColor", "_Color", "_MainColor", "_TintColor", "_Tint", "_EmissionColor", "_EmissiveColor", "_ColorTint" };
    private static readonly Dictionary<nint, int[]> ShaderColorIds = new();

    /// <summary>A named colour map plus the test for colours it already produces.</summary>
    public sealed class Palette
    {
        public ColorMap Map = null!;
        public Func<float, float, float, bool> IsMapped = null!;
        public string Name = "";
    }

    public delegate (float r, float g, float b) ColorMap(float r, float g, float b);

    public struct Counts
    {
        public int materials;
        public int particles;
        public int vfx;
        public int other;
    }
}
