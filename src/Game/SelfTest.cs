using System;
using SpellBrigadeElements.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Loads the bundle and spawns the two Earth effects in a spot far below the arena, and reports
/// whether what came up has working shaders.
///
/// <para>It also checks that spells get their Earth look: the particle start colours, the VFX
/// graphs' colour-over-life and the look helper component on a copy of a spell.</para>
///
/// <para>Runs once a few seconds into play when <see cref="ModConfig.SelfTest"/> is on.</para>
/// </summary>
internal static class SelfTest
{
    private static bool _done;

    /// <summary>One-shot trigger, called each frame until it has run. Waits ten seconds from
    /// start-up so the players and the arena exist.</summary>
    public static void Tick()
    {
        // realtimeSinceStartup counts from application start and ignores timeScale, so this fires
        // ten real seconds after launch, not after play begins.
        if (_done || !ModConfig.SelfTest.Value || Time.realtimeSinceStartup < 10f) { return; }
        // _done is set before Run, so a failure is logged once rather than every frame.
        _done = true;
        try { Run(); }
        catch (Exception e) { ModLog.Warn($"Self-test: FAILED with {e}"); }
    }

    public static void Run()
    {
        ModLog.Info("Self-test: start.");
        if (!Visuals.SelfTestLoad())
        {
            ModLog.Warn("Self-test: FAILED, the Unity effect bundle did not load (see the Effects line above). Earth would show the old animations.");
            return;
        }

        // The spawned objects are not cleaned up here; they stay out of sight.
        var hidden = new Vector3(0f, -500f, 0f); // well below the arena, where nothing here can be seen
        GameObject? crack = EarthBundle.Crack(hidden, 2f, 1f);
        GameObject? burst = EarthBundle.Burst(hidden, 2f);
        Report("crack", crack);
        Report("burst", burst);
        ModLog.Info($"Self-test: {EarthSpikes.LiveCount} tip rock(s) queued.");
        // A single & makes SpellLook run and log even when a spawn failed.
        bool pass = (crack != null && burst != null) & SpellLook();
        ModLog.Info(pass ? "Self-test: PASSED, the new Earth effects load and spawn, and Earth spells get their brown look."
            : "Self-test: FAILED, see the lines above.");
    }

