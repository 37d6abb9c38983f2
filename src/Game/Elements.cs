using System;
using SpellBrigadeElements.Core;

namespace SpellBrigadeElements.Game;

/// <summary>The new elements as the game's ElementType, and how each looks and reads in the game.</summary>
internal static class Elements
{
    public const ElementType Earth = (ElementType)NewElements.Earth;
    public const ElementType EarthDouble = (ElementType)NewElements.EarthDouble;
    public const ElementType Wind = (ElementType)NewElements.Air;
    public const ElementType WindDouble = (ElementType)NewElements.AirDouble;

    public static bool IsNew(ElementType e) => (int)e >= 101 && (int)e <= 115;

    /// <summary>Earth, Earth + Earth, Earth's pairs and Earth + Air.</summary>
    public static bool IsEarth(ElementType e) => (int)e is 101 or 102 or (>= 105 and <= 109) or 115;

    /// <summary>Air, Air + Air, Air's pairs and Earth + Air.</summary>
    public static bool IsWind(ElementType e) => (int)e is 103 or 104 or (>= 110 and <= 115);

    public static bool IsPureWind(ElementType e) => e == Wind || e == WindDouble;

    /// <summary>A new element paired with one of the game's singles.</summary>
    public static bool IsVanillaPair(ElementType e) => (int)e >= 105 && (int)e <= 114;

    /// <summary>The game's half of a vanilla pair, else 0.</summary>
    public static ElementType Partner(ElementType e)
        => IsVanillaPair(e) ? (ElementType)NewElements.VanillaSingles[((int)e - 105) % 5] : 0;

    /// <summary>
    /// The game element whose look a new one borrows: the configured stand-in for Earth or Air, its
    /// double for a double, the game's half for a vanilla pair. A game element stands for itself.
    /// </summary>
    public static ElementType StandIn(ElementType e)
    {
        if (!IsNew(e)) return e;
        if (IsVanillaPair(e)) return Partner(e);
        var single = Configured(IsPureWind(e) ? ModConfig.AirStandInElement?.Value : ModConfig.StandInElement?.Value,
                                IsPureWind(e) ? ElementType.Lightning : ElementType.Fire);
        // Each of the game's doubles follows its single: Fire 1 → FireDouble 2, Dark 15 → DarkDouble 16.
        return e == EarthDouble || e == WindDouble ? single + 1 : single;
    }

    private static ElementType Configured(string? name, ElementType fallback)
    {
        if (Enum.TryParse(name?.Trim(), true, out ElementType parsed) && NewElements.IsVanillaSingle((int)parsed)) return parsed;
        return fallback;
    }

    /// <summary>Browned in the UI: Earth, Earth + Earth, Earth + Air.</summary>
    public static bool LooksEarth(ElementType e) => (int)e is 101 or 102 or 115;

    /// <summary>Tinted sage in the UI: Air and Air + Air.</summary>
    public static bool LooksWind(ElementType e) => IsPureWind(e);

    /// <summary>For the log: the id with its name.</summary>
    public static string Name(ElementType e) => IsNew(e) ? $"{NewElements.DisplayName((int)e)} ({(int)e})" : e.ToString();

    /// <summary>For players.</summary>
    public static string DisplayName(ElementType e) => IsNew(e) ? NewElements.DisplayName((int)e) : e.ToString();
}
