/*
 * Checks how the new elements look. Through the host it covers hit numbers, the spell slot, the
 * element icon, menu names, and the recoloured projectile copy an Earth spell flies. Directly it
 * covers ElementLook.Map on each MinMaxGradient mode and ElementLook.ApplyOnSpawn on spawned
 * clones. Map and Variant take an ElementLook.Palette built here from ElementPalette's Earth map
 * and test, and the Brown helpers check results with that same test. xUnit runs tests in the
 * "Engine" collection one after another, not in parallel with each other.
 */
using System.IO;
using SpellBrigadeElements.Core;
using SpellBrigadeElements.Game;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>The game's UI for the new elements and the spell look: through the host, and ElementLook's rules.</summary>
[Collection("Engine")]
public class LookTests
{
    [Fact]
    public void ANewElementsHitIconFrameAndMenuNameLookLikeIt()
    {
        // A game folder of its own, so the debug icon written during the run can be looked for
        // afterwards.
        var game = Host.NewGame();
        var output = Host.Run(
            "start Clap Fireball Gust\nenemy a 0 0 300\ninfuse Clap Air\ncast Clap a 40\ncast Fireball a 10\n" +
            "infuse Fireball Fire\ninfuse Fireball Lightning\ninfuse Gust Fire\ninfuse Gust Earth\n" +
            "key ctrl+e\ninfuse Clap Earth\nmenu Clap\nmenu Gust\n", game: game);

        // Pure Air numbers are sage; the reused popup gets the game's colours back.
        Assert.Contains("number 40 (0.8, 0.92, 0.7)", output);
        Assert.Contains("number 12 (1, 1, 1)", output);
        Assert.Contains("panel ui_spell_slot_default (0.62, 0.75, 0.54)", output);
        // Ctrl+E switches the Air spell to Earth: the sage goes, the Earth rim and the brown icon come.
        Assert.Contains("Ctrl+E: infused Clap with Earth; it is now Earth.", output);
        Assert.Contains("slot Clap: DoubleFrame, panel ui_spell_slot_fire_double (1, 1, 1), Glow ui_spell_slot_glow_double_infusion (0.8, 0.52, 0.22), icon icon_clap, element icon ui_element_icon_fire_double_Earth", output);
        // The Earth element icon is also written as a PNG to the debug folder under BepInEx.
        Assert.True(File.Exists(Path.Combine(game, "BepInEx", "SpellBrigadeElements-debug", "ui_element_icon_fire_earth.png")));
        // Earth + Earth has no game translation, so its name falls back to the display name, and
        // the menu shows that name.
        Assert.Contains("Text: no game translation for 'Element_102', using \"Earth + Earth\".", output);
        Assert.Contains("menu list Clap: Earth + Earth", output);
        Assert.Contains("menu Clap: Earth + Earth | Earth + Earth", output);
        // Fire then Earth on Gust reads as Magma in the menu.
        Assert.Contains("menu Gust: Magma | Magma", output);
    }

    [Fact]
    public void AnEarthSpellFliesARecolouredCopyAndThePlainPrefabStays()
    {
        // The first mission casts twice with Earth; the second starts fresh and casts a plain
        // Clap, whose prefab must keep its own colours.
        const string Cast = "start Clap\nenemy a 0 0 300\ninfuse Clap Earth\ncast Clap a 10\nwait 0.1\ncast Clap a 10\nstart Clap\nenemy b 0 0\ncast Clap b 10\n";
        var output = Host.Run(Cast);
        // The copy is named after the prefab with the palette name appended.
        Assert.Contains("Spell look: made 'Clap_Default_Earth'", output);
        Assert.Contains("projectile Clap_Default_Earth(Clone):", output);
        Assert.Contains("  Vfx vfx ClapGraph colour over life (0.91, 0.64, 0.32) -> (1, 0.7, 0.35), colour (0.91, 0.64, 0.32)", output);
        Assert.Contains("  Sparks particles start (0.94, 0.65, 0.33) over life (0.91, 0.64, 0.32) -> (1, 0.7, 0.35)", output);
        // The plain projectile still shows its own material colour.
        Assert.Contains("projectile Clap_Default(Clone):\n  Clap_Default(Clone) material Clap_Default_Body: _Color (1, 0.9, 0.6)", output);

        var off = Host.Run(Cast, "[Visuals]\nSpellLook = false\n");
        // With SpellLook off, no _Earth name appears anywhere; the UI element icon name is removed
        // first because it is not part of the spell look.
        Assert.DoesNotContain("_Earth", off.Replace("ui_element_icon_fire_Earth", ""));
    }

