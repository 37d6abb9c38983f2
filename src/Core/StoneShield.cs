using System;

namespace SpellBrigadeElements.Core;

/// <summary>A shield that grows with each Add up to a cap, holds a while after the last Add, then crumbles away.</summary>
public sealed class StoneShield
{
    private float _lastAdd;
    private bool _fading;
    private float _fadeFrom;

    public float Value { get; private set; }
    public float Cap { get; private set; }

    /// <summary>Raises the shield by amount, up to cap, and starts its hold again.</summary>
    public void Add(float now, float amount, float cap)
    {
        Cap = Math.Max(0f, cap);
        // A shield already above this cap stays where it is.
        Value = Math.Max(Value, Math.Min(Cap, Value + Math.Max(0f, amount)));
        _lastAdd = now;
        _fading = false;
    }

    /// <summary>Holds the shield for hold seconds after the last Add, then fades it to 0 over fade seconds.</summary>
    public void Tick(float now, float hold, float fade)
    {
        if (Value <= 0f || now < _lastAdd + hold) return;
        if (!_fading)
        {
            _fading = true;
            _fadeFrom = Value;
        }
        // With fade 1.5 from 40: 0.75 s into the fade leaves 20. A zero fade drops it at once.
        var left = fade <= 0f ? 0f : _fadeFrom * (1f - (now - _lastAdd - hold) / fade);
        // What a hit took during the fade stays taken.
        Value = Math.Max(0f, Math.Min(Value, left));
    }

    /// <summary>Takes what it can of the amount and returns the rest.</summary>
    public float Absorb(float amount)
    {
        if (amount <= 0f || Value <= 0f) return amount;
        var taken = Math.Min(Value, amount);
        Value -= taken;
        return amount - taken;
    }
}
