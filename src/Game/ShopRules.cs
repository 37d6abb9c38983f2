using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeElements.Core;
using UnityEngine;
using UnityEngine.Localization.Components;
using TMPro;

namespace SpellBrigadeElements.Game;

// Everything about the store: which of the rolled infusion cards stay, which new element cards are
// added, and the text written on the cards.
internal static class ShopRules
{
    /// <summary>
    /// Counts offer log lines; only the first eight offers are logged.
    /// </summary>
    private static int _logged;

    // Test mode: at most two of the game's own element cards are kept beside the new ones.
    public static bool TestCards = false;

    /// <summary>
    /// Both unlock checks need AlwaysUnlocked, so with it off the shop never adds Earth or Air.
    /// </summary>
    public static bool EarthUnlocked() => ModConfig.EarthEnabled.Value && ModConfig.AlwaysUnlocked.Value
                                                                        && CoopGuard.Open;
    public static bool AirUnlocked() => ModConfig.AirEnabled.Value && ModConfig.AlwaysUnlocked.Value
                                                                   && CoopGuard.Open;

    /// <summary>
    /// The most recent card texts, oldest dropped first; at most 51 entries.
    /// </summary>
    public static readonly List<string> Written = new List<string>();

    // Called with each rolled list for one spell.
    public static void Adjust(InfusionInventoryGenerator generator, SpellType spell,
                              Il2CppSystem.Collections.Generic.List<StoreItem> items)
    {
        if (items == null) return;
        // Runs first, so the test cap below only counts what the normal rules left.
        AdjustNormal(generator, spell, items);
        if (!TestCards) return;
        int gameRolled = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var sp = items[i]?.TryCast<SpellInfusionItem>();
            // Cards of new elements and items that are not infusions never count and are never
            // removed.
            if (sp == null || Elements.IsNew(sp.Element)) continue;
            if (gameRolled < 2) gameRolled++;
            else { items.RemoveAt(i); i--; }
        }
    }

    private static void AdjustNormal(InfusionInventoryGenerator generator, SpellType spell,
                              Il2CppSystem.Collections.Generic.List<StoreItem> items)
    {
        var stats = generator.PlayerStats;
        // The element before anything was offered or taken away.
        ElementType current = stats == null ? ElementType.None : stats.GetElement(spell);

        // Taken before the removals below, which may remove every card of the game's that could
        // serve as a copy.
        var template = Template(items, generator);

        bool combos = ModConfig.Combos.Value;
        if (Elements.IsNew(current))
        {
            // A spell on a new element keeps only that element's card and, with combinations on,
            // the cards it combines with.
            bool shelf = current == Elements.Earth || current == Elements.Wind;
            // Backwards, so a removal does not shift items not yet visited.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var sp = items[i]?.TryCast<SpellInfusionItem>();
                if (sp == null) continue;
                bool keep = shelf && (sp.Element == current ||
                    (combos && NewElements.Combine((int)current, (int)sp.Element) != null));
                if (!keep) items.RemoveAt(i);
            }
            if (!shelf || !ModConfig.OfferInShop.Value) return;

            // Puts back the game's unlocked single elements the roll did not include; Offer skips
            // ones already present.
            if (combos)
                foreach (int single in NewElements.VanillaSingles)
                {
                    var element = (ElementType)single;
                    if (Unlocked(generator, element)) Offer(items, template, element, spell, current);
                }
        }
        else
        {
            if (!ModConfig.OfferInShop.Value) return;

            // Continuing from an element of the game's: only a single one may go on, with combinations on.
            if (current != ElementType.None && (!combos || !NewElements.IsVanillaSingle((int)current))) return;
        }

        if (EarthUnlocked())
        {
            var earthCombo = NewElements.Combine((int)current, NewElements.Earth);
            // Combine gives null when the two cannot join; a result that is a pair needs
            // combinations on.
            if (earthCombo != null && (combos || !NewElements.IsPair(earthCombo.Value)))
                Offer(items, template, Elements.Earth, spell, current);
        }
        if (AirUnlocked())
        {
            var airCombo = NewElements.Combine((int)current, NewElements.Air);
            if (airCombo != null && (combos || !NewElements.IsPair(airCombo.Value)))
                Offer(items, template, Elements.Wind, spell, current);
        }
    }

    private static bool Unlocked(InfusionInventoryGenerator generator, ElementType element)
    {
        try { return generator.IsUnlocked(element); }
        catch { return true; }   // no declaration: leave the game's own decision in place
    }

    private static void Offer(Il2CppSystem.Collections.Generic.List<StoreItem> items,
                              SpellInfusionItem template, ElementType element, SpellType spell,
                              ElementType current)
    {
        // Duplicates are found by element alone, whatever the card's other settings.
        foreach (var existing in items)
        {
            var e = existing?.TryCast<SpellInfusionItem>();
            if (e != null && e.Element == element) return;   // already offered: do not duplicate
        }
        // Without a card to copy nothing is added, and this is logged only once.
        if (template == null)
        {
            ModLog.InfoOnce("shop-template", $"Shop: no game infusion card to copy for {spell}; new elements not offered this time.");
            return;
        }
        var card = new SpellInfusionItem(template.TitleEntry, template.DescriptionEntry,
                                         element, template.Configuration);
        items.Add(card.Cast<StoreItem>());
        if (_logged++ < 8)
            ModLog.Info($"Shop: {Elements.DisplayName(element)} offered for {spell} (currently {Elements.Name(current)}).");
    }

    // The first of the game's own element cards that has a configuration; new cards are copied from it.
    private static SpellInfusionItem Template(Il2CppSystem.Collections.Generic.List<StoreItem> items,
                                              InfusionInventoryGenerator generator)
    {
        for (int i = 0; i < items.Count; i++)
        {
            var sp = items[i]?.TryCast<SpellInfusionItem>();
            // A card without a configuration cannot serve as a copy.
            if (sp != null && !Elements.IsNew(sp.Element) && sp.Configuration != null) return sp;
        }
        return null;
    }

    // The text of a new element's card, by what the spell already has: a pair's own text, the element
    // twice, or the element alone.
    public static void WriteCardText(SpellInfusionCard card, ElementType element)
    {
        ElementType current = ElementType.None;
        try
        {
            // If the stats cannot be read, the spell counts as having no element and gets the
            // plain text.
            var stats = PlayerAccess.Local(UnityEngine.Time.unscaledTime)?.stats;
            if (stats != null) current = stats.GetElement(card.Spell);
        }
        catch { }
        try
        {
            // Any failure here falls through to the plain text.
            int? whole = NewElements.Combine((int)current, (int)element);
            if (whole != null && NewElements.IsPair(whole.Value))
            {
                WritePair(card, current, element, whole.Value);
                return;
            }
        }
        catch { }
        bool same = current == element;
        // Every element that is not wind is written as Earth.
        string name = Elements.IsWind(element) ? "Air" : "Earth";
        // For example the same element twice gives "Air + Air".
        string title = same ? name + " + " + name : name;
        string hex = Hex(card, element);
        string description = same
            ? CardTexts.Second(name, hex, name, hex, title, Hex(card, Elements.IsWind(element) ? Elements.WindDouble : Elements.EarthDouble), true)
            : CardTexts.First(name, hex);
        Set(card.localizedTitle, title);
        Set(card.localizedDescription, description);
        if (card.fusionText != null) card.fusionText.text = title;
        Remember(title, description);
    }

    // What the shop wrote most recently, capped.
    private static void Remember(string title, string description)
    {
        // Removing at more than 50, before the add, caps the list at 51.
        if (Written.Count > 50) Written.RemoveAt(0);
        Written.Add(title + " | " + description);
    }

    // A card of the game's on a spell with a new element: written as the pair the two make.
    public static void WritePairCardText(SpellInfusionCard card, ElementType cardElement)
    {
        var stats = PlayerAccess.Local(UnityEngine.Time.unscaledTime)?.stats;
        // In each early return the game's own text is left as it is.
        if (stats == null) return;
        var current = stats.GetElement(card.Spell);
        if (!Elements.IsNew(current)) return;
        var whole = NewElements.Combine((int)current, (int)cardElement);
        if (whole == null || !NewElements.IsPair(whole.Value)) return;
        WritePair(card, current, cardElement, whole.Value);
    }

    private static void WritePair(SpellInfusionCard card, ElementType current, ElementType added, int pair)
    {
        string title = PairTexts.Title(pair);
        // Falls back to the display name when the pair has no name of its own.
        string name = NewElements.PairName(pair) ?? NewElements.DisplayName(pair);
        string description = CardTexts.Second(NameOf(card, current), Hex(card, current),
            NameOf(card, added), Hex(card, added), name, Hex(card, (ElementType)pair), false);
        Set(card.localizedTitle, title);
        Set(card.localizedDescription, description);
        if (card.fusionText != null) card.fusionText.text = title;
        Remember(title, description);
    }

    // The name of an element: the mod's own for a new one, the game's localised name otherwise.
    private static string NameOf(SpellInfusionCard card, ElementType element)
    {
        if (Elements.IsNew(element)) return Elements.DisplayName(element);

        string named;
        try { named = card.GetLocalizedElementName(element); }
        catch { named = null; }
        // An empty or failed lookup falls back to the enum name.
        return !string.IsNullOrEmpty(named) ? named : element.ToString();
    }

    private static string Hex(SpellInfusionCard card, ElementType element)
    {
        // An empty string when there is no theme or the lookup fails.
        try { return card.theme?.GetElementHexadecimal(element) ?? ""; }
        catch { return ""; }
    }

    // Switches the card's localisation back on, so the game writes its own text again.
    public static void RestoreLocalisation(SpellInfusionCard card)
    {
        if (card.localizedTitle != null && !card.localizedTitle.enabled) card.localizedTitle.enabled = true;
        if (card.localizedDescription != null && !card.localizedDescription.enabled) card.localizedDescription.enabled = true;
    }

    // Shows the text directly and switches the localisation component off, so it does not overwrite it.
    private static void Set(LocalizeStringEvent ev, string text)
    {
        if (ev == null) return;
        ev.enabled = false;
        // The label on the same object first, then any in its children, inactive ones included.
        var label = ev.GetComponent(Il2CppType.Of<TMP_Text>())?.TryCast<TMP_Text>()
                 ?? ev.GetComponentInChildren(Il2CppType.Of<TMP_Text>(), true)?.TryCast<TMP_Text>();
        if (label != null) label.text = text;
    }
}
