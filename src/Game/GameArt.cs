using System;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Dresses the bundle's crack and burst in the game's own art, found at runtime: the game's
/// crack texture drawn as a forming crack (<see cref="CrackReveal"/>), rocks punching up at the
/// crack's tips, its smoke on the burst's dust, and boulders heaving up at the burst.
/// </summary>
internal static class GameArt
{
    private static bool _searched;
    private static Texture? _crack;
    private static Texture? _smoke;
    private static Mesh[] _rocks = Array.Empty<Mesh>();
    private static Material? _rockMaterial;

    /// <summary>The crack's particles play the forming-crack sheet, and rocks rise at its tips as it reaches them.</summary>
    public static void RestyleCrack(GameObject go, float radius, float delay)
    {
        Find();
        if (_crack == null) return;   // the bundle's own crack stays
        var variant = CrackReveal.Random(_crack);
        if (variant == null) return;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only the crack decal itself; the bundle's dust and sparks keep their art.
            if (!ps.name.ToLowerInvariant().Contains("crack")) continue;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer == null || renderer.sharedMaterial == null) continue;
            renderer.sharedMaterial = new Material(renderer.sharedMaterial) { name = variant.Sheet!.name, mainTexture = variant.Sheet };
            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = CrackReveal.Tiles;
            sheet.numTilesY = CrackReveal.Tiles;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, CrackReveal.FrameCurve());
        }
        // The crack has formed at FormedAt of the delay and bursts at its end.
        if (ModConfig.CrackSpikes.Value && _rocks.Length > 0)
            EarthSpikes.Spawn(go.transform.parent ?? go.transform, go.transform.position, radius, variant, delay * CrackReveal.FormedAt, delay, _rocks, _rockMaterial!);
    }

    /// <summary>The burst's smoke wears the game's smoke, and boulders heave up inside the cracked area.</summary>
    public static void RestyleBurst(GameObject go)
    {
        Find();
        if (_smoke != null)
            foreach (var renderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var name = renderer.name.ToLowerInvariant();
                if (renderer.sharedMaterial == null || !(name.Contains("smoke") || name.Contains("dust"))) continue;
                renderer.sharedMaterial = new Material(renderer.sharedMaterial) { name = _smoke.name, mainTexture = _smoke };
            }
        // The burst is scaled to its radius, so its scale is the half width of the cracked area.
        if (ModConfig.Boulders.Value && _rocks.Length > 0)
            EarthSpikes.SpawnBoulders(go.transform.parent ?? go.transform, go.transform.position, go.transform.localScale.x, 0f, _rocks, _rockMaterial!);
    }

    /// <summary>Looks the game's art up once, by name.</summary>
    private static void Find()
    {
        if (_searched) return;
        _searched = true;
        try
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                var name = t == null ? "" : t.name.ToLowerInvariant();
                // The mod's own textures are left out.
                if (name.Length == 0 || name.StartsWith("earthcrackreveal") || name.StartsWith("spellbrigadeelements")) continue;
                if (_crack == null && name.Contains("crack")) _crack = t;
                else if (_smoke == null && name.Contains("smoke")) _smoke = t;
            }
            var rocks = new System.Collections.Generic.List<Mesh>();
            foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                var name = m == null ? "" : m.name.ToLowerInvariant();
                if (name.Contains("rock") || name.Contains("boulder") || name.Contains("stone")) rocks.Add(m!);
            }
            _rocks = rocks.ToArray();
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                var name = m == null ? "" : m.name.ToLowerInvariant();
                if (name.Contains("rock") || name.Contains("stone")) { _rockMaterial = m; break; }
            }
            ModLog.Info($"Game art: crack '{(_crack == null ? "-" : _crack.name)}', smoke '{(_smoke == null ? "-" : _smoke.name)}', {_rocks.Length} rock mesh(es), rock material '{(_rockMaterial == null ? "-" : _rockMaterial.name)}'.");
        }
        catch (Exception ex) { ModLog.Warn($"Game art: couldn't look up the game's art ({ex.GetType().Name}: {ex.Message}); the bundle's own look stays."); }
    }
}
