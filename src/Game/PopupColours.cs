using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Recolours floating damage numbers for Wind.
///
/// Every popup passes through here, so a popup that was once sage goes back to the game's own
/// colours; only the air popup is repainted.
///
/// The sage is a copy of the damage popup's own material, not a shared one, because that
/// material belongs to the other popups too. The copy is flagged
/// <see cref="HideFlags.DontUnloadUnusedAsset"/> so it is kept for the game's life.
/// </summary>
internal static class PopupColours
{
    /// <summary>The popup text's own colour and material, per text object.</summary>
    private static readonly Dictionary<nint, (Color Color, Material? Material, bool Gradient)> Original = new();

    /// <summary>The sage copy of each original material, so a popup spawns one material, not one per number.</summary>
    private static readonly Dictionary<nint, Material?> SageCopies = new();

    private static int _logged;

    /// <summary>The sage colour air damage numbers are painted in.</summary>
    private static readonly Color AirText = new(0.8f, 0.92f, 0.7f, 1f);

    /// <summary>Applies this element's own colour to a popup, or restores the game's.</summary>
    public static void Apply(IDamagePopup? popup, bool air)
    {
        if (popup == null) { return; }
        // IDamagePopup has no damageText; SimpleDamagePopup carries it.
        TMP_Text text = popup.TryCast<SimpleDamagePopup>()?.damageText!;
        if (text == null) { return; }
        // The native pointer is the key, so the same text reached through another wrapper finds
        // the same entry.
        nint id = text.Pointer;
        // The game's colours are saved the first time a popup turns air, before anything is
        // changed. A reused popup can then be restored on a later call.
        if (!Original.TryGetValue(id, out (Color Color, Material? Material, bool Gradient) orig))
        {
            if (!air) { return; } // never touched this popup and it is not ours: leave it alone
            orig = (text.color, text.fontSharedMaterial, text.enableVertexGradient);
            Original[id] = orig;
        }
        if (air)
        {
            if (orig.Material != null) { text.fontSharedMaterial = SageCopy(orig.Material); }
            text.enableVertexGradient = false; // the air number is flat sage
            // The original alpha is kept, so only the hue changes.
            text.color = new Color(AirText.r, AirText.g, AirText.b, orig.Color.a);
            // Only the first paint is logged.
            if (_logged++ == 0) { ModLog.Info($"Air damage numbers: painted sage (font material '{orig.Material?.name}', was colour {orig.Color})."); }
        }
        else
        {
            if (orig.Material != null) { text.fontSharedMaterial = orig.Material; }
            text.enableVertexGradient = orig.Gradient;
            text.color = orig.Color;
        }
    }

    /// <summary>The sage copy of a popup's own material, made once per original and kept for the game's life.</summary>
    private static Material? SageCopy(Material src)
    {
        // A destroyed copy compares equal to null, so it is made again.
        if (SageCopies.TryGetValue(src.Pointer, out Material? copy) && copy != null) { return copy; }
        copy = new Material(src) { name = src.name + "_Air" };
        ElementLook.Palette? palette = ElementLook.PaletteFor(Elements.Wind);
        if (palette != null)
        {
            // Each colour property of the copy is mapped through the Wind palette.
            foreach (int id in ElementLook.ColorIds(copy)) { copy.SetColor(id, ElementLook.Map(copy.GetColor(id), palette)); }
        }
        copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
        SageCopies[src.Pointer] = copy;
        return copy;
    }
}
