using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The look helper on an element's spell copy: on each spawned clone it re-applies the look
/// (<see cref="ElementLook.ApplyOnSpawn"/>) once, on its first frame.
/// </summary>
internal sealed class LookApplier : MonoBehaviour
{
    private bool _applied;

    private void Update()
    {
        if (_applied) return;
        _applied = true;
        try { ElementLook.ApplyOnSpawn(gameObject); }
        catch (System.Exception ex) { ModLog.ErrorThrottled("look-applier", ex, Time.unscaledTime, 10f); }
    }
}
