using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine.Localization.Components;

namespace SpellBrigadeElements.Game;

/// <summary>Writes text straight into the TMP text behind a localized string event.</summary>
/// <remarks>
/// The component is disabled rather than changed, and the text is set on the TMP text itself,
/// on the same object or below it.
/// </remarks>
internal static class UiText
{
    public static void Set(LocalizeStringEvent? ev, string text)
    {
        if (ev == null) return;

        // Stop the component from putting its localized string back over ours.
        ev.enabled = false;

        // The object itself is tried first, then its children, including inactive ones. If neither
        // has one, the component stays disabled and shows its last text.
        var tmp = ev.GetComponent(Il2CppType.Of<TMP_Text>())?.TryCast<TMP_Text>();
        tmp ??= ev.GetComponentInChildren(Il2CppType.Of<TMP_Text>(), true)?.TryCast<TMP_Text>();
        if (tmp != null) tmp.text = text;
    }

    /// <summary>Re-enables the component so it draws its localized string again.</summary>
    public static void Restore(LocalizeStringEvent? ev)
    {
        // Only flips a disabled component, so an enabled one isn't refreshed for nothing.
        if (ev != null && !ev.enabled) ev.enabled = true;
    }
}
