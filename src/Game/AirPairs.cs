/*
 * Adds Air's two-element behaviour. OnLift, called right after a Pair-cast lift, may stretch the
 * flight or scale its landing damage depending on whether the enemy is burning, chilled or
 * corrupted, and reports whether a twist applies. LandingElement, SkipTarget and OnLanding then
 * shape that flight's landing. Lightning Rod hits on raised enemies are queued by QueueRod and
 * fired in a batch on the next Update as a double strike through the enemy's lightning handler.
 * Status checks use EarthPairs' handler lookups, and an exception in the burning or chilled check
 * counts as false.
 */
using System;
using System.Collections.Generic;
using SpellBrigadeElements.Core;
using UnityEngine;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// Air's two-element spells: twists on the lift and the landing, and Lightning Rod's
    /// queued second strikes.
    /// </summary>
    internal static class AirPairs
    {
        public static bool IsBurning(Enemy enemy)
        {
            try
            {
                FireEffectHandler fire = enemy == null ? null : EarthPairs.Handlers(enemy)?.fireEffectHandler;
                // Burning means the fire handler still has ticks left; any exception returns
                // false.
                return fire != null && fire.numberOfTicks > 0;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsChilled(Enemy enemy)
        {
            try
            {
                IceEffectHandler ice = enemy == null ? null : EarthPairs.Handlers(enemy)?.iceEffectHandler;
                // Chilled means currently slowed or with a freeze end time still in the future.
                return ice != null && (ice.isSlowedDown || ice.endFreezeTime > Time.time);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsCorrupted(Enemy enemy) => enemy != null && EarthPairs.IsCorrupted(enemy);

        /// <summary>
        /// On a Pair cast's lift: stoke the rise on a burning/chilled/corrupted enemy and carry
        /// the decided twist into the landing. Burning uses ONLY the enemy's live fire
        /// component.
        /// </summary>
        public static bool OnLift<T>(int pair, Enemy enemy, Airborne<T>.State s, AirTuning t)
        {
            // Returns true when a twist applies; AirLift stores the result as the flight's Twist.
            switch (pair)
            {
                case 110: // Thermal
                    if (IsBurning(enemy))
                    {
                        // The rise keeps its start, and its length is scaled by ThermalAirtime.
                        // For example, with ArcStart 10, LandAt 11.5 and ThermalAirtime 1.5, the
                        // rise of 1.5 becomes 2.25 and LandAt becomes 12.25.
                        float rise = s.LandAt - s.ArcStart;
                        s.Peak *= t.ThermalHeight;
                        s.LandAt = s.ArcStart + rise * t.ThermalAirtime;
                        Log("Thermal: burning enemy thrown higher; its landing spreads burn.");
                        return true;
                    }
                    break;
                case 113: // Hailstone
                    if (IsChilled(enemy))
                    {
                        // Hailstone adds a fixed number of seconds to the landing time and scales
                        // the landing damage.
                        s.LandAt += t.HailExtraSeconds;
                        s.LandingDamage *= t.HailThudFactor;
                        Log("Hailstone: chilled enemy frozen mid-air; it lands as hail.");
                        return true;
                    }
                    break;
                case 114: // Drop Zone
                    if (IsCorrupted(enemy))
                    {
                        s.LandingDamage *= t.DropZoneThudFactor;
                        Log("Drop Zone: corrupted enemy dropped on its old allies.");
                        return true;
                    }
                    break;
                case 112: // Acid Rain
                    // Acid Rain's twist applies to any lifted enemy with no status check.
                    return true; // the puddle half is OnLanding
            }
            return false;
        }

        /// <summary>The element the landing thud wears: the twist's second element, otherwise element 0.</summary>
        public static ElementType LandingElement(int pair, bool twist)
        {
            // With no twist the landing is Normal. Drop Zone (114) also lands as Normal, since it
            // is not listed.
            if (!twist)
            {
                return ElementType.Normal;
            }
            return pair switch
            {
                110 => ElementType.Fire, // Thermal
                112 => ElementType.Acid, // Acid Rain
                113 => ElementType.Ice, // Hailstone
                _ => ElementType.Normal,
            };
        }

        /// <summary>Drop Zone sparing: corrupted enemies take no Drop Zone radius damage.</summary>
        public static bool SkipTarget(int pair, Enemy e) => pair == 114 && IsCorrupted(e);

        /// <summary>Acid Rain's bonus puddle at the landing, over the unchanged thud.</summary>
        public static void OnLanding(int pair, bool twist, Vector3 center, float radius, float now, AirTuning t)
        {
            // Only Acid Rain with a twist and a positive duration places a puddle.
            if (pair != 112 || !twist || t.AcidRainSeconds <= 0f)
            {
                return;
            }
            // Reuses Earth's mud patch with the landing radius, setting only SinkholeSeconds, from
            // AcidRainSeconds.
            EarthPairs.AddMud(center, radius, now, new EarthTuning { SinkholeSeconds = t.AcidRainSeconds });
            Log("Acid Rain: acid puddle where the enemy landed.");
        }

        /// <summary>Lightning Rod's queued second bolt.</summary>
        private sealed class Strike
        {
            public Enemy Enemy;
            public float Damage;
            public ulong Owner;
            public SpellType Spell;
        }

        private static readonly List<Strike> Strikes = new List<Strike>();
        private static int _logs;

        public static void QueueRod(Enemy enemy, float damage, ulong owner, SpellType spell, AirTuning t)
        {
            // The queue holds at most 30 strikes; further ones are dropped. Damage is scaled by
            // RodStrikeDamage, e.g. 20 × 0.5 = 10.
            if (enemy == null || t.RodStrikeDamage <= 0f || damage <= 0f || Strikes.Count >= 30)
            {
                return;
            }
            Strikes.Add(new Strike { Enemy = enemy, Damage = damage * t.RodStrikeDamage, Owner = owner, Spell = spell });
        }

        public static void Update()
        {
            if (Strikes.Count == 0)
            {
                return;
            }
            // The list is copied and cleared first, so a strike queued while this batch runs waits
            // for the next Update instead of changing the list being iterated.
            Strike[] batch = Strikes.ToArray();
            Strikes.Clear();
            foreach (Strike s in batch)
            {
                try
                {
                    var stats = PlayerAccess.Of(s.Owner, Time.unscaledTime)?.stats;
                    // A strike is skipped if its owner's stats cannot be found or the enemy is
                    // gone, dead or has no lightning handler.
                    if (stats == null || s.Enemy == null || s.Enemy.WasCollected)
                    {
                        continue;
                    }
                    var hc = s.Enemy.hitbox == null ? null : s.Enemy.hitbox.HealthContainer;
                    if (hc == null || hc.CurrentHealth <= 0f)
                    {
                        continue;
                    }
                    var lightning = EarthPairs.Handlers(s.Enemy)?.lightningEffectHandler;
                    if (lightning == null)
                    {
                        continue;
                    }
                    // Crits off, like our other hits.
                    var dmg = new PlayerSpellDamageInfo(s.Owner, s.Spell, new IPlayerStats(stats.Pointer));
                    dmg.Damage = s.Damage;
                    dmg.Element = ElementType.Lightning;
                    dmg.CriticalChance = 0f;
                    // The second bolt is spawned by the enemy's own lightning handler with the
                    // prepared Lightning damage info.
                    lightning.SpawnLightningDoubleStrike(s.Damage, dmg);
                    Log(FormattableString.Invariant($"Lightning Rod: double strike for {s.Damage:0.#} on an airborne enemy."));
                }
                catch (Exception ex)
                {
                    ModLog.ErrorThrottled("air:rod", ex, Time.unscaledTime);
                }
            }
        }

        public static void Clear()
        {
            Strikes.Clear();
        }

        private static void Log(string text)
        {
            // The counter only advances while verbose logging is on, so at most twelve twist and
            // rod messages are logged.
            if (ModConfig.VerboseLog.Value && _logs++ < 12)
            {
                ModLog.Info(text);
            }
        }
    }
}
