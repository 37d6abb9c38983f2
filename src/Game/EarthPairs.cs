using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The Earth pairs with their own geology.
///
///  Magma  — cashes in the enemy's burn (every remaining tick) on the burst and puts the
///           fire out.
///  Shatter — the burst hits harder on an iced enemy (ShatterFrozen on a frozen foe, which
///           also breaks the freeze; ShatterChilled on a chilled one).
///
/// Sinkhole is the living one: mud where the crack landed, putting the game's acid
/// on every enemy standing in it.
/// </summary>
internal static class EarthPairs
{
    private static int _logs;

    public static ElementEffectHandlers Handlers(Enemy enemy)
    {
        // A null enemy or any exception from the lookup yields null, so callers only need a null
        // check.
        try { return enemy == null ? null : enemy.GetComponentInChildren<ElementEffectHandlers>(); }
        catch { return null; }
    }

    public static bool IsCorrupted(Enemy enemy)
    {
        try
        {
            var h = Handlers(enemy);
            var c = h?.darkEffectHandler;
            // Any failure along the way reads as not corrupted.
            return c != null && c.IsCorrupted();
        }
        catch { return false; }
    }

    public static void OnBurstHit(int pair, Enemy enemy, PlayerSpellDamageInfo info, Core.EarthTuning t)
    {
        // Zero means no pair. Codes other than 105, 108 and 109 pass through with the damage
        // untouched.
        if (pair == 0 || enemy == null) return;
        switch (pair)
        {
            case 105: Magma(enemy, info, t); break;
            case 108: Shatter(enemy, info, t); break;
            case 109:
                // This pair's burst lands as Earth damage.
                info.Element = ElementType.Earth;
                break;
        }
    }

