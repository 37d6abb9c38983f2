namespace SpellBrigadeElements.Core;

/// <summary>The title on a pair's infusion card.</summary>
public static class PairTexts
{
    /// <summary>The pair's own name where it has one ("Magma"), else its two parts ("Earth + Lightning").</summary>
    public static string Title(int pair) => NewElements.PairName(pair) ?? NewElements.DisplayName(pair);
}
