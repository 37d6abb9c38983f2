/*
 * Turns Earth spell hits into delayed area bursts. OnEarthHit records one crack per target in a
 * schedule keyed by the target's native pointer and starts its decal; pair 106 also cracks nearby
 * enemies. Update runs each frame: it reloads tuning every two seconds, drives the visuals, pair
 * effects and Stoneskin, and fires each burst the schedule reports due. Burst hits the nearest
 * living enemies in range on the owner's behalf while _bursting is set, so Earth hits that arrive
 * then start no new crack. ShowOnly adds damage-free cracks that are tracked apart in Shown.
 */
using System;
using System.Collections.Generic;
using SpellBrigadeElements.Core;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Earth's burst spells. An Earth hit cracks the ground under the target, once per target. After the delay the crack bursts
/// and hits the enemies around it on the caster's behalf. A burst that hits something adds to the local caster's Stoneskin shield.
/// </summary>
internal static class EarthBursts
{
    /// <summary>
    /// Per-crack payload: the owner and spell to credit the hits to, the decal the burst plays at,
    /// and the pair element (0 when it is not a pair).
    /// </summary>
    private sealed class Info { public ulong Owner; public SpellType Spell; public Visuals.Decal Decal; public int Pair; }

    /// <summary>
    /// Holds pending cracks, decides when they burst and whether an enemy may take another burst
    /// hit yet.
    /// </summary>
    private static readonly CrackSchedule<Info> Schedule = new();
    private static EarthTuning _tuning = new();
    private static float _nextTuning;
    private static int _loggedCracks, _loggedBursts, _errors;
    /// <summary>
    /// Visual-only cracks; each bursts once the time passes End and is then removed.
    /// </summary>
    private static readonly List<(Vector3 At, float Radius, Visuals.Decal Decal, float End)> Shown = new();
    private static bool _bursting;
    private static int _blockedInBurst;
    private static int _loggedShown;

    /// <summary>True while a crack's burst is dealing its hits; Earth hits in that time make no new crack.</summary>
    public static bool Bursting => _bursting;

    /// <summary>Show a crack at a point without any damage (for another mod's hits): it charges for the crack delay, then bursts visually. At most 40 at once.</summary>
    public static bool ShowOnly(Vector3 at, float radius)
    {
        if (Shown.Count >= 40) return false;
        // A radius of zero or less falls back to the tuned burst radius.
        if (radius <= 0f) radius = _tuning.BurstRadius;
        Visuals.Decal d = Visuals.StartCrack(at, radius, _tuning.CrackDelay);
        Shown.Add((at, radius, d, Time.time + _tuning.CrackDelay));
        if (ModConfig.VerboseLog.Value && _loggedShown++ < 3)
            ModLog.Info(FormattableString.Invariant($"Earth: show-only crack at {at} (another mod's hit), bursts in {_tuning.CrackDelay:0.##} s."));
        return true;
    }

    private static void UpdateShown(float now)
    {
        // Walks backwards so that RemoveAt does not skip the next entry.
        for (int i = Shown.Count - 1; i >= 0; i--)
        {
            var s = Shown[i];
            if (now < s.End) continue;
            Shown.RemoveAt(i);
            // Passes last = true, so the decal plays its closing burst.
            try { Visuals.Burst(s.At, s.Radius, s.Decal, true); }
            catch (Exception ex) { ModLog.ErrorThrottled("show-earth-burst", ex, Time.unscaledTime, 10f); }
        }
    }

