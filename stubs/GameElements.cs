// Stand-in for the game's elements: the ElementType ids, the element combination table
// (ElementCombiner) and the element theme (colours) and element icon resources.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

/// <summary>The game's elements: five singles, their doubles and their pairs. Earth is only a name.</summary>
public enum ElementType
{
    None = 0,
    Normal = 0,
    Fire = 1,
    FireDouble = 2,
    Lightning = 3,
    LightningDouble = 4,
    FireLightning = 5,
    Acid = 6,
    AcidDouble = 7,
    FireAcid = 8,
    LightningAcid = 9,
    Ice = 10,
    IceDouble = 11,
    FireIce = 12,
    LightningIce = 13,
    AcidIce = 14,
    Dark = 15,
    DarkDouble = 16,
    FireDark = 17,
    LightningDark = 18,
    AcidDark = 19,
    IceDark = 20,
    Earth = 101,
}

/// <summary>Which elements make which: each key lists the parts (in any order), the value is the result.</summary>
public static class ElementCombiner
{
    public static Il2CppGeneric.Dictionary<Il2CppGeneric.List<ElementType>, ElementType> Combinations = new();

    /// <summary>The singles, in the game's order.</summary>
    public static Il2CppGeneric.List<ElementType> CoreElements = new();

    /// <summary>The elements the game itself has data for: None and every result in its own table.</summary>
    internal static readonly System.Collections.Generic.List<ElementType> GameElements = new() { ElementType.None };

    static ElementCombiner()
    {
        ElementType[] singles = { ElementType.Fire, ElementType.Lightning, ElementType.Acid, ElementType.Ice, ElementType.Dark };
        foreach (var single in singles)
        {
            CoreElements.Add(single);
            Add(single, single);
            Add(single + 1, single, single);   // each double's id follows its single's
        }
        Add(ElementType.FireLightning, ElementType.Fire, ElementType.Lightning);
        Add(ElementType.FireAcid, ElementType.Fire, ElementType.Acid);
        Add(ElementType.LightningAcid, ElementType.Lightning, ElementType.Acid);
        Add(ElementType.FireIce, ElementType.Fire, ElementType.Ice);
        Add(ElementType.LightningIce, ElementType.Lightning, ElementType.Ice);
        Add(ElementType.AcidIce, ElementType.Acid, ElementType.Ice);
        Add(ElementType.FireDark, ElementType.Fire, ElementType.Dark);
        Add(ElementType.LightningDark, ElementType.Lightning, ElementType.Dark);
        Add(ElementType.AcidDark, ElementType.Acid, ElementType.Dark);
        Add(ElementType.IceDark, ElementType.Ice, ElementType.Dark);
        foreach (var entry in Combinations) GameElements.Add(entry.Value);
    }

    private static void Add(ElementType result, params ElementType[] parts)
    {
        var key = new Il2CppGeneric.List<ElementType>();
        foreach (var part in parts) key.Add(part);
        Combinations.Add(key, result);
    }

    /// <summary>What these parts make, whatever their order; null when the table has no such entry.</summary>
    public static ElementType? Combine(params ElementType[] parts)
    {
        foreach (var entry in Combinations)
            if (SameParts(entry.Key, parts)) return entry.Value;
        return null;
    }

    /// <summary>The parts the table makes this element from; null for an element it has no entry for.</summary>
    public static Il2CppGeneric.List<ElementType> PartsOf(ElementType element)
    {
        foreach (var entry in Combinations)
            if (entry.Value == element && entry.Key != null) return entry.Key;
        return null;
    }

    private static bool SameParts(Il2CppGeneric.List<ElementType> key, ElementType[] parts)
    {
        if (key == null || key.Count != parts.Length) return false;
        var left = new System.Collections.Generic.List<ElementType>(parts);
        for (int i = 0; i < key.Count; i++)
            if (!left.Remove(key[i])) return false;
        return true;
    }
}

/// <summary>The UI theme: each element's colour, also given as a hex string.</summary>
public class ThemeResource : ScriptableObject
{
    public Il2CppGeneric.Dictionary<ElementType, Color> elementColors = new();
    public Color defaultColor = Color.white;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color GetElementColor(ElementType element)
        => elementColors.TryGetValue(element, out var colour) ? colour : defaultColor;

    /// <summary>"#RRGGBB", for rich text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetElementHexadecimal(ElementType element)
    {
        var c = elementColors.TryGetValue(element, out var colour) ? colour : defaultColor;
        return "#" + Channel(c.r) + Channel(c.g) + Channel(c.b);
    }

    private static string Channel(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 255f).ToString("X2");
}

/// <summary>The small icon shown for each element.</summary>
public class ElementIconsResource : ScriptableObject
{
    public Il2CppGeneric.Dictionary<ElementType, Sprite> icons = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetIconForElement(ElementType element)
        => icons.TryGetValue(element, out var icon) ? icon : null;
}
