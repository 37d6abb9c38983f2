using System;
using Il2CppInterop.Runtime;
using SpellBrigadeElements.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeElements.Game;

// Test buttons, held with Ctrl: Q infuses a spell with Air, E with Earth; Shift+E dumps the
// registry and Shift+F the effects.
internal static class TestHotkeys
{
    // Set while a test infusion moves a spell from one new element to the other.
    public static bool Switching { get; private set; }

    public static void Update()
    {
        // Off unless asked for in the configuration.
        if (!ModConfig.TestHotkeys.Value) return;
        var kb = Keyboard.current;
        if (kb == null) return;

        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;

        // Ctrl+Shift+F is checked first and ends the frame's handling.
        if (ctrl && kb.fKey.wasPressedThisFrame && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed))
        { EffectsDump.Run(); return; }

        if (ctrl && kb.qKey.wasPressedThisFrame)
        { if (ModConfig.AirEnabled.Value) Infuse(Elements.Wind); return; }

        if (!(ctrl && kb.eKey.wasPressedThisFrame)) return;

        // With Shift held, Ctrl+E dumps and never infuses.
        if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) { Registry.Dump(); return; }

        if (ModConfig.EarthEnabled.Value) Infuse(Elements.Earth);
    }

    private static void Infuse(ElementType element)
    {
        string name = Elements.DisplayName(element);
        string key = element == Elements.Wind ? "Ctrl+Q" : "Ctrl+E";

        var stats = PlayerAccess.Local(Time.unscaledTime)?.stats;
        if (stats == null)
        { ModLog.Info($"{key}: only works in a mission, a moment after it starts."); return; }

        var spells = stats.GetEquippedSpells();
        SpellType? chosen = null;

        // First a spell with no element at all, then one that already has this element.
        for (int i = 0; i < spells.Count && !chosen.HasValue; i++)
            if (stats.GetElement(spells[i]) == ElementType.None) { chosen = spells[i]; }

        for (int i = 0; i < spells.Count && !chosen.HasValue; i++)
            if (stats.GetElement(spells[i]) == element) { chosen = spells[i]; }

        // With combinations on, a spell with a single element of the game's.
        for (int i = 0; i < spells.Count && !chosen.HasValue && ModConfig.Combos.Value; i++)
            if (NewElements.IsVanillaSingle((int)stats.GetElement(spells[i]))) chosen = spells[i];

        // Last, a spell on the other new element.
        bool switching = false;
        for (int i = 0; i < spells.Count && !chosen.HasValue; i++)
        {
            var current = stats.GetElement(spells[i]);
            // Only a spell on the other of Earth and Air marks a switch.
            if (current == Elements.Earth || current == Elements.Wind)
            { if (current != element) { chosen = spells[i]; switching = true; } }
        }

        if (!chosen.HasValue)
        { ModLog.Info($"{key}: no spell can take {name} (it needs a spell with no element, or with {name})."); return; }

        var improvements = NetworkSingleton<ImprovementsManager>.Instance;
        // Thrown rather than logged.
        if (improvements == null) throw new InvalidOperationException("the game's ImprovementsManager is missing");
        ModLog.Step($"{key}: AddSpellInfusion({chosen.Value}, {name})");
        Switching = switching;
        // Switching is set only for this call, and finally clears it even if the call throws.
        try { improvements.AddSpellInfusion(chosen.Value, element); }
        finally { Switching = false; }
        ModLog.Info($"{key}: infused {chosen.Value} with {name}; it is now {Elements.DisplayName(stats.GetElement(chosen.Value))}.");
    }
}