    public static void OnEarthHit(float damage, DamageInfo info, HealthContainer target, bool isDouble)
    {
        try
        {
            // The flag is only set during Burst's hit loop, so any Earth hit reported then is
            // dropped.
            if (_bursting) // a burst's own hits: no new crack
            {
                if (_blockedInBurst++ < 3) ModLog.Info("Earth: an Earth hit came in during a burst; no new crack (no chain reactions).");
                return;
            }
            PlayerSpellDamageInfo player = info.TryCast<PlayerSpellDamageInfo>();
            if (player == null || target == null) return; // no caster info, nothing to crack under
            if (PlayerAccess.Of(player.OwnerClientId, Time.unscaledTime) == null) return; // the caster left: nobody to credit
            Vector3 pos = target.transform.position;
            float now = Time.time;
            // Any element value that IsPair does not recognise becomes 0, which means no pair
            // effect.
            int pair = (int)info.Element;
            if (!NewElements.IsPair(pair)) pair = 0;
            // TryAdd returns null when this target already has a crack; the crack's damage comes
            // from the schedule, not straight from the hit.
            CrackSchedule<Info>.Crack added = Schedule.TryAdd(target.Pointer.ToInt64(), pos.x, pos.z, damage, isDouble, now, _tuning,
                new Info { Owner = player.OwnerClientId, Spell = player.Spell, Pair = pair });
            if (added == null) return; // the target is already cracked: one burst per target
            if (pair == 106) FaultCracks(target, pos, damage, player, now);
            // The decal is stored in the payload so the burst can use its position.
            added.Payload.Decal = Visuals.StartCrack(pos, _tuning.BurstRadius, _tuning.CrackDelay);
            if (ModConfig.VerboseLog.Value && _loggedCracks < 5)
            {
                _loggedCracks++;
                ModLog.Info(FormattableString.Invariant($"Earth: crack on '{target.gameObject.name}' from a {damage:0.#} hit ({(isDouble ? "Earth + Earth" : "Earth")}, {player.Spell}); bursts for {added.Damage:0.#} in {_tuning.CrackDelay:0.##} s."));
            }
        }
        catch (Exception ex) { Fail("making a crack", ex); }
    }

    /// <summary>Gives the nearest other living enemies within the fault radius their own cracks (up to FaultCracks), each with a share of the hit's damage.</summary>
    private static void FaultCracks(HealthContainer hit, Vector3 pos, float damage, PlayerSpellDamageInfo player, float now)
    {
        // Only enemies other than the hit one count, within the fault radius on the ground plane,
        // nearest first. Only successful adds use up the FaultCracks count: with a limit of 2 and
        // the nearest already cracked, the second and third nearest get cracks. These cracks are
        // single, with pair 0, so they never spread again.
        Il2CppSystem.Collections.Generic.List<Enemy> all = Enemy.AllEnemies;
        if (all == null || _tuning.FaultCracks <= 0) return;
        long skip = hit.Pointer.ToInt64();
        float reach2 = _tuning.FaultRadius * _tuning.FaultRadius;
        var inRange = new List<(float D, HealthContainer C, Vector3 P)>();
        for (int i = 0; i < all.Count; i++)
        {
            Enemy e = all[i];
            if (e == null) continue;
            Vector3 p = e.transform.position;
            float dx = p.x - pos.x, dz = p.z - pos.z, d2 = dx * dx + dz * dz;
            if (d2 > reach2) continue;
            HealthContainer c = e.hitbox == null ? null : e.hitbox.HealthContainer;
            if (c == null || c.CurrentHealth <= 0f) continue;
            if (c.Pointer.ToInt64() != skip) inRange.Add((d2, c, p));
        }
        inRange.Sort((a, b) => a.D.CompareTo(b.D));
        int n = 0;
        foreach (var e in inRange)
        {
            if (n >= _tuning.FaultCracks) break;
            CrackSchedule<Info>.Crack added = Schedule.TryAdd(e.C.Pointer.ToInt64(), e.P.x, e.P.z, damage * _tuning.FaultDamageShare, false, now, _tuning,
                new Info { Owner = player.OwnerClientId, Spell = player.Spell });
            if (added == null) continue;
            added.Payload.Decal = Visuals.StartCrack(e.P, _tuning.BurstRadius, _tuning.CrackDelay);
            n++;
        }
    }

    public static void Update(float now)
    {
        // Tuning is reloaded from the config at most every two seconds.
        if (now >= _nextTuning) { _nextTuning = now + 2f; _tuning = ModConfig.Tuning(); }
        Visuals.Update(now);
        EarthPairs.Update(now);
        Stoneskin.Update(now, _tuning);
        if (Shown.Count > 0) UpdateShown(now);
        if (Schedule.Count == 0) return;
        // A double crack comes back twice, with Index 0 and then 1.
        foreach (CrackSchedule<Info>.Burst due in Schedule.Due(now, _tuning))
        {
            try { Burst(due, now); }
            catch (Exception ex) { Fail("bursting a crack", ex); }
        }
    }

    public static void Clear()
    {
        Schedule.Clear();
        Shown.Clear();
        Visuals.Clear();
        EarthSpikes.Clear();
        EarthPairs.Clear();
    }

