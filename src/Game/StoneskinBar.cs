using UnityEngine;

namespace SpellBrigadeElements.Game;

// The part of Stoneskin that knows whose shield it is and keeps the bar in step with it.
internal static partial class Stoneskin
{
    /// <summary>
    /// True while there is a local wizard. A new wizard (a new mission) starts with no shield.
    /// </summary>
    private static bool Current()
    {
        var local = PlayerAccess.Local(Time.unscaledTime);
        if (local == null) return false;
        if (_owner == null || _owner.Pointer != local.Pointer)
        {
            _owner = local;
            Shield.Absorb(Shield.Value);
        }
        return true;
    }

    /// <summary>Each frame: shows the bar while the shield holds something, with its share and value.</summary>
    public static void UpdateBar()
    {
        if (!ModConfig.ShieldBar.Value || !ModConfig.EarthEnabled.Value || !Current() || Shield.Value <= 0f)
        {
            Show(false);
            return;
        }
        if (!Ensure()) return;
        Show(true);
        // Written only when the shown whole number or the bar itself changed.
        int value = Mathf.CeilToInt(Shield.Value);
        if (_shownOn == _bar.Pointer && _shownValue == value) return;
        _shownOn = _bar.Pointer;
        _shownValue = value;
        _slider.value = Shield.Cap > 0f ? Shield.Value / Shield.Cap : 0f;
        if (_text != null) _text.text = $"{value}/{Shield.Cap:0}";
    }
}
