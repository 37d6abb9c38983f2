/*
 * Builds card wording as rich-text strings, wrapping each element name in bold and an optional
 * colour tag.
 */
namespace SpellBrigadeElements.Core;

/// <summary>The wording on the infusion cards, with element names in bold and their colour.</summary>
public static class CardTexts
{
    public static string First(string element, string hex)
        => "Infuse this Spell with " + Colored(element, hex) + ".";

    /// <summary>
    /// With more set, "more " goes before the second element's name.
    /// </summary>
    public static string Second(string first, string firstHex, string second, string secondHex, string result, string resultHex, bool more)
        => $"Infuse this {Colored(first, firstHex)} Spell with {(more ? "more " : "")}{Colored(second, secondHex)} to make {Colored(result, resultHex)}.";

    public static string Colored(string name, string hex)
    {
        // A null or empty hex gives bold without colour.
        if (string.IsNullOrEmpty(hex)) return "<b>" + name + "</b>";

        // A missing '#' is added, so "ff8800" becomes "#ff8800".
        var colour = hex.StartsWith("#") ? hex : "#" + hex;
        return $"<b><color={colour}>{name}</color></b>";
    }
}
