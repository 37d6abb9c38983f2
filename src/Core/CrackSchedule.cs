using System;
using System.Collections.Generic;

namespace SpellBrigadeElements.Core;

/// <summary>Cracks waiting to burst, one per target, and the burst hits they have dealt.</summary>
public sealed class CrackSchedule<T>
{
    private readonly Dictionary<long, Crack> _pending = new();
    private readonly Dictionary<long, float> _lastCrack = new();
    private readonly Dictionary<long, float> _shieldedAt = new();
    private readonly Dictionary<long, float> _lastBurstHit = new();

    public int Count => _pending.Count;

    /// <summary>
    /// Adds a crack under the target, or returns null: the target already has one, had one within
    /// PerEnemyCooldown, was hit by a burst within BurstShield, or MaxPendingCracks are waiting.
    /// </summary>
    public Crack? TryAdd(long target, float x, float z, float hitDamage, bool isDouble, float now, EarthTuning t, T payload)
    {
        if (_pending.ContainsKey(target)) return null;
        if (_lastCrack.TryGetValue(target, out var last) && now - last < t.PerEnemyCooldown) return null;
        if (_shieldedAt.TryGetValue(target, out var shielded) && now - shielded < t.BurstShield) return null;
        if (_pending.Count >= Math.Max(1, t.MaxPendingCracks)) return null;

        // The first burst is BurstDamageFactor of the hit: 40 × 0.3 = 12, due CrackDelay later.
        var crack = new Crack
        {
            Target = target,
            X = x,
            Z = z,
            Damage = hitDamage * t.BurstDamageFactor,
            Double = isDouble,
            Payload = payload,
            NextAt = now + t.CrackDelay,
        };
        _pending[target] = crack;
        _lastCrack[target] = now;
        if (_lastCrack.Count > 512) Prune(_lastCrack, now, t.PerEnemyCooldown);
        return crack;
    }

    /// <summary>
    /// Hands out every burst that is due, earliest first. A double's second burst comes
    /// SecondBurstDelay after its first at SecondBurstFactor of it; a crack goes after its last.
    /// </summary>
    public List<Burst> Due(float now, EarthTuning t)
    {
        var due = new List<Burst>();
        foreach (var crack in _pending.Values)
        {
            if (now < crack.NextAt) continue;
            var damage = crack.Fired == 0 ? crack.Damage : crack.Damage * t.SecondBurstFactor;
            due.Add(new Burst(crack, crack.Fired, damage, crack.NextAt));
        }
        due.Sort((a, b) => a.At.CompareTo(b.At));

        // Advanced in a second pass because the dictionary can't change while it is enumerated.
        foreach (var burst in due)
        {
            var crack = burst.Crack;
            crack.Fired++;
            if (crack.Fired >= (crack.Double ? 2 : 1)) _pending.Remove(crack.Target);
            else crack.NextAt += t.SecondBurstDelay;
        }
        return due;
    }

    /// <summary>Whether a burst may hit this target now (one per BurstHitCooldown); records the hit when it may.</summary>
    public bool TryBurstHit(long target, float now, EarthTuning t)
    {
        // A cooldown of zero or less always allows the hit and records nothing.
        if (t.BurstHitCooldown <= 0f) return true;
        if (_lastBurstHit.TryGetValue(target, out var last) && now - last < t.BurstHitCooldown) return false;
        _lastBurstHit[target] = now;
        if (_lastBurstHit.Count > 512) Prune(_lastBurstHit, now, t.BurstHitCooldown);
        return true;
    }

    /// <summary>A burst hit the target: it takes no new crack for BurstShield.</summary>
    public void Shield(long target, float now, EarthTuning t)
    {
        _shieldedAt[target] = now;
        if (_shieldedAt.Count > 512) Prune(_shieldedAt, now, t.BurstShield);
    }

    public void Clear()
    {
        _pending.Clear();
        _lastCrack.Clear();
        _shieldedAt.Clear();
        _lastBurstHit.Clear();
    }

    private static void Prune(Dictionary<long, float> map, float now, float keep)
    {
        var stale = new List<long>();
        foreach (var entry in map)
        {
            if (now - entry.Value >= keep) stale.Add(entry.Key);
        }

        foreach (var key in stale) map.Remove(key);
    }

    public sealed class Crack
    {
        public long Target { get; init; }
        public float X { get; init; }
        public float Z { get; init; }
        /// <summary>The first burst's damage.</summary>
        public float Damage { get; init; }
        public bool Double { get; init; }
        public T Payload { get; init; } = default!;
        public float NextAt { get; set; }
        public int Fired { get; set; }
    }

    public readonly struct Burst
    {
        public Burst(Crack crack, int index, float damage, float at)
        {
            Crack = crack;
            Index = index;
            Damage = damage;
            At = at;
        }

        public Crack Crack { get; }
        /// <summary>0 for the first burst, 1 for a double's second.</summary>
        public int Index { get; }
        public float Damage { get; }
        public float At { get; }
    }
}
