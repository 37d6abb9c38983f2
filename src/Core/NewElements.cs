using System;

namespace SpellBrigadeElements.Core;

/// <summary>
/// The new element ids and how they combine. 101/102 Earth and Earth + Earth, 103/104 Air and
/// Air + Air, 105–109 Earth with Fire, Lightning, Acid, Ice and Dark, 110–114 Air with the same,
/// 115 Earth with Air.
/// </summary>
public static class NewElements
{
    public const int Earth = 101, EarthDouble = 102, Air = 103, AirDouble = 104, EarthAir = 115;

    /// <summary>The game's five single elements, in the order the pairs are numbered.</summary>
    public static readonly int[] VanillaSingles = { 1, 3, 6, 10, 15 };

    private static readonly string[] VanillaNames = { "Fire", "Lightning", "Acid", "Ice", "Dark" };

    public static bool IsVanillaSingle(int element) => Array.IndexOf(VanillaSingles, element) >= 0;

    public static bool IsDouble(int element) => element == EarthDouble || element == AirDouble;

    /// <summary>A new element paired with a vanilla single, or Earth with Air.</summary>
    public static bool IsPair(int element) => element >= 105 && element <= 115;

    /// <summary>The pair of a new single (101 or 103) with a vanilla single, or null.</summary>
    public static int? PairOf(int newSingle, int vanilla)
    {
        int i = Array.IndexOf(VanillaSingles, vanilla);
        if (i < 0) return null;
        if (newSingle == Earth) return 105 + i;
        if (newSingle == Air) return 110 + i;
        return null;
    }

    /// <summary>
    /// The mod's own combination rule, or null where it has none: nothing + Earth = Earth,
    /// Earth + Earth = Earth + Earth (the same for Air), a vanilla single with Earth or Air
    /// (either order) makes their pair, and Earth with Air makes 115.
    /// </summary>
    public static int? Combine(int current, int added)
    {
        if (current == 0 && (added == Earth || added == Air)) return added;
        if (current == Earth && added == Earth) return EarthDouble;
        if (current == Air && added == Air) return AirDouble;
        if ((current == Earth && added == Air) || (current == Air && added == Earth)) return EarthAir;
        if (added == Earth || added == Air) return PairOf(added, current);
        if (current == Earth || current == Air) return PairOf(current, added);
        return null;
    }

    /// <summary>The pair's own name, or null for a pair that has none (106, 109, 115).</summary>
    public static string? PairName(int element) => element switch
    {
        105 => "Magma",
        107 => "Sinkhole",
        108 => "Shatter",
        110 => "Thermal",
        111 => "Lightning Rod",
        112 => "Acid Rain",
        113 => "Hailstone",
        114 => "Drop Zone",
        _ => null,
    };

    /// <summary>The name players see: Earth, Air + Air, a pair's name, or its two parts ("Earth + Lightning").</summary>
    public static string DisplayName(int element)
    {
        switch (element)
        {
            case Earth: return "Earth";
            case EarthDouble: return "Earth + Earth";
            case Air: return "Air";
            case AirDouble: return "Air + Air";
            case EarthAir: return "Earth + Air";
        }
        int i = Array.IndexOf(VanillaSingles, element);
        if (i >= 0) return VanillaNames[i];
        if (element >= 105 && element <= 114)
            return PairName(element) ?? (element < 110 ? "Earth" : "Air") + " + " + VanillaNames[(element - 105) % 5];
        return element.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
