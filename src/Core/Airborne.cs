/*
 * Tracks targets knocked into the air, keyed by a long id, each carrying a caller payload. Hit
 * decides whether a hit lifts, juggles, slams or only buffets a target; HeightOf traces its arc.
 * Due, polled with the current time, removes every target whose landing time has passed, returns
 * Landing records with damage and radius, and starts reland immunity. TryLandingHit separately
 * rate-limits how often landing damage may strike one target.
 */
using System;
using System.Collections.Generic;

namespace SpellBrigadeElements.Core;

/// <summary>Targets knocked into the air: lifts, juggles, slams and the landings they end in.</summary>
public sealed class Airborne<T>
{
    /// <summary>
    /// Minimum seconds between juggle hits on one airborne target; closer hits are ignored.
    /// </summary>
    public const float JuggleGap = 0.15f;

    /// <summary>
    /// Airborne states; an entry lives from its lift until Due lands it or Remove drops it.
    /// </summary>
    private readonly Dictionary<long, State> _up = new();
    /// <summary>
    /// Time until which a landed target can't be freshly lifted, written by Due.
    /// </summary>
    private readonly Dictionary<long, float> _immuneUntil = new();
    /// <summary>
    /// Time until which a target that couldn't be lifted still counts for TakesBonus.
    /// </summary>
    private readonly Dictionary<long, float> _buffetUntil = new();
    /// <summary>
    /// Time of the last accepted landing hit per target, used by TryLandingHit.
    /// </summary>
    private readonly Dictionary<long, float> _lastLandingHit = new();

    public int Count => _up.Count;

    public IEnumerable<State> All => _up.Values;

    public bool TryGet(long target, out State state) => _up.TryGetValue(target, out state!);

    public bool IsAirborne(long target) => _up.ContainsKey(target);

    /// <summary>Whether the target is in the air or still buffeted by a hit that couldn't lift it.</summary>
    public bool TakesBonus(long target, float now)
        => _up.ContainsKey(target) || (_buffetUntil.TryGetValue(target, out var until) && now < until);

    public LiftResult Hit(long target, float x, float z, float hitDamage, bool isDouble, bool canLift, bool elite,
        float now, AirTuning t, T payload, float scale = 1f, bool noLanding = false)
    {
        // Zero, negative or NaN damage returns before any state is touched.
        if (hitDamage <= 0f || float.IsNaN(hitDamage)) return LiftResult.Ignored;

        // NaN scale counts as full; otherwise clamped, so 1.5 becomes 1 and a negative scale
        // becomes 0 and is ignored.
        scale = float.IsNaN(scale) ? 1f : Math.Clamp(scale, 0f, 1f);
        if (scale <= 0f) return LiftResult.Ignored;

        // A partial hit can lift a grounded target but never juggles one already in the air.
        var partial = scale < 1f;

        if (!canLift)
        {
            // Buffet time only ever extends: with LiftSeconds 0.8 and scale 0.5 at now 10, until
            // is 10.4, and an existing 11 is kept.
            var until = now + t.LiftSeconds * scale;
            if (!_buffetUntil.TryGetValue(target, out var current) || current < until)
                _buffetUntil[target] = until;
            return LiftResult.Buffeted;
        }

        if (_up.TryGetValue(target, out var s))
        {
            if (partial) return LiftResult.Ignored;
            // A juggle needs a double hit, no slam under way, and at least JuggleGap since the
            // last hit.
            if (!isDouble || s.Slamming || now - s.LastHit < JuggleGap) return LiftResult.Ignored;

            s.Double = true;
            s.LastHit = now;
            s.Hits++;

            // The next arc starts from wherever the target is now.
            var height = HeightOf(s, now);
            s.X = x;
            s.Z = z;
            s.StartHeight = height;
            s.ArcStart = now;

            // With the default of 3, the lift counts as hit 1, so the second juggle slams.
            if (s.Hits >= Math.Max(2, t.JugglesForSlam))
            {
                s.Slamming = true;
                // A zero peak with Slamming set makes HeightOf a fall to the ground; slam damage
                // replaces the earlier thud damage.
                s.Peak = 0f;
                s.LandAt = now + t.SlamFallSeconds;
                s.LandingDamage = hitDamage * t.SlamDamage;
                return LiftResult.Slam;
            }

            var heightFactor = s.Elite ? t.EliteHeightFactor : 1f;
            // The peak grows with each juggle and never drops below the current height: a
            // non-elite second hit gives 1.6 × 1.5 = 2.4, landing 0.8 + 0.45 = 1.25 s later.
            s.Peak = Math.Max(height, t.LiftHeight * heightFactor * (1f + t.JuggleExtraHeight * (s.Hits - 1)));
            s.LandAt = now + t.LiftSeconds + t.JuggleExtraSeconds * (s.Hits - 1);
            return LiftResult.Juggled;
        }

        // Immunity is checked only for fresh lifts, so targets already in the air can still be
        // juggled.
        if (_immuneUntil.TryGetValue(target, out var immune) && now < immune) return LiftResult.Ignored;
        if (_up.Count >= Math.Max(1, t.MaxAirborne)) return LiftResult.Ignored;

        // A fresh lift starts from the ground; airtime, peak and thud damage all scale, so an
        // elite full lift peaks at 1.6 × 0.5 = 0.8, and noLanding leaves zero landing damage.
        _up[target] = new State
        {
            Target = target,
            X = x,
            Z = z,
            Double = isDouble,
            Elite = elite,
            ArcStart = now,
            LandAt = now + t.LiftSeconds * scale,
            StartHeight = 0f,
            Peak = t.LiftHeight * (elite ? t.EliteHeightFactor : 1f) * scale,
            Hits = 1,
            LastHit = now,
            LandingDamage = noLanding ? 0f : hitDamage * t.ThudDamage * scale,
            Payload = payload,
            Scale = scale,
        };
        return LiftResult.Lifted;
    }

