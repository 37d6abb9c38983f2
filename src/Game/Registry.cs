using System;
using System.Text;
using SpellBrigadeElements.Core;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Puts the elements into the game's own element table.
///
/// <para><c>ElementCombiner.Combinations</c> is read by the game when elements are combined, so a
/// pair added there is cast like any other.</para>
/// </summary>
internal static class Registry
{
    private static bool _done;

    /// <summary>Adds the elements once, and only if any of them is enabled.</summary>
    public static void Register()
    {
        // _done is set before the try, so a failed registration is never retried.
        if (_done || !ModConfig.AnyEnabled) { return; }
        _done = true;
        try
        {
            ModLog.Step("Registry: reading ElementCombiner.Combinations");
            var table = ElementCombiner.Combinations;
            if (table == null)
            {
                ModLog.Warn("Registry: the game's element table is missing; Earth isn't registered there.");
                return;
            }
            int singles = 0;
            // Single-element keys are counted once, before any are added; the count then decides
            // whether singles go in.
            foreach (var pair in table)
            {
                if (pair.Key != null && pair.Key.Count == 1) { singles++; }
            }

            // A new element's single is only added when the table already holds single-element entries.
            if (ModConfig.EarthEnabled.Value)
            {
                if (singles > 0)
                {
                    Add(table, Elements.Earth, Elements.Earth);
                }
                Add(table, Elements.EarthDouble, Elements.Earth, Elements.Earth);
            }
            if (ModConfig.AirEnabled.Value)
            {
                if (singles > 0)
                {
                    Add(table, Elements.Wind, Elements.Wind);
                }
                Add(table, Elements.WindDouble, Elements.Wind, Elements.Wind);
            }
            if (ModConfig.Combos.Value)
            {
                // Each new element with each of the game's own single elements.
                foreach (int other in NewElements.VanillaSingles)
                {
                    if (ModConfig.EarthEnabled.Value)
                    {
                        // If PairOf gives no value, the cast throws. The catch below then ends
                        // registration, and whatever was already added stays in the table.
                        Add(table, (ElementType)NewElements.PairOf(NewElements.Earth, other)!, Elements.Earth, (ElementType)other);
                    }
                    if (ModConfig.AirEnabled.Value)
                    {
                        Add(table, (ElementType)NewElements.PairOf(NewElements.Air, other)!, Elements.Wind, (ElementType)other);
                    }
                }
                // Earth with Wind goes in only when both new elements are there.
                if (ModConfig.EarthEnabled.Value && ModConfig.AirEnabled.Value)
                {
                    Add(table, (ElementType)NewElements.EarthAir, Elements.Earth, Elements.Wind);
                }
            }
            // The count includes the entries just added.
            ModLog.Info($"Registry: new elements added to the game's element table ({table.Count} entries, {singles} single-element ones).");
        }
        catch (Exception e)
        {
            // Entries added before the failure remain in the table.
            ModLog.Warn($"Registry: could not register Earth ({e.GetType().Name}: {e.Message}).");
        }
    }

    /// <summary>Adds a pair unless its outcome already has one (regardless of order).</summary>
    private static void Add(Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Collections.Generic.List<ElementType>, ElementType> table, ElementType result, params ElementType[] parts)
    {
        // Only outcomes are compared: any entry that already yields this result blocks the add,
        // whatever its parts are.
        foreach (var pair in table)
        {
            if (pair.Value == result) { return; }
        }
        // Each key is a fresh list, with the parts in the order given.
        var key = new Il2CppSystem.Collections.Generic.List<ElementType>();
        foreach (ElementType part in parts) { key.Add(part); }
        table.Add(key, result);
    }

    /// <summary>What is in the table, for the log.</summary>
    public static void Dump()
    {
        // Either collection may be null, and its section is then left out of the dump.
        var table = ElementCombiner.Combinations;
        var core = ElementCombiner.CoreElements;
        var sb = new StringBuilder("Element table:");
        if (core != null)
        {
            sb.Append("\n  core:");
            foreach (ElementType e in core) { sb.Append(' ').Append(Elements.Name(e)); }
        }
        if (table != null)
        {
            foreach (var pair in table)
            {
                sb.Append("\n  [");
                if (pair.Key != null)
                {
                    for (int i = 0; i < pair.Key.Count; i++) { sb.Append(i > 0 ? ", " : "").Append(Elements.Name(pair.Key[i])); }
                }
                sb.Append("] = ").Append(Elements.Name(pair.Value));
            }
        }
        ModLog.Info(sb.ToString());
    }
}