    private static void Burst(CrackSchedule<Info>.Burst burst, float now)
    {
        CrackSchedule<Info>.Crack crack = burst.Crack;
        // True for a single crack's only burst or a double crack's second.
        bool last = burst.Index + 1 >= (crack.Double ? 2 : 1);
        // Without a decal the burst plays at the stored X and Z at height 0.
        Vector3 at = crack.Payload.Decal != null ? crack.Payload.Decal.Position : new Vector3(crack.X, 0f, crack.Z);
        Visuals.Burst(at, _tuning.BurstRadius, crack.Payload.Decal, last);
        PlayerStats stats = PlayerAccess.Of(crack.Payload.Owner, Time.unscaledTime)?.stats;
        // The visual has already played; only the damage is skipped.
        if (stats == null) return; // owner gone: the crack only bursts visually
        Il2CppSystem.Collections.Generic.List<Enemy> all = Enemy.AllEnemies;
        if (all == null) return;
        float r2 = _tuning.BurstRadius * _tuning.BurstRadius;
        int hit = 0, deferred = 0;
        var inRange = new List<(float D, Hitbox Hb, long Key, Enemy E)>();
        var targets = new List<(Hitbox Hb, Enemy E)>();
        int pair = crack.Payload.Pair;
        for (int i = 0; i < all.Count; i++)
        {
            Enemy e = all[i];
            if (e == null) continue;
            Vector3 p = e.transform.position;
            float dx = p.x - crack.X, dz = p.z - crack.Z, d2 = dx * dx + dz * dz;
            if (d2 > r2) continue;
            Hitbox h = e.hitbox;
            if (h == null) continue;
            HealthContainer c = h.HealthContainer;
            if (c == null || c.CurrentHealth <= 0f) continue;
            // Pair 109 leaves enemies it has already corrupted alone.
            if (pair == 109 && EarthPairs.IsCorrupted(e)) continue;
            inRange.Add((d2, h, c.Pointer.ToInt64(), e));
        }
        inRange.Sort((a, b) => a.D.CompareTo(b.D));
        // A limit of zero or less means no limit.
        int max = _tuning.BurstMaxTargets <= 0 ? int.MaxValue : _tuning.BurstMaxTargets;
        foreach (var c in inRange)
        {
            if (targets.Count >= max) break;
            // An enemy that was hit by a burst too recently is counted as deferred and takes no
            // target slot.
            if (!Schedule.TryBurstHit(c.Key, now, _tuning)) { deferred++; continue; }
            targets.Add((c.Hb, c.E));
        }
        // The finally block resets the flag even if a hit throws, or later Earth hits would never
        // crack.
        _bursting = true;
        try
        {
        foreach ((Hitbox hitbox, Enemy enemy) in targets)
        {
            HealthContainer container = hitbox.HealthContainer;
            if (container != null) Schedule.Shield(container.Pointer.ToInt64(), now, _tuning);
            PlayerSpellDamageInfo dmg = new(crack.Payload.Owner, crack.Payload.Spell, new IPlayerStats(stats.Pointer));
            dmg.Damage = burst.Damage;
            // Burst hits carry the Normal element instead of an Earth one.
            dmg.Element = ElementType.Normal;
            dmg.CriticalChance = 0f; // a burst never crits
            try { EarthPairs.OnBurstHit(pair, enemy, dmg, _tuning); } catch (Exception ex) { Fail("a pair's burst", ex); }
            hitbox.Hit(dmg);
            hit++;
        }
        }
        finally { _bursting = false; }
        // Stoneskin only stacks for the local player's own bursts that hit something.
        if (hit > 0 && PlayerAccess.IsLocal(crack.Payload.Owner, Time.unscaledTime)) Stoneskin.AddStack(now, _tuning, crack.Double);
        // Mud is laid once per crack, on its final burst.
        if (pair == 107 && last) EarthPairs.AddMud(at, _tuning.BurstRadius, now, _tuning);
        if (ModConfig.VerboseLog.Value && _loggedBursts < 5)
        {
            _loggedBursts++;
            ModLog.Info(FormattableString.Invariant($"Earth: burst {burst.Index + 1} for {burst.Damage:0.#} hit {hit} enemy(ies) ({deferred} already hit by another burst); Stoneskin shield: {Stoneskin.Value:0}."));
        }
    }

    /// <summary>
    /// Counts errors and logs them with a 10 second throttle for each kind of failure.
    /// </summary>
    private static void Fail(string what, Exception ex)
    {
        _errors++;
        ModLog.ErrorThrottled("earth:" + what, ex, Time.unscaledTime, 10f);
    }
}