    /// <summary>
    /// The Earth palette as ElementLook uses it: the colour map plus the test for colours that are
    /// already mapped.
    /// </summary>
    private static readonly ElementLook.Palette Earth = new() { Name = "Earth", Map = ElementPalette.Earth, IsMapped = ElementPalette.IsEarth };

    /// <summary>
    /// Yellow to white with alpha falling from 1 to 0.2, so the alpha keys can be checked after
    /// mapping.
    /// </summary>
    private static Gradient Yellow()
    {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.85f, 0.1f), 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.2f, 1f) });
        return g;
    }

    private static bool Brown(Color c) => ElementPalette.IsEarth(c.r, c.g, c.b);

    /// <summary>
    /// A gradient counts as brown only if every one of its colour keys passes.
    /// </summary>
    private static bool Brown(Gradient g) => System.Array.TrueForAll((GradientColorKey[])g.colorKeys, k => Brown(k.color));

    [Fact]
    public void MapRecoloursEveryMinMaxGradientModeAndKeepsTheMode()
    {
        // A single colour keeps its mode and its alpha of 0.5.
        var colour = ElementLook.Map(new ParticleSystem.MinMaxGradient(new Color(1f, 0.2f, 0.1f, 0.5f)), Earth);
        Assert.Equal(ParticleSystemGradientMode.Color, colour.mode);
        Assert.True(Brown(colour.color));
        Assert.Equal(0.5f, colour.color.a);

        // Two colours, one gradient and two gradients are each mapped and keep their mode; the
        // gradient also keeps its alpha keys.
        var two = ElementLook.Map(new ParticleSystem.MinMaxGradient(Color.white) { colorMin = new Color(0f, 0f, 1f), colorMax = new Color(0f, 1f, 0f), mode = ParticleSystemGradientMode.TwoColors }, Earth);
        Assert.Equal(ParticleSystemGradientMode.TwoColors, two.mode);
        Assert.True(Brown(two.colorMin) && Brown(two.colorMax));

        var mapped = ElementLook.Map(new ParticleSystem.MinMaxGradient(Color.white) { gradient = Yellow(), mode = ParticleSystemGradientMode.Gradient }, Earth);
        Assert.Equal(ParticleSystemGradientMode.Gradient, mapped.mode);
        Assert.True(Brown(mapped.gradient));
        Assert.Equal(0.2f, mapped.gradient.alphaKeys[1].alpha);

        var grads = ElementLook.Map(new ParticleSystem.MinMaxGradient(Color.white) { gradientMin = Yellow(), gradientMax = Yellow(), mode = ParticleSystemGradientMode.TwoGradients }, Earth);
        Assert.Equal(ParticleSystemGradientMode.TwoGradients, grads.mode);
        Assert.True(Brown(grads.gradientMin) && Brown(grads.gradientMax));
    }

    [Fact]
    public void ApplyOnSpawnRemapsOnlyGradientsThatAreStillUnmapped()
    {
        // Property id of the colour-over-life gradient, seeded on the effect asset that the
        // prefab's child uses.
        int life = Ids.Of("ColorOverLifeTime");
        var asset = new VisualEffectAsset { name = "ClapGraph" };
        asset._gradients[life] = Yellow();
        var prefab = new GameObject("LookTest");
        var child = new GameObject("Vfx");
        child.transform.SetParent(prefab.transform, false);
        child.AddComponent<VisualEffect>().visualEffectAsset = asset;

        // Variant makes the Earth copy with its gradient already mapped.
        var copy = ElementLook.Variant(prefab, Earth);
        Assert.Equal("LookTest_Earth", copy.name);
        Assert.True(Brown(copy.GetComponentInChildren<VisualEffect>(true).GetGradient(life)));

        // A clone that lost its colours (as a graph reset on spawn does) is remapped once; a mapped one is left alone.
        var spawned = Object.Instantiate(copy);
        var vfx = spawned.GetComponentInChildren<VisualEffect>(true);
        // The clone's gradient is set back to yellow, as a reset would leave it.
        vfx.SetGradient(life, Yellow());
        // ApplierFixes counts remaps: one for the reset clone, and none on the second call because
        // it is already brown.
        int before = ElementLook.ApplierFixes;
        ElementLook.ApplyOnSpawn(spawned);
        Assert.Equal(before + 1, ElementLook.ApplierFixes);
        Assert.True(Brown(vfx.GetGradient(life)));
        ElementLook.ApplyOnSpawn(spawned);
        Assert.Equal(before + 1, ElementLook.ApplierFixes);

        // A plain object (no palette suffix) is not touched.
        var plain = Object.Instantiate(prefab);
        // A name without a palette suffix marks an object with no look to apply.
        plain.name = "Plain";
        ElementLook.ApplyOnSpawn(plain);
        Assert.False(Brown(plain.GetComponentInChildren<VisualEffect>(true).GetGradient(life)));
    }
}
