namespace SpellBrigadeElements.Core;

/// <summary>The mod's text for a localisation key the game has no translation for.</summary>
public static class MissingText
{
    /// <summary>
    /// The display name of the new element whose id ends the key ("Element_102" gives
    /// "Earth + Earth"), else null.
    /// </summary>
    public static string? For(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        int end = key.Length;
        while (end > 0 && !char.IsDigit(key[end - 1])) end--;
        int start = end;
        while (start > 0 && char.IsDigit(key[start - 1])) start--;
        // Only the last run of digits counts, and only when nothing but separators follows it.
        if (start == end || end - start > 4 || (end < key.Length && char.IsLetter(key[end]))) return null;
        int id = int.Parse(key.Substring(start, end - start), System.Globalization.CultureInfo.InvariantCulture);
        return id >= 101 && id <= 115 ? NewElements.DisplayName(id) : null;
    }
}
