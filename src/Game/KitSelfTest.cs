/*
 * Registers Elements checks with an optional external test kit that is reached only by reflection,
 * so each call into it is skipped when the kit's type can't be loaded. Register hands the kit five
 * coroutine factories that drive the running game by opening an infusion shop, infusing spells,
 * opening the pause menu and filling the shield, and report through the shared Mark, Check and
 * Capture wrappers. DarkCombos installs a Harmony postfix on enemy damage once, then clears the
 * shared counters before its two Phase runs read them. An ErrorWatch log listener, added at
 * registration, counts matching log errors that DarkCombos checks at its end. LookAudit and Names
 * record the state they change and write it back after their captures.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Rendering;
using UnityEngine.VFX;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Optional: if SpellBrigadeTestKit is installed, its Test Kit's "Self-test" pass runs a few
/// Elements-only checks and reports them per check. Nothing here does anything when the kit
/// isn't there. Always Earth/Air and their Dark combos, never other elements.
/// </summary>
internal static class KitSelfTest
{
    /// <summary>
    /// Type.GetType with an assembly-qualified name returns null rather than throwing when that
    /// assembly isn't loaded. Every kit call below tests Api first or goes through ?., so a null
    /// here turns each of them into a no-op.
    /// </summary>
    private static readonly Type Api = Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit");

    private const string Mod = "Elements";

    /// <summary>
    /// Aliases for the game's element values, so comparisons read as "no element" and "Dark".
    /// </summary>
    private const ElementType NoElement = ElementType.None;
    private const ElementType DarkElement = ElementType.Dark;
    /// <summary>
    /// Passed to OfferStoreToAllPlayers right after the infusion inventory generator has been given
    /// a spell.
    /// </summary>
    private const StoreType InfusionStore = (StoreType)1;

    // Patches EnemyHealthContainer.RecordDamageDealtToEnemy, the method the game calls when an enemy
    // takes damage, to count hits by element and by spell. Patches at most once.
    private static bool _damagePatched;
    /// <summary>
    /// Per-element-id counts from CountHit, kept apart from DamageHits. Phase passes when either
    /// table has a count for its combo id.
    /// </summary>
    public static readonly Dictionary<int, int> Hits = new();

    private static void EnsureDamagePatch()
    {
        if (_damagePatched) return;
        // The flag is set before the attempt, so a failed lookup or patch is reported once and not
        // retried for the rest of the session.
        _damagePatched = true;
        try
        {
            // Looks up the exact (float, DamageInfo) overload. A null result means the loaded game
            // has no method with that signature.
            var take = typeof(EnemyHealthContainer).GetMethod("RecordDamageDealtToEnemy",
                new[] { typeof(float), typeof(DamageInfo) });
            if (take == null)
            {
                Mark("EnemyHealthContainer.RecordDamageDealtToEnemy not found, damage hits not counted");
                return;
            }
            // Harmony fills postfix parameters by name, so TakeDamagePostfix's damageSource
            // parameter has to match the patched method's own name for its DamageInfo argument.
            Plugin.Harmony.Patch(take,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(KitSelfTest), nameof(TakeDamagePostfix))));
        }
        catch (Exception e) { Mark("damage hit counter not installed: " + e.GetType().Name); }
    }

    // Enemy damage records with a new element, by element id.
    public static readonly Dictionary<int, int> DamageHits = new();
    /// <summary>
    /// Counts every postfix call, including those with a null DamageInfo, so Seen can show how many
    /// damage records arrived at all.
    /// </summary>
    private static int _takeDamageCalls;
    private static void TakeDamagePostfix(DamageInfo damageSource)
    {
        // Exceptions are swallowed so that a counting error doesn't propagate into the game's own
        // damage call.
        try
        {
            _takeDamageCalls++;
            if (damageSource == null) return;
            var element = damageSource.Element;
            // TryCast gives null for damage that isn't a player spell's. So BySpell counts player
            // spell hits of any element, while DamageHits below counts only elements that
            // Elements.IsNew accepts.
            var info = damageSource.TryCast<PlayerSpellDamageInfo>();
            if (info != null)
            {
                var key = $"{info.Spell}={Elements.DisplayName(element)}";
                BySpell[key] = BySpell.TryGetValue(key, out var c) ? c + 1 : 1;
            }
            if (!Elements.IsNew(element)) return;
            var id = (int)element;
            DamageHits[id] = DamageHits.TryGetValue(id, out var s) ? s + 1 : 1;
        }
        catch { }
    }

    /// <summary>
    /// Keys take the form "&lt;spell&gt;=&lt;element display name&gt;". They are cleared together
    /// with the other counters at the start of DarkCombos.
    /// </summary>
    private static readonly Dictionary<string, int> BySpell = new();

    /// <summary>
    /// Returns early when the kit is absent, so callers can count unconditionally at no cost.
    /// </summary>
    public static void CountHit(ElementType element)
    {
        if (Api == null) return;
        var id = (int)element;
        Hits[id] = Hits.TryGetValue(id, out var c) ? c + 1 : 1;
    }

    public static void Register()
    {
        try
        {
            if (Api == null) return; // Test Kit not installed
            // Each AddStep call passes the mod label, a step name, an order number and a factory
            // that creates the step's coroutine. A missing AddStep method leaves every step
            // unregistered.
            var add = Api.GetMethod("AddStep");
            if (add == null) return;
            add.Invoke(null, new object[] { Mod, "Earth/Air shop card text", 698, (Func<IEnumerator>)CardText });
            add.Invoke(null, new object[] { Mod, "Dark combos (Air + Dark, Earth + Dark)", 700, (Func<IEnumerator>)DarkCombos });
            add.Invoke(null, new object[] { Mod, "element names (escape menu)", 710, (Func<IEnumerator>)Names });
            add.Invoke(null, new object[] { Mod, "Earth/Air spell look audit (every spell)", 720, (Func<IEnumerator>)LookAudit });
            add.Invoke(null, new object[] { Mod, "Stoneskin shield and its bar", 730, (Func<IEnumerator>)ShieldBar });
            // Once added to BepInEx's listeners, Watch receives every later log event. Only
            // DarkCombos resets it and reads its counts.
            BepInEx.Logging.Logger.Listeners.Add(Watch);
            ModLog.Info("Self-test: Test Kit found, Elements steps registered (orders 698, 700, 710, 720, 730).");
        }
        catch (Exception ex) { ModLog.Warn($"Self-test: couldn't register with the Test Kit ({ex.GetType().Name}: {ex.Message})."); }
    }

    private static readonly ErrorWatch Watch = new();

    /// <summary>
    /// Builds the summary for Phase's mark. For example, DamageHits {109: 3}, an empty Hits,
    /// BySpell {"X=Y": 2} and 5 damage calls give "109: 3 hits (5 enemy damage records; by spell:
    /// X=Y 2)".
    /// </summary>
    private static string Seen()
    {
        var elements = new List<string>();
        foreach (var pair in DamageHits)
            elements.Add($"{pair.Key}: {pair.Value} hits");
        foreach (var pair in Hits)
            elements.Add($"{pair.Key}: effect {pair.Value}x");
        var spells = new List<string>();
        foreach (var pair in BySpell)
            spells.Add($"{pair.Key} {pair.Value}");
        return (elements.Count == 0 ? "nothing" : string.Join(", ", elements))
            + $" ({_takeDamageCalls} enemy damage records; by spell: {string.Join(", ", spells)})";
    }

    /// <summary>
    /// Ids that were never hit read as 0, so conditions such as Damage(combo) &gt;= 3 work before
    /// the first hit.
    /// </summary>
    private static int Damage(int id) => DamageHits.TryGetValue(id, out var n) ? n : 0;

    private static int Count(int id) => Hits.TryGetValue(id, out var n) ? n : 0;

    private static void Capture(string label)
    {
        Api?.GetMethod("Capture")?.Invoke(null, new object[] { Mod, label });
    }

    /// <summary>
    /// Returns the kit's own result when it is a bool. Otherwise, including when the kit is absent,
    /// it returns the passed-in ok, so callers such as Names can branch on it either way.
    /// </summary>
    private static bool Check(bool ok, string what)
    {
        var result = Api?.GetMethod("Check")?.Invoke(null, new object[] { Mod, ok, what });
        return result is bool b ? b : ok;
    }

    private static void Mark(string text)
    {
        Api?.GetMethod("Mark")?.Invoke(null, new object[] { Mod, text });
    }

    private static IEnumerator CardText()
    {
        // Drops cards written during earlier passes, so only cards written for this step's shop
        // are checked.
        ShopRules.Written.Clear();
        var freeUntil = Time.realtimeSinceStartup + 10f;
        // The predicate turns true once no shop is open or queued, or after 10 real seconds. Real
        // time isn't scaled by Time.timeScale, so a paused or slowed game still ends the wait.
        yield return new Func<bool>(() => NoShopPending() || Time.realtimeSinceStartup > freeUntil);
        if (!NoShopPending())
        {
            Mark("another shop is open or queued; card text not checked (inconclusive)");
            yield break;
        }
        // TestCards stays set only while this step's shop is being opened and captured. Each exit
        // path after this line clears it again.
        ShopRules.TestCards = true;
        var error = OpenInfusionShop();
        if (error != null)
        {
            ShopRules.TestCards = false;
            Mark("couldn't open an infusion shop (" + error + "); card text not checked (inconclusive)");
            yield break;
        }
        // Three waits in turn: up to 15 s for at least one written card, up to 10 s for the shop
        // panel, then a fixed 1.5 s settle before the capture.
        var until = Time.realtimeSinceStartup + 15f;
        yield return new Func<bool>(() => ShopRules.Written.Count > 0 || Time.realtimeSinceStartup > until);
        var panelUntil = Time.realtimeSinceStartup + 10f;
        yield return new Func<bool>(() => ShopPanelUp() || Time.realtimeSinceStartup > panelUntil);
        var settle = Time.realtimeSinceStartup + 1.5f;
        yield return new Func<bool>(() => Time.realtimeSinceStartup > settle);
        Mark("shop panel " + (ShopPanelUp() ? "up" : "NOT up") + " at the card capture");
        Capture("shop-card-text");
        ShopRules.TestCards = false;
        var written = new List<string>(ShopRules.Written);
        foreach (var card in written)
            Mark("card: " + card);
        if (written.Count == 0)
            Mark("no Earth/Air card in this shop (inconclusive)");
        foreach (var card in written)
        {
            // Card text is everything after the first '|'. For "A|Infuse this spell" that is
            // "Infuse this spell". With no '|', IndexOf gives -1 and the whole entry is used.
            var text = card.Substring(card.IndexOf('|') + 1).Trim();
            // A card passes only if it starts with "Infuse this ", is under 260 characters, and
            // names none of the three listed words.
            Check(text.StartsWith("Infuse this ") && text.Length < 260 && !text.Contains("Aftershock")
                  && !text.Contains("Updraft") && !text.Contains("Juggle"),
                "card text is the game's wording: " + card);
        }
        yield return 1f;
    }

    private static bool ShopPanelUp()
    {
        try
        {
            // Any failure while reading the store counts as the panel not being up.
            return NetworkSingleton<StoreManager>.Instance?.IsShopPanelActive ?? false;
        }
        catch { return false; }
    }

    private static bool NoShopPending()
    {
        try
        {
            var store = NetworkSingleton<StoreManager>.Instance;
            // Ready means a store exists, its panel is closed and its queue is null or empty. An
            // exception gives false, so CardText's first wait then runs its full 10 seconds and
            // the step ends inconclusive.
            return store != null && !store.IsShopPanelActive && (store.storesQueue == null || store.storesQueue.Count == 0);
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns any exception from OfferInfusion into "Type: message" text, with null meaning the shop
    /// was offered. Both methods are marked NoInlining, so OfferInfusion stays a separate call made
    /// inside this try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string OpenInfusionShop()
    {
        try
        {
            return OfferInfusion();
        }
        catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string OfferInfusion()
    {
        var store = NetworkSingleton<StoreManager>.Instance;
        if (store == null) return "no StoreManager";
        var stats = PlayerAccess.Local(Time.unscaledTime)?.stats;
        if (stats == null) return "no local player stats";
        var spells = stats.GetEquippedSpells();
        SpellType? spell = null;
        // The loop condition stops at the first equipped spell with no element, so earlier slots
        // win.
        for (var i = 0; i < spells.Count && !spell.HasValue; i++)
        {
            if (stats.GetElement(spells[i]) == NoElement)
                spell = spells[i];
        }
        if (!spell.HasValue) return "no spell without an element";
        var factory = store.storeInventoryGeneratorFactory?.TryCast<StoreInventoryGeneratorFactory>();
        var generator = factory?.GetOrCreateInfusionStoreInventoryGenerator();
        if (generator == null) return "no infusion inventory generator";
        generator.SetSpell(spell.Value);
        Mark($"infusion shop for {spell.Value}");
        store.OfferStoreToAllPlayers(InfusionStore);
        return null;
    }

    private static IEnumerator LookAudit()
    {
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so configurations
        // that aren't in the scene are audited too. Spell configurations, fist visuals and bomb
        // configurations each add their container under a readable label.
        var containers = new List<(string Name, SpellPrefabContainer Container)>();
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SpellConfiguration>()))
        {
            var config = obj.TryCast<SpellConfiguration>();
            if (config?.PrefabContainer != null)
                containers.Add((config.SpellType.ToString(), config.PrefabContainer));
        }
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<FistController>()))
        {
            var fist = obj.TryCast<FistController>();
            if (fist?.configuration?.VisualsPrefabContainer != null)
                containers.Add(("Fist visuals", fist.configuration.VisualsPrefabContainer));
        }
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BombLauncherBomb>()))
        {
            var bomb = obj.TryCast<BombLauncherBomb>();
            if (bomb?.configuration?.PrefabContainer != null)
                containers.Add(("BombLauncher bomb", bomb.configuration.PrefabContainer));
        }
        Mark($"{containers.Count} prefab container(s)");

        // Each container is checked for both Earth and Wind. The key is the label, element name
        // and default prefab name, so repeated copies of one container are counted once.
        var seen = new HashSet<string>();
        var ok = 0;
        var bad = 0;
        foreach (var (name, container) in containers)
        {
            foreach (var element in new[] { Elements.Earth, Elements.Wind })
            {
                var elementName = Elements.DisplayName(element);
                GameObject prefab = null;
                string error = null;
                try
                {
                    prefab = container.GetPrefab(element);
                }
                catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
                var plain = container.DefaultPrefab;
                var key = $"{name}/{elementName}/{(plain == null ? "" : plain.name)}";
                if (!seen.Add(key)) continue;
                var palette = ElementLook.PaletteFor(element);
                // Three outcomes: no prefab, an exception or no palette is a problem; a prefab
                // name without the "_<palette name>" suffix is the plain prefab; otherwise
                // ElementLook.Leftovers must list nothing. At most four leftovers are quoted.
                if (error != null || prefab == null || palette == null)
                {
                    bad++;
                    Check(false, $"{name} {elementName}: no prefab ({error ?? (palette == null ? "no palette" : "null")})");
                }
                else if (!prefab.name.EndsWith("_" + palette.Name))
                {
                    bad++;
                    Check(false, $"{name} {elementName}: '{prefab.name}' is the plain prefab, not recoloured (networked or copy failed)");
                }
                else
                {
                    var leftovers = ElementLook.Leftovers(prefab, palette);
                    if (leftovers.Count == 0)
                    {
                        ok++;
                        Mark($"{name} {elementName}: '{prefab.name}' fully recoloured");
                    }
                    else
                    {
                        bad++;
                        Check(false, $"{name} {elementName}: '{prefab.name}' has {leftovers.Count} uncoloured part(s): "
                                     + string.Join("; ", leftovers.GetRange(0, Math.Min(4, leftovers.Count))));
                    }
                }
            }
            // Gives up a frame whenever the running total lands on a multiple of 10 after a
            // container. Containers add 0 to 2 results each, so a total can step from 9 to 11 and
            // skip a yield.
            if ((ok + bad) % 10 == 0) yield return null;
        }
        Mark($"look audit: {ok} recoloured, {bad} with problems");
        // The audit as a whole passes when at least one container produced a fully recoloured
        // prefab; each problem was already reported as its own failed check.
        Check(ok > 0, $"at least one spell gets an Earth/Air look ({ok})");

        var stats = PlayerAccess.Local(Time.unscaledTime)?.stats;
        if (stats == null)
        {
            Mark("no local player: no in-game look capture");
            yield break;
        }
        var spells = stats.GetEquippedSpells();
        var saved = new List<(SpellType Spell, ElementType Element)>();
        var set = new List<string>();
        string failure = null;
        try
        {
            // Ensures spell 22 and the first other spell get different elements. Without 22, next
            // starts at 1, so equipped [5, 7] gives 5 Earth (1 is odd) and 7 Wind. With 22
            // equipped, next starts at 0 and the first other spell gets Wind.
            var next = !spells.Contains((SpellType)22) ? 1 : 0;
            for (var i = 0; i < spells.Count; i++)
            {
                // Spells with no attribute entry are skipped, so they are neither changed nor
                // saved for restoring.
                if (!stats.attributeForSpells.TryGetValue(spells[i], out var attributes) || attributes == null) continue;
                var element = (int)spells[i] == 22 ? Elements.Earth
                    : (int)spells[i] == 2 ? Elements.Wind
                    : next++ % 2 == 0 ? Elements.Wind : Elements.Earth;
                saved.Add((spells[i], attributes.Element));
                // The original element is saved first. The spell is then cleared to no element
                // before the infusion, or the direct SetElement fallback when there is no
                // ImprovementsManager.
                attributes.SetElement(NoElement);
                var improvements = NetworkSingleton<ImprovementsManager>.Instance;
                if (improvements != null)
                    improvements.AddSpellInfusion(spells[i], element);
                else
                    attributes.SetElement(element);
                // Records the element read back from stats, which shows what the game actually
                // applied rather than what was asked for.
                set.Add($"{spells[i]} = {Elements.DisplayName(stats.GetElement(spells[i]))}");
            }
            // Rebuilds the cached spell stats once, after every element change.
            stats.CreateCachedSpellStats();
        }
        catch (Exception e) { failure = e.GetType().Name + ": " + e.Message; }
        // If the loop throws midway, saved still holds the spells changed so far, and the restore
        // below writes them back.
        Mark(failure != null
            ? "couldn't set Earth/Air on the spells (" + failure + ")"
            : "Earth/Air spells: " + string.Join(", ", set));
        if (set.Count > 0)
        {
            // Two captures 4 seconds apart, then a dump of the live renderers, all before the
            // elements are put back.
            yield return 4f;
            Capture("earth-air-spells");
            yield return 4f;
            Capture("earth-air-spells-b");
            LiveLook();
        }
        try
        {
            // Restores each saved element through SetElement and rebuilds the cache only when
            // something was saved.
            foreach (var (spell, element) in saved)
            {
                if (stats.attributeForSpells.TryGetValue(spell, out var attributes) && attributes != null)
                    attributes.SetElement(element);
            }
            if (saved.Count > 0)
                stats.CreateCachedSpellStats();
        }
        catch (Exception e) { Mark("couldn't put the spells' elements back (" + e.GetType().Name + ")"); }
    }

    /// <summary>
    /// Logs how active Dice, Energy Zone and Fist renderers look in the running scene.
    /// FindObjectsOfType returns only active objects. Output goes to the mod log, with one summary
    /// mark.
    /// </summary>
    private static void LiveLook()
    {
        try
        {
            var seen = new HashSet<string>();
            var logged = 0;
            foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Past 60 logged lines the loop keeps walking the renderers but logs nothing more.
                if (renderer == null || logged >= 60) continue;
                var root = renderer.transform.root.name;
                var lower = root.ToLowerInvariant();
                // The filter works on the root object's name, lower-cased, so any renderer under a
                // matching root is included.
                if (!(lower.Contains("dice") || lower.Contains("energy") || lower.Contains("zone") || lower.Contains("fist"))) continue;
                var parts = new List<string>();
                try
                {
                    var vfx = renderer.GetComponent<VisualEffect>();
                    if (vfx != null)
                    {
                        // A VisualEffect renderer logs only its asset name. Other renderers log
                        // each shared material with its shader and first color property.
                        parts.Add("VFX " + (vfx.visualEffectAsset == null ? "?" : vfx.visualEffectAsset.name));
                    }
                    else
                    {
                        foreach (var material in renderer.sharedMaterials)
                        {
                            if (material == null)
                            {
                                parts.Add("null");
                                continue;
                            }
                            var ids = ElementLook.ColorIds(material);
                            // A material without color properties shows Color.clear, that is
                            // (0,0,0).
                            var color = ids.Length != 0 ? material.GetColor(ids[0]) : Color.clear;
                            parts.Add($"{material.name} [{material.shader?.name}] ({color.r:0.##},{color.g:0.##},{color.b:0.##})");
                            // Fist and dice mesh or skinned renderers also log every color
                            // property and every texture slot by property id.
                            if ((lower.Contains("fist") || lower.Contains("dice"))
                                && (renderer.TryCast<MeshRenderer>() != null || renderer.TryCast<SkinnedMeshRenderer>() != null))
                            {
                                var all = new List<string>();
                                foreach (var id in ids)
                                {
                                    var c = material.GetColor(id);
                                    all.Add($"#{id}=({c.r:0.##},{c.g:0.##},{c.b:0.##})");
                                }
                                var shader = material.shader;
                                if (shader != null)
                                {
                                    for (var p = 0; p < shader.GetPropertyCount(); p++)
                                    {
                                        if (shader.GetPropertyType(p) != ShaderPropertyType.Texture) continue;
                                        var texture = material.GetTexture(shader.GetPropertyNameId(p));
                                        all.Add($"tex#{shader.GetPropertyNameId(p)}={(texture == null ? "-" : texture.name)}");
                                    }
                                }
                                parts.Add("all: " + string.Join(" ", all));
                            }
                        }
                    }
                }
                catch (Exception e) { parts.Add("(" + e.GetType().Name + ")"); }
                try
                {
                    // Property block colors override the material, so any block colors for the
                    // shared material's color ids are logged too.
                    if (renderer.HasPropertyBlock())
                    {
                        var block = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(block);
                        var shared = renderer.sharedMaterial;
                        if (shared != null)
                        {
                            foreach (var id in ElementLook.ColorIds(shared))
                            {
                                if (!block.HasColor(id)) continue;
                                var c = block.GetColor(id);
                                parts.Add($"block #{id} ({c.r:0.##},{c.g:0.##},{c.b:0.##})");
                            }
                        }
                    }
                    var animator = renderer.GetComponentInParent<Animator>();
                    if (animator != null)
                        parts.Add("animator " + animator.name);
                }
                catch (Exception e) { parts.Add("(block " + e.GetType().Name + ")"); }
                // Identical lines are logged once, so repeated renderers don't use up the 60-line
                // budget.
                var line = $"{root}/{renderer.name} {renderer.GetIl2CppType().Name}: {string.Join("; ", parts)}";
                if (seen.Add(line))
                {
                    ModLog.Info("Live look: " + line);
                    logged++;
                }
            }
            Mark($"live look: {logged} renderer(s) of Dice/Energy Zone/Fist logged");
        }
        catch (Exception e) { Mark($"live look failed ({e.GetType().Name}: {e.Message})"); }
    }

    /// <summary>
    /// Makes sure a spell has Earth, waits for the shield to build, tops it up if needed, checks
    /// the bar, then applies a test hit that must land fully on the shield. A missing player,
    /// ImprovementsManager or local health container stops the step with an exception.
    /// </summary>
    private static IEnumerator ShieldBar()
    {
        var stats = PlayerAccess.Local(Time.unscaledTime)?.stats;
        if (stats == null) throw new InvalidOperationException("no local player stats");
        var improvements = NetworkSingleton<ImprovementsManager>.Instance;
        if (improvements == null) throw new InvalidOperationException("no ImprovementsManager");
        var spells = stats.GetEquippedSpells();
        var earth = 0;
        SpellType? free = null;
        for (var i = 0; i < spells.Count; i++)
        {
            var element = stats.GetElement(spells[i]);
            if (Elements.IsEarth(element)) earth++;
            if (element == NoElement && !free.HasValue) free = spells[i];
        }
        // With no Earth spell and no spell without an element, the first equipped spell is infused
        // instead.
        if (earth == 0 && !free.HasValue && spells.Count > 0)
            free = spells[0];
        var infused = false;
        if (earth == 0 && free.HasValue)
        {
            improvements.AddSpellInfusion(free.Value, Elements.Earth);
            earth = 1;
            infused = true;
            yield return 0.5f;
        }
        // Re-reads the element after the half-second wait, so the Earth check reflects what the
        // game applied.
        if (infused)
            earth = Elements.IsEarth(stats.GetElement(free.Value)) ? 1 : 0;
        Mark($"{earth} Earth spell(s) for the shield");
        Check(earth > 0, "a spell has Earth");

        // Ends after 25 game seconds, 28 real seconds, or once the shield reaches 100, whichever
        // comes first.
        var gameUntil = Time.time + 25f;
        var until = Time.realtimeSinceStartup + 28f;
        yield return new Func<bool>(() => Time.time > gameUntil || Time.realtimeSinceStartup > until || Stoneskin.Value >= 100f);
        yield return 0.3f;
        var fromBursts = Stoneskin.Value;
        Mark($"shield {fromBursts:0}/{Stoneskin.Cap:0} after the wait (from bursts)");
        // For example, bursts giving 70 call TestFill(50, 200), which asks for 120 in total.
        if (fromBursts < 100f)
        {
            Stoneskin.TestFill(120f - fromBursts, 200f);
            Mark($"topped the shield up to {Stoneskin.Value:0} for the bar check (bursts gave {fromBursts:0})");
            yield return 0.3f;
        }
        Capture("stoneskin-bar");
        yield return 0.5f;
        Check(Stoneskin.Value > 0f, $"there is a shield to show ({Stoneskin.Value:0}/{Stoneskin.Cap:0})");
        Check(Stoneskin.BarShowing, "the brown shield bar is showing");

        PlayerHealthContainer local = null;
        foreach (var health in UnityEngine.Object.FindObjectsOfType<PlayerHealthContainer>())
        {
            if (health != null && health.IsLocalPlayer()) local = health;
        }
        if (local == null) throw new InvalidOperationException("no local PlayerHealthContainer");
        // The hit is at most half of the current shield and never above 60. A shield of 120 gives
        // 60; a shield of 80 gives 40. The whole hit should therefore fit inside the shield.
        var hit = Mathf.Min(60f, Stoneskin.Value * 0.5f);
        var shieldBefore = Stoneskin.Value;
        var absorbedBefore = Stoneskin.AbsorbedTotal;
        var healthBefore = local.CurrentHealth;
        local.RemoveHealthOnOwner(hit, local.LastDamageInfo);
        // The absorbed amount comes from the change in Stoneskin.AbsorbedTotal, and it must match
        // the hit within 0.5.
        var took = Stoneskin.AbsorbedTotal - absorbedBefore;
        Mark($"test hit {hit:0.#}: shield {shieldBefore:0} -> {Stoneskin.Value:0}, took {took:0.#}; health {healthBefore:0} -> {local.CurrentHealth:0}");
        Check(Mathf.Abs(took - hit) < 0.5f, $"the shield took the whole {hit:0.#} hit (took {took:0.#})");
        yield return 0.2f;
        Capture("stoneskin-bar-after-hit");
    }

    /// <summary>
    /// Needs at least two equipped spells without an element; otherwise it throws. It infuses some
    /// with Earth + Dark and others with Air + Dark, then checks the damage counters and the log
    /// watch.
    /// </summary>
    private static IEnumerator DarkCombos()
    {
        var stats = PlayerAccess.Local(Time.unscaledTime)?.stats;
        if (stats == null) throw new InvalidOperationException("no local player stats");
        var manager = NetworkSingleton<ImprovementsManager>.Instance;
        if (manager == null) throw new InvalidOperationException("no ImprovementsManager");
        var equipped = stats.GetEquippedSpells();
        var free = new List<SpellType>();
        for (var i = 0; i < equipped.Count; i++)
        {
            if (stats.GetElement(equipped[i]) == NoElement)
                free.Add(equipped[i]);
        }
        Mark($"{equipped.Count} spell(s), {free.Count} without an element");
        if (free.Count < 2) throw new InvalidOperationException("needs two spells without an element");
        // Sorts spells by SlowHitter rank, lowest first, and keeps equipped order among equal
        // ranks.
        free = free.Select((spell, i) => (spell, i))
            .OrderBy(x => SlowHitter(x.spell))
            .ThenBy(x => x.i)
            .Select(x => x.spell)
            .ToList();

        // The patch goes in before the counters are cleared, and all counters start at zero, so
        // both phases see only hits from this run.
        EnsureDamagePatch();
        Watch.Reset();
        Hits.Clear();
        DamageHits.Clear();
        BySpell.Clear();
        _takeDamageCalls = 0;

        var airSpells = new List<SpellType>();
        var earthSpells = new List<SpellType>();
        // Only the first four spells are used, alternating between the lists. Sorted [A, B, C, D,
        // E] gives Air [A, C] and Earth [B, D], with E unused. With two spells, each list gets
        // one.
        for (var i = 0; i < free.Count && i < 4; i++)
            (i % 2 == 0 ? airSpells : earthSpells).Add(free[i]);
        // The Earth phase runs before the Air phase. Counters aren't cleared between them, but
        // each phase reads only its own combo id.
        foreach (var step in Phase(manager, stats, earthSpells, Elements.Earth, 109, "Earth + Dark", "earth-dark"))
            yield return step;
        foreach (var step in Phase(manager, stats, airSpells, Elements.Wind, 114, "Air + Dark", "air-dark"))
            yield return step;
        yield return 1f;
        // Both log checks cover everything logged since Watch.Reset above, across both phases.
        Check(Watch.NotImplemented == 0, $"no NotImplementedException in the log ({Watch.NotImplemented}; first: {Watch.First ?? "none"})");
        Check(Watch.ElementsErrors == 0, $"no Elements errors in the log ({Watch.ElementsErrors}; first: {Watch.First ?? "none"})");
    }

    /// <summary>
    /// Yields the waits for DarkCombos to pass on. It infuses each spell with Dark and then the
    /// element, and checks that each spell's element id equals combo. It then waits for hits,
    /// captures, and passes if combo has damage hits or effect counts.
    /// </summary>
    private static IEnumerable<object> Phase(ImprovementsManager manager, PlayerStats stats, List<SpellType> spells,
        ElementType element, int combo, string label, string shot)
    {
        foreach (var spell in spells)
        {
            manager.AddSpellInfusion(spell, DarkElement);
            manager.AddSpellInfusion(spell, element);
        }
        yield return 0.5f;
        foreach (var spell in spells)
        {
            var got = stats.GetElement(spell);
            Check((int)got == combo, $"{spell} is {label} (got {Elements.DisplayName(got)})");
        }
        var gameStart = Time.time;
        var realStart = Time.realtimeSinceStartup;
        var gameUntil = Time.time + 26f;
        var until = Time.realtimeSinceStartup + 27f;
        // Ends after 26 game seconds, 27 real seconds, or 3 damage hits with the combo element,
        // whichever comes first.
        yield return new Func<bool>(() => Time.time > gameUntil || Time.realtimeSinceStartup > until || Damage(combo) >= 3);
        Mark($"{shot}: {string.Join(" + ", spells)}, {Time.time - gameStart:0.0} s game / {Time.realtimeSinceStartup - realStart:0.0} s real, "
             + $"timeScale {Time.timeScale:0.##}; seen: {Seen()}");
        Capture(shot);
        Check(Damage(combo) > 0 || Count(combo) > 0, $"{label} hits went through ({Damage(combo)} hits, effect ran {Count(combo)}x)");
    }

    /// <summary>
    /// Opens the escape menu if it isn't open, and walks the spell panel through element ids 101 to
    /// 115. Each shown name must look translated. The panel's element and active state and the menu
    /// are put back afterwards.
    /// </summary>
    private static IEnumerator Names()
    {
        var pause = Singleton<PauseMenuManager>.Instance;
        var opened = false;
        try
        {
            if (pause != null && !pause.IsOpen)
            {
                pause.Open();
                opened = true;
            }
        }
        catch (Exception e) { Mark("couldn't open the escape menu: " + e.GetType().Name); }
        yield return 1f;
        Capture("escape-menu");

        SpellStatDetailsPanel panel = null;
        SpellStatDetailsPanel inactive = null;
        // FindObjectsOfTypeAll also returns prefab assets. Their scene isn't valid, so they are
        // skipped. An active panel wins; otherwise the first inactive one is used.
        var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<SpellStatDetailsPanel>());
        for (var i = 0; found != null && i < found.Length && panel == null; i++)
        {
            var candidate = found[i].TryCast<SpellStatDetailsPanel>();
            if (candidate == null || !candidate.gameObject.scene.IsValid()) continue;
            if (candidate.gameObject.activeInHierarchy)
                panel = candidate;
            else if (inactive == null)
                inactive = candidate;
        }
        if (panel == null) panel = inactive;
        if (panel != null)
            Mark($"panel: {PathOf(panel.transform)} (active: {panel.gameObject.activeInHierarchy})");
        var switchedOn = false;
        // Only a panel that is itself inactive and sits at the root is switched on, because
        // turning on an object under an inactive parent wouldn't make it active in the hierarchy.
        if (panel != null && !panel.gameObject.activeSelf && panel.transform.parent == null)
        {
            panel.gameObject.SetActive(true);
            switchedOn = true;
        }
        if (!Check(panel != null, "escape menu spell panel found"))
        {
            Close(pause, opened);
            yield break;
        }

        var original = panel.currentElement;
        var bad = new List<string>();
        for (var id = 101; id <= 115; id++)
        {
            panel.SetElement((ElementType)id);
            panel.TranslateCombinedElements();
            // Two frames pass after setting the element, so the localized text can update before
            // it is read.
            yield return null;
            yield return null;
            var name = TextOf(panel.elementName);
            var combined = panel.combinedElements == null ? "" : panel.combinedElements.text ?? "";
            var shown = name + " | " + combined;
            Mark($"{id}: {shown}");
            // A name is flagged when it is blank, contains "TRANSLATION" in any case, or shows its
            // own numeric id.
            if (string.IsNullOrWhiteSpace(name) || shown.ToUpperInvariant().Contains("TRANSLATION")
                || shown.Contains(id.ToString(CultureInfo.InvariantCulture)))
                bad.Add($"{id} '{shown}'");
            if (id == 114)
                Capture("escape-menu-air-dark");
        }
        Check(bad.Count == 0, bad.Count == 0 ? "all 15 Earth/Air names translated" : "untranslated: " + string.Join("; ", bad));
        try
        {
            // The original element is restored only while the panel is still active.
            if (panel.gameObject.activeInHierarchy)
                panel.SetElement(original);
        }
        catch { }
        try
        {
            if (switchedOn)
                panel.gameObject.SetActive(false);
        }
        catch { }
        Close(pause, opened);
    }

    /// <summary>
    /// Closes the menu only if this test opened it. ForceClose is called when a normal Close leaves
    /// it open.
    /// </summary>
    private static void Close(PauseMenuManager pause, bool opened)
    {
        try
        {
            if (opened && pause != null)
            {
                pause.Close();
                if (pause.IsOpen)
                    pause.ForceClose();
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the hierarchy path from the root down, for example "Canvas/Menu/Panel".
    /// </summary>
    private static string PathOf(Transform t)
    {
        var path = t.name;
        for (var parent = t.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Ranks spells from 0 to 3. Unlisted spells rank 0 and sort first in DarkCombos, so they are
    /// picked before the listed ones.
    /// </summary>
    private static int SlowHitter(SpellType spell)
    {
        switch ((int)spell)
        {
            case 0:
                return 3;
            case 1:
            case 2:
            case 4:
            case 8:
            case 11:
            case 12:
            case 17:
            case 19:
            case 20:
            case 21:
            case 24:
                return 2;
            case 5:
            case 7:
            case 22:
            case 23:
            case 26:
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Reads the TMP_Text on the same object first, then in children, including inactive ones. A
    /// null event or no text gives "".
    /// </summary>
    private static string TextOf(LocalizeStringEvent ev)
    {
        if (ev == null) return "";
        var text = ev.GetComponent(Il2CppType.Of<TMP_Text>())?.TryCast<TMP_Text>();
        if (text == null)
            text = ev.GetComponentInChildren(Il2CppType.Of<TMP_Text>(), true)?.TryCast<TMP_Text>();
        return (text != null ? text.text : null) ?? "";
    }

    /// <summary>
    /// Counts log events that DarkCombos checks and keeps the first matching message. Reset sets
    /// all counts back to zero.
    /// </summary>
    private sealed class ErrorWatch : ILogListener, IDisposable
    {
        public int NotImplemented;
        public int ElementsErrors;
        public string First;

        public LogLevel LogLevelFilter => LogLevel.All;

        public void Reset()
        {
            NotImplemented = 0;
            ElementsErrors = 0;
            First = null;
        }

        /// <summary>
        /// Level is a flags value, so the bitwise test catches any event carrying Error or Fatal.
        /// Exceptions are swallowed so a listener failure can't disturb logging.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                var text = e.Data?.ToString() ?? "";
                var source = e.Source?.SourceName ?? "";
                var counted = false;
                // Messages starting with "SELFTEST" are ignored entirely.
                if (text.StartsWith("SELFTEST")) return;
                // These two texts count at any log level. Other errors count only when the source
                // name contains "Elements" or the text mentions SpellBrigadeElements.
                if (text.Contains("NotImplementedException") || text.Contains("No corruptionFactor"))
                {
                    NotImplemented++;
                    counted = true;
                }
                else if ((e.Level & (LogLevel.Fatal | LogLevel.Error)) != 0)
                {
                    if (source.Contains(Mod) || text.Contains("SpellBrigadeElements"))
                    {
                        ElementsErrors++;
                        counted = true;
                    }
                }
                // Keeps the first counted message, cut to 200 characters, for the check's failure
                // text.
                if (counted && First == null)
                    First = text.Length > 200 ? text.Substring(0, 200) : text;
            }
            catch { }
        }

        public void Dispose()
        {
        }
    }
}