    private static void Magma(Enemy enemy, PlayerSpellDamageInfo info, Core.EarthTuning t)
    {
        var fire = Handlers(enemy)?.fireEffectHandler;
        if (fire == null) return;
        int ticks = fire.numberOfTicks;
        float per = fire.damagePerTick;
        if (ticks <= 0 || per <= 0f) return;
        // Example: 4 ticks of 10 with a MagmaBurnShare of 0.5 adds 4 × 10 × 0.5 = +20.
        float add = ticks * per * t.MagmaBurnShare;
        info.Damage += add;
        // Ticks and per-tick damage are read before StopBurning, so the bonus reflects the burn as
        // it stood.
        fire.StopBurning();
        Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Magma: burst cashed in {0} burn tick(s) of {1:0.#} = +{2:0.#} damage and put the fire out.",
            ticks, per, add));
    }

    private static void Shatter(Enemy enemy, PlayerSpellDamageInfo info, Core.EarthTuning t)
    {
        var ice = Handlers(enemy)?.iceEffectHandler;
        if (ice == null) return;

        var fs = ice.freezeStateHandler;
        // Frozen needs both the flag and an end time still ahead. A flag left past endFreezeTime
        // falls through to the chilled check.
        if (fs != null && fs.IsFrozen && ice.endFreezeTime > Time.time)
        {
            info.Damage *= t.ShatterFrozen;
            ice.StopFreeze();   // the ice didn't survive the burst — neither did the freeze
            Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Shatter: frozen enemy, burst x{0:0.##}, freeze broken.", t.ShatterFrozen));
            // The return keeps a frozen enemy from also taking the chilled multiplier.
            return;
        }
        // Chilled is the gentle version of frozen, so the burst cracks it too.
        if (ice.isSlowedDown)
        {
            info.Damage *= t.ShatterChilled;
            Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Shatter: chilled enemy, burst x{0:0.##}.", t.ShatterChilled));
        }
    }

    // ════════════════════════════════════════════════ Sinkhole

    private sealed class Mud
    {
        public Vector3 Center;
        public float Radius;
        public float Until;
        public float NextTick;
    }

    private static readonly List<Mud> Muds = new List<Mud>();

    private static float _acidSeconds = -1f;
    private static float _acidCut = -1f;

    /// <summary>
    /// Where a Sinkhole crack reached. A sinkhole is a hole that fills with wet earth: the point
    /// stands in liquid ground for a few seconds.
    /// </summary>
    public static void AddMud(Vector3 center, float radius, float now, Core.EarthTuning t)
    {
        if (t.SinkholeSeconds <= 0f) return;
        // The list is capped at 30. Muds are kept in insertion order, so the oldest is dropped
        // first.
        if (Muds.Count >= 30) Muds.RemoveAt(0);
        Muds.Add(new Mud
        {
            Center = center,
            Radius = radius,
            Until = now + t.SinkholeSeconds,
            NextTick = now,
        });
    }

    /// <summary>
    /// Every enemy standing in the mud pays for it. The debuff is re-applied in short ticks,
    /// like the mud it is, so an enemy walking out of it walks out of the whole thing.
    /// </summary>
    public static void Update(float now)
    {
        if (Muds.Count == 0) return;
        // Expired muds are dropped before the scan. The second count check skips the enemy lookup
        // when none are left.
        Muds.RemoveAll(m => now >= m.Until);
        if (Muds.Count == 0) return;

        var enemies = Enemy.AllEnemies;
        if (enemies == null) return;
        ReadAcid();
        foreach (var m in Muds)
        {
            if (now < m.NextTick) continue;
            // Each mud ticks at most every 0.5 s, counted from when it last ticked.
            m.NextTick = now + 0.5f;
            float r2 = m.Radius * m.Radius;
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null) continue;
                var p = e.transform.position;
                // Only horizontal distance counts, so height differences are ignored. Squared
                // distances avoid a square root.
                float dx = p.x - m.Center.x, dz = p.z - m.Center.z;
                if (dx * dx + dz * dz > r2) continue;
                // Wet earth, by the game's own hand: the acid handler's Poison, in short ticks.
                var acid = Handlers(e)?.acidEffectHandler;
                if (acid == null) continue;
                // Capping the duration at 1 s while re-applying every 0.5 s lets the poison lapse
                // within a second of leaving. Overlapping muds apply it once each.
                acid.Poison(Math.Min(_acidSeconds, 1f), _acidCut);
            }
        }
    }

    /// <summary>
    /// The game's acid settings, read once from the loaded ElementEffectConfiguration.
    /// Fallbacks: 0.25 resistance cut for one second.
    /// </summary>
    private static void ReadAcid()
    {
        // A negative _acidCut means not read yet. Once set, even to the fallback, it is never read
        // again.
        if (_acidCut >= 0f) return;
        // Fallbacks are set before the try, so a throw leaves them in place.
        _acidSeconds = 1f;
        _acidCut = 0.25f;
        try
        {
            var configs = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<ElementEffectConfiguration>());
            if (configs != null && configs.Length > 0)
            {
                var eec = configs[0].TryCast<ElementEffectConfiguration>();
                var acid = eec?.AcidEffectConfiguration;
                if (acid != null)
                {
                    _acidCut = acid.ResistanceReduction;
                    // A non-positive duration falls back to 1 s.
                    _acidSeconds = acid.AcidDuration > 0f ? acid.AcidDuration : 1f;
                }
            }
            ModLog.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Sinkhole: acid mud uses the game's acid ({0:0.##} resistance cut).", _acidCut));
        }
        catch (Exception ex)
        {
            // Missing type or API shift underneath us: the fallback numbers.
            ModLog.Warn("Sinkhole: couldn't read the game's acid settings ("
                + ex.GetType().Name + "); using a 0.25 resistance cut.");
        }
    }

    /// <summary>
    /// Only the muds are cleared. The cached acid settings stay.
    /// </summary>
    public static void Clear() => Muds.Clear();

    // Debug logging, off unless asked for.
    private static void Log(string text)
    {
        if (!ModConfig.VerboseLog.Value) return;
        // At most 12 messages are logged, and the counter is never reset.
        if (_logs++ >= 12) return;
        ModLog.Info(text);
    }
}