    /// <summary>Height along the current arc: a parabola up and down, or a fall when slamming.</summary>
    public static float HeightOf(State s, float now)
    {
        var span = s.LandAt - s.ArcStart;
        // A zero or negative span means the arc is over, so the target is on the ground.
        if (span <= 0f) return 0f;

        var p = Math.Clamp((now - s.ArcStart) / span, 0f, 1f);
        // The fall is quadratic: halfway through, the height is 0.75 of StartHeight.
        if (s.Slamming) return s.StartHeight * (1f - p * p);

        // At p = 0.5 the two terms sum to Peak whenever Peak ≥ StartHeight / 2; for example,
        // StartHeight 1 and Peak 2.4 give 0.5 + 1.9 = 2.4.
        var rise = Math.Max(0f, s.Peak - s.StartHeight * 0.5f);
        return s.StartHeight * (1f - p) + 4f * rise * p * (1f - p);
    }

    /// <summary>Takes every target whose landing is due, and makes each immune to a new lift for a while.</summary>
    public List<Landing> Due(float now, AirTuning t)
    {
        // Due landings are collected first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        var landings = new List<Landing>();
        foreach (var s in _up.Values)
        {
            if (now >= s.LandAt)
                landings.Add(new Landing(s, s.LandingDamage, s.Slamming ? t.SlamRadius : t.ThudRadius, s.Slamming));
        }

        foreach (var landing in landings)
        {
            _up.Remove(landing.State.Target);
            // Scale is the original lift's scale, which juggles don't change, so a half-scale lift
            // gives half the immunity.
            _immuneUntil[landing.State.Target] = now + t.RelandImmunity * landing.State.Scale;
        }

        // Expired entries are pruned only once a map exceeds 512.
        if (_immuneUntil.Count > 512) Prune(_immuneUntil, now);
        if (_buffetUntil.Count > 512) Prune(_buffetUntil, now);

        return landings;
    }

    /// <summary>Whether a landing may hit this target now; records the hit when it may.</summary>
    public bool TryLandingHit(long target, float now, AirTuning t)
    {
        // A non-positive cooldown allows every hit and records nothing.
        if (t.LandingHitCooldown <= 0f) return true;

        // A refused hit doesn't move the timestamp, so the window runs from the last accepted hit.
        if (_lastLandingHit.TryGetValue(target, out var last) && now - last < t.LandingHitCooldown)
            return false;

        _lastLandingHit[target] = now;

        if (_lastLandingHit.Count > 512)
        {
            var stale = new List<long>();
            foreach (var entry in _lastLandingHit)
            {
                if (now - entry.Value >= t.LandingHitCooldown) stale.Add(entry.Key);
            }

            foreach (var key in stale) _lastLandingHit.Remove(key);
        }

        return true;
    }

    /// <summary>
    /// Removes without a landing and without starting immunity.
    /// </summary>
    public bool Remove(long target) => _up.Remove(target);

    public void Clear()
    {
        _up.Clear();
        _immuneUntil.Clear();
        _buffetUntil.Clear();
        _lastLandingHit.Clear();
    }

    private static void Prune(Dictionary<long, float> map, float now)
    {
        var expired = new List<long>();
        foreach (var entry in map)
        {
            if (now >= entry.Value) expired.Add(entry.Key);
        }

        foreach (var key in expired) map.Remove(key);
    }

    /// <summary>
    /// States are shared by reference with All and Landing, so juggles mutate what callers already
    /// hold.
    /// </summary>
    public sealed class State
    {
        public long Target { get; init; }
        public float X { get; set; }
        public float Z { get; set; }
        public bool Double { get; set; }
        public bool Elite { get; init; }
        public float ArcStart { get; set; }
        public float LandAt { get; set; }
        public float StartHeight { get; set; }
        public float Peak { get; set; }
        public int Hits { get; set; }
        public float LastHit { get; set; }
        public bool Slamming { get; set; }
        public float LandingDamage { get; set; }
        public T Payload { get; init; } = default!;
        public float Scale { get; init; } = 1f;
    }

    /// <summary>
    /// Damage and radius are fixed when Due builds the landing.
    /// </summary>
    public readonly struct Landing
    {
        public Landing(State state, float damage, float radius, bool slam)
        {
            State = state;
            Damage = damage;
            Radius = radius;
            Slam = slam;
        }

        public State State { get; }
        public float Damage { get; }
        public float Radius { get; }
        public bool Slam { get; }
    }
}