    /// <summary>Checks the Earth copies of a made-up spell and, when it is loaded, of the real
    /// Clap spell's prefab: their particle colours, their VFX graphs' colour-over-life and their
    /// helper component.</summary>
    private static bool SpellLook()
    {
        if (!ModConfig.SpellLook.Value) { ModLog.Info("Self-test: spell look is off in the config."); return true; }
        ElementLook.Palette? palette = ElementLook.PaletteFor(Elements.Earth);
        bool pass = true;

        // A made-up prefab first, so the paths are proven on content this mod owns.
        var temp = new GameObject("SelfTestSpell");
        // The object is built while inactive, so the particle system does not play during setup.
        temp.SetActive(false);
        var ps = temp.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        // Components above 1 make this an HDR colour, so the check also covers colours outside 0
        // to 1.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(6f, 5f, 0.6f, 1f));
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.85f, 0.1f), 0f), new GradientColorKey(Color.white, 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        // The gradient runs from yellow to white while fading out, so colour-over-life has keys to
        // remap.
        col.color = new ParticleSystem.MinMaxGradient(Color.white) { gradient = grad, mode = ParticleSystemGradientMode.Gradient };
        var lightObject = new GameObject("Light"); lightObject.transform.SetParent(temp.transform, false);
        lightObject.AddComponent<Light>().color = new Color(1f, 0.8f, 0.2f);  // a yellow light
        var vfxObject = new GameObject("Vfx"); vfxObject.transform.SetParent(temp.transform, false);
        vfxObject.AddComponent<UnityEngine.VFX.VisualEffect>();               // no graph: nothing to edit
        // The light and the graphless VFX count for neither side: only particle start colours and
        // VFX gradients are counted.
        pass &= CheckSpell(temp, palette);
        Object.Destroy(temp);

        // The real thing, wherever the menu has it; its own paths must turn out the same.
        GameObject? clap = null;
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            // Only root objects are considered, so a child with the same name is not taken for the
            // prefab.
            if (go != null && go.name == "Clap_Default" && go.transform.parent == null) { clap = go; break; }
        }
        if (clap == null) { ModLog.Info("Self-test: the clap spell isn't loaded in the menu, so only the made-up spell was checked."); }
        else { pass &= CheckSpell(clap, palette); }
        return pass;

        static bool CheckSpell(GameObject prefab, ElementLook.Palette? palette)
        {
            GameObject copy = ElementLook.Variant(prefab, palette);
            // Variant hands back the prefab itself when it made no copy.
            if (copy == prefab) { ModLog.Warn("Self-test: no Earth copy of '" + prefab.name + "' was made."); return false; }
            // Every behaviour but the look helper is stripped from the test instance, so only what
            // the copy's own colours and helper did is checked.
            var holder = new GameObject("SelfTestHolder");
            // Instantiating under an inactive holder keeps the copy's behaviours from waking
            // before they are stripped.
            holder.SetActive(false);
            GameObject test = Object.Instantiate(copy, holder.transform);
            foreach (MonoBehaviour m in test.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m == null || m.TryCast<LookApplier>() != null) { continue; }
                // A component that cannot be removed is left in place, and the check goes on.
                try { Object.DestroyImmediate(m); } catch { }
            }
            // Once at the root, the copy becomes active if its own flag is set, so the look helper
            // gets to run.
            test.transform.SetParent(null, false);  // unparented before the holder goes
            // The copy sits 20 units below the effects, out of sight as well.
            test.transform.position = new Vector3(0f, -520f, 0f);
            Object.Destroy(holder);
            try
            {
                int brown = 0, other = 0;
                foreach (ParticleSystem p in test.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MinMaxGradient c = p.main.startColor;
                    // Color mode uses its colour and TwoColors uses the upper colour. Gradient
                    // modes are read at time 0; a gradient mode without a gradient falls back to
                    // the plain colour.
                    Color start = c.mode is ParticleSystemGradientMode.Color or ParticleSystemGradientMode.TwoColors ? (c.mode == ParticleSystemGradientMode.Color ? c.color : c.colorMax)
                        : c.gradient != null ? c.gradient.Evaluate(0f) : c.color;
                    if (ElementPalette.IsEarth(start.r, start.g, start.b)) { brown++; } else { other++; }
                }
                int vfxBrown = 0, vfxAll = 0;
                foreach (UnityEngine.VFX.VisualEffect v in test.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true))
                {
                    int id = Ids.Of("ColorOverLifeTime");
                    // A graph that lacks this gradient is skipped, so it counts neither as brown
                    // nor as total.
                    if (System.Array.IndexOf(ElementLook.GradientIds(v), id) < 0 || !v.HasGradient(id)) { continue; }
                    vfxAll++;
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GradientColorKey> keys = v.GetGradient(id).colorKeys;
                    bool allBrown = true;
                    foreach (GradientColorKey k in keys) { allBrown &= ElementPalette.IsEarth(k.color.r, k.color.g, k.color.b); }
                    if (allBrown) { vfxBrown++; }
                }
                bool helper = test.GetComponent<LookApplier>() != null;
                ModLog.Info($"Self-test: spell '{test.name}': {brown} brown / {other} other particle start colour(s), " +
                    $"VFX colour-over-life brown on {vfxBrown}/{vfxAll}, helper {(helper ? "on" : "missing")}, re-applied {ElementLook.ApplierFixes}.");
                // The helper is only logged, not required. A spell with no matching VFX gives 0 of
                // 0, which passes.
                return other == 0 && vfxBrown == vfxAll;
            }
            finally { Object.Destroy(test); }
        }
    }

    /// <summary>Lists what the spawned effect is made of and whether any of it draws.</summary>
    private static void Report(string what, GameObject? go)
    {
        if (go == null) { ModLog.Warn($"Self-test: {what} did NOT spawn."); return; }
        var renderers = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
        int blank = 0; string info = "";
        foreach (ParticleSystemRenderer r in renderers)
        {
            Material m = r.sharedMaterial;
            string shader = m == null || m.shader == null ? "none" : m.shader.name;
            // Both the built-in and the URP texture property names are tried. When there is no
            // material, the texture is shown as "-".
            string texName = m == null ? null! : m.HasProperty("_MainTex") ? "_MainTex" : m.HasProperty("_BaseMap") ? "_BaseMap" : null!;
            Texture tex = texName == null ? null! : m.GetTexture(texName);
            string texInfo = tex == null ? "-" : tex.name;
            // A missing material, a shader whose name contains "Error", or a shader the platform
            // does not support each counts as broken.
            if (m == null || shader.Contains("Error") || !m.shader.isSupported) { blank++; }
            info += $" {r.gameObject.name}[{(r.gameObject.activeSelf ? "" : "off,")}{shader},{texInfo}]";
        }
        ModLog.Info($"Self-test: {what} '{go.name}' spawned with {renderers.Length} particle system(s), {blank} with a broken shader:{info}");
    }
}
