/*
 * Turns player Air hits into short flights. Each hit goes to one shared Airborne<Info> tracker,
 * keyed by the target health container's native pointer; a successful lift adds a freeze stack and
 * records the visuals' resting local position. Update reloads tuning every two seconds, fires
 * queued pair strikes and lands each flight the tracker reports due. LateUpdate raises each
 * tracked enemy's visuals by the arc height and drops flights whose enemy or visuals are gone.
 * Landing, dropping and Clear all call Release to return the stack and reset the offset.
 */
using System;
using System.Collections.Generic;
using SpellBrigadeElements.Core;
using UnityEngine;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// The Air element: a player Air hit lifts the enemy up and off the ground with an arcing
    /// rise-and-fall, the enemy takes a damage bonus for the flight, and when the arc ends a
    /// damaging thud (or slam) lands AoE around it, hitting enemies only.
    /// </summary>
    internal static class AirLift
    {
        /// <summary>0 = no landing / 1 = thud / 2 = slam, while a landing's hits are dealt.</summary>
        public static int Landing { get; private set; }

        /// <summary>True when this enemy takes the airborne damage bonus.</summary>
        public static bool TakesBonus(long healthContainer, float now) => Air.TakesBonus(healthContainer, now);

        /// <summary>The damage-taken bonus for the hit being processed, from the live tuning.</summary>
        public static float DamageBonus => _tuning.DamageTakenBonus;

        /// <summary>
        /// Air physics for a hit another mod did: the enemy is lifted as a show-only flight.
        /// </summary>
        public static bool ShowOnly(GameObject go, float strength)
        {
            // Falls back to the parent, so a hit on a child object of the enemy still finds its
            // Enemy.
            Enemy enemy = go.GetComponent<Enemy>() ?? go.GetComponentInParent<Enemy>();
            HealthContainer hc = enemy?.hitbox?.HealthContainer;
            // A dead enemy or one without a health container is never lifted, and the caller gets
            // false.
            if (enemy == null || hc == null || hc.CurrentHealth <= 0f)
            {
                return false;
            }
            // Uses the same pointer key as OnAirHit, so a show-only flight and a player flight on
            // one enemy share a single tracker entry.
            long key = hc.Pointer.ToInt64();
            // Owner is ulong.MaxValue rather than a player's client id, and Freeze is left null,
            // so no freeze stack is added here or removed by Release. Land deals no landing damage
            // when its owner lookup yields null.
            var payload = new Info { Owner = ulong.MaxValue, Enemy = enemy, Visuals = enemy.visualsRoot };
            Vector3 p = enemy.transform.position;
            // Strength is clamped into the scale: NaN or a value of 0 or less becomes 1, and
            // anything above 1 is capped. For example, 0.4 stays 0.4, 2.5 becomes 1 and -1 becomes
            // 1. The last argument is true where OnAirHit passes ElementScale.NoLanding.
            LiftResult result = Air.Hit(
                key, p.x, p.z, hitDamage: 1f, isDouble: false, canLift: true, elite: false,
                now: Time.time, t: _tuning, payload: payload,
                scale: float.IsNaN(strength) || strength <= 0f ? 1f : Math.Min(1f, strength),
                true);
            if (result != LiftResult.Lifted)
            {
                return false;
            }
            // BaseLocal is captured only after a lift succeeds; LateUpdate offsets from it and
            // Release restores it.
            if (payload.Visuals != null)
            {
                payload.BaseLocal = payload.Visuals.localPosition;
            }
            // The counter only advances while verbose logging is on, so at most three show-only
            // lifts are logged.
            if (ModConfig.VerboseLog.Value && _loggedShown++ < 3)
            {
                ModLog.Info($"Air: show-only lift of '{enemy.EnemyType}' (another mod's hit).");
            }
            return true;
        }

        /// <summary>
        /// Entry for an Air hit. isDouble is forwarded to the tracker and appears as "Air + Air" in
        /// the log.
        /// </summary>
        public static void OnAirHit(float damage, DamageInfo info, HealthContainer target, bool isDouble)
        {
            try
            {
                // Damage that is not player spell damage casts to null and is ignored, as is a
                // target that is missing or already dead.
                var pspell = info.TryCast<PlayerSpellDamageInfo>();
                if (pspell == null || target == null || target.CurrentHealth <= 0f)
                {
                    return;
                }
                // Only hits from a known player.
                if (PlayerAccess.Of(pspell.OwnerClientId, Time.unscaledTime) == null)
                {
                    return;
                }

                long key = target.Pointer.ToInt64();
                float now = Time.time;

                Info payload = null;
                bool canLift = false;
                // Only a grounded enemy gets a new payload. For an enemy already in the air,
                // payload stays null, so the post-lift block below skips it.
                if (!Air.IsAirborne(key))
                {
                    var enemy = target.GetComponent<Enemy>() ?? target.GetComponentInParent<Enemy>();
                    var freeze = enemy == null ? null : enemy.GetComponentInChildren<FreezeStateHandler>();
                    // Lifting needs an Enemy and a FreezeStateHandler that is neither immune nor
                    // always immune. Immune enemies still reach Air.Hit, but with canLift false.
                    canLift = enemy != null && freeze != null && !freeze.IsImmune && !freeze.alwaysImmune;
                    payload = new Info
                    {
                        Owner = pspell.OwnerClientId,
                        Spell = pspell.Spell,
                        Enemy = enemy,
                        Freeze = freeze,
                        Visuals = enemy == null ? null : enemy.visualsRoot,
                        Pair = (int)info.Element,
                    };
                }
                else
                {
                    canLift = true;

                    // Lightning Rod twist: a Lightning Rod hit on a raised enemy lines up a
                    // second bolt, once per flight and only at full strength.
                    Airborne<Info>.State raised;
                    // RodUsed lives on the current flight's payload, and each new flight gets a
                    // fresh Info with it false. The second bolt is therefore queued at most once
                    // per flight, and only at full element strength.
                    if ((int)info.Element == 111 /* Lightning Rod */ && Air.TryGet(key, out raised)
                        && raised.Payload != null && !raised.Payload.RodUsed && ElementScale.Strength >= 1f)
                    {
                        raised.Payload.RodUsed = true;
                        // The bolt is not dealt here; AirPairs.Update fires it on the next
                        // AirLift.Update.
                        AirPairs.QueueRod(raised.Payload.Enemy, damage, pspell.OwnerClientId, pspell.Spell, _tuning);
                    }
                }

                Vector3 pos = target.transform.position;
                LiftResult result = Air.Hit(
                    key, pos.x, pos.z, damage, isDouble,
                    canLift: canLift, elite: false, now, _tuning, payload,
                    scale: ElementScale.Strength, ElementScale.NoLanding);

                // The stack is added under the shared FreezeSource object, the same one Release
                // removes, so each lift's stack is paired with one removal.
                if (result == LiftResult.Lifted && payload != null)
                {
                    payload.Freeze?.AddFreezeStack(FreezeSource);
                    if (payload.Visuals != null)
                    {
                        payload.BaseLocal = payload.Visuals.localPosition;
                    }
                    // A Pair cast lifts on the same hit, so the twist sees this flight.
                    Airborne<Info>.State raised;
                    // OnLift gets this flight's tracker state right after the lift, so it can
                    // stretch the arc or scale landing damage before any landing is due. Its
                    // result is stored as Twist.
                    if (NewElements.IsPair(payload.Pair) && ElementScale.Strength >= 1f
                        && Air.TryGet(key, out raised))
                    {
                        payload.Twist = AirPairs.OnLift(payload.Pair, payload.Enemy, raised, _tuning);
                    }
                }

                // Ignored results are skipped, and only the first eight other results are logged.
                if (ModConfig.VerboseLog.Value && result != LiftResult.Ignored && _logged < 8)
                {
                    _logged++;
                    string who = payload?.Enemy != null ? payload.Enemy.EnemyType.ToString() : target.gameObject.name;
                    ModLog.Info(FormattableString.Invariant(
                        $"Air: {result} '{who}' from a {damage:0.#} hit ({(isDouble ? "Air + Air" : "Air")}, {pspell.Spell}); {Air.Count} in the air."));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged through a throttle under one key instead of propagating out of
                // the hit handler.
                ModLog.ErrorThrottled("air:hit", ex, Time.unscaledTime);
            }
        }

        /// <summary>Lands every flight that is due; the tuning is reloaded every two seconds.</summary>
        public static void Update(float now)
        {
            // _nextTuning starts at 0, so the first call loads tuning. After that it reloads two
            // seconds later, e.g. at now = 5.3 the next reload is at 7.3.
            if (now >= _nextTuning)
            {
                _nextTuning = now + 2f;
                _tuning = ModConfig.AirTuning();
            }
            // Runs before the empty check, so queued Lightning Rod strikes still fire when nothing
            // is in the air.
            AirPairs.Update();

            if (Air.Count == 0)
            {
                return;
            }

            // Each landing has its own try, so one failing landing does not stop the rest of the
            // due list.
            foreach (Airborne<Info>.Landing due in Air.Due(now, _tuning))
            {
                try
                {
                    Land(due);
                }
                catch (Exception ex)
                {
                    ModLog.ErrorThrottled("air:land", ex, Time.unscaledTime);
                }
            }
        }

        /// <summary>
        /// The rise: the arc is applied as an offset of the enemy's visuals transform.
        /// Enemies that are gone are released and dropped from the flight list.
        /// </summary>
        public static void LateUpdate(float now)
        {
            // Swirl effects tick every frame, even with no flights.
            AirSwirl.Tick(now, Time.deltaTime);

            if (Air.Count == 0)
            {
                return;
            }

            // Removals are collected and done after the loop because Air.All is being enumerated.
            List<long> dropped = null;
            foreach (var state in Air.All)
            {
                Info info = state.Payload;
                try
                {
                    if (info?.Enemy == null || info.Enemy.WasCollected
                        || info.Visuals == null || info.Visuals.WasCollected)
                    {
                        (dropped ??= new List<long>()).Add(state.Target);
                        continue;
                    }

                    // The height is set from BaseLocal each frame rather than added, so offsets
                    // never accumulate.
                    float up = Airborne<Info>.HeightOf(state, now);
                    info.Visuals.localPosition = info.BaseLocal + new Vector3(0f, up, 0f);
                    // Raised records that the visuals were moved, so Release only resets visuals
                    // this code actually offset.
                    info.Raised = true;
                    AirSwirl.Track(state.Target, info.Enemy.transform.position, up, state.Double, now);
                }
                catch
                {
                    (dropped ??= new List<long>()).Add(state.Target);
                }
            }
            // Release runs before Remove because the payload is fetched from the entry that Remove
            // deletes; any exception above also leads here.
            if (dropped != null)
            {
                foreach (long key in dropped)
                {
                    if (Air.TryGet(key, out var state))
                    {
                        Release(state.Payload);
                    }
                    Air.Remove(key);
                }
            }
        }

        /// <summary>
        /// Releases every payload before emptying the tracker, so no forced freeze stack or raised
        /// visuals are left behind; then clears swirl and pair state.
        /// </summary>
        public static void Clear()
        {
            foreach (var state in Air.All)
            {
                Release(state.Payload);
            }
            Air.Clear();
            AirSwirl.Clear();
            AirPairs.Clear();
        }

        /// <summary>Give back the extra stack and the visuals offset, if both still exist.</summary>
        private static void Release(Info info)
        {
            if (info == null)
            {
                return;
            }
            // Freeze removal and the visuals reset are in separate try blocks, so a failure in one
            // does not skip the other.
            try
            {
                if (info.Freeze != null && !info.Freeze.WasCollected)
                {
                    info.Freeze.RemoveFreezeStack(FreezeSource);
                }
            }
            catch
            {
            }
            try
            {
                if (info.Raised && info.Visuals != null && !info.Visuals.WasCollected)
                {
                    info.Visuals.localPosition = info.BaseLocal;
                }
            }
            catch
            {
            }
        }

        private static void Land(Airborne<Info>.Landing landing)
        {
            Airborne<Info>.State state = landing.State;
            // Released first, so the enemy is back at rest with its stack returned even when the
            // landing deals no damage below.
            Release(state.Payload);

            Enemy enemy = state.Payload?.Enemy;
            if (enemy == null || enemy.WasCollected)
            {
                return;
            }
            Vector3 center = enemy.transform.position;

            // No owner stats or no landing damage means the flight ends silently with no thud.
            PlayerStats stats = PlayerAccess.Of(state.Payload.Owner, Time.unscaledTime)?.stats;
            if (stats == null || landing.Damage <= 0f)
            {
                return;
            }

            var all = Enemy.AllEnemies;
            if (all == null)
            {
                return;
            }

            // Closest first and capped, so one landing cannot hit an unlimited crowd.
            float radiusSq = landing.Radius * landing.Radius;
            var found = new List<(float Dist, Hitbox Hit, long Key)>();
            for (int i = 0; i < all.Count; i++)
            {
                Enemy other = all[i];
                // A thud skips the lifted enemy itself, while a slam can hit it too.
                if (other == null || (!landing.Slam && other.Pointer == enemy.Pointer))
                {
                    continue;
                }
                Vector3 op = other.transform.position;
                float dx = op.x - center.x;
                float dz = op.z - center.z;
                float d = dx * dx + dz * dz;
                if (d > radiusSq)
                {
                    continue;
                }
                Hitbox hit = other.hitbox;
                HealthContainer hc = hit == null ? null : hit.HealthContainer;
                // Skips dead targets, and corrupted enemies when the pair is Drop Zone.
                if (hit == null || hc == null || hc.CurrentHealth <= 0f
                    || AirPairs.SkipTarget(state.Payload.Pair, other))
                {
                    continue;
                }
                found.Add((d, hit, hc.Pointer.ToInt64()));
            }
            found.Sort((a, b) => a.Dist.CompareTo(b.Dist));

            int cap = landing.Slam ? _tuning.SlamMaxTargets : _tuning.ThudMaxTargets;
            var inRange = new List<Hitbox>();
            int skippedCap = 0;
            float now = Time.time;
            foreach (var f in found)
            {
                // A cap of 0 or less means no cap. With cap 4 and six found, the four nearest that
                // pass TryLandingHit are taken.
                if (cap > 0 && inRange.Count >= cap)
                {
                    break;
                }
                // Targets refused by TryLandingHit do not use a cap slot, so farther enemies can
                // fill the remaining places.
                if (!Air.TryLandingHit(f.Key, now, _tuning))
                {
                    skippedCap++;
                    continue;
                }
                inRange.Add(f.Hit);
            }

            // Two-element spells: the whole landing wears the spell's second element once,
            // not a mixed variant per target.
            ElementType twistElement = AirPairs.LandingElement(state.Payload.Pair, state.Payload.Twist);
            // The pair's landing effect, such as Acid Rain's puddle, is placed before the thud
            // hits are dealt.
            AirPairs.OnLanding(state.Payload.Pair, state.Payload.Twist, center, landing.Radius, now, _tuning);
            // Landing is nonzero only while these hits run and is reset in finally even if a hit
            // throws.
            Landing = landing.Slam ? 2 : 1;
            try
            {
                foreach (Hitbox hit in inRange)
                {
                    // Each target gets its own damage info, with the pair element from
                    // LandingElement and crits off.
                    var dmg = new PlayerSpellDamageInfo(state.Payload.Owner, state.Payload.Spell,
                        new IPlayerStats(stats.Pointer));
                    dmg.Damage = landing.Damage;
                    dmg.Element = twistElement;
                    dmg.CriticalChance = 0f;
                    hit.Hit(dmg);
                }
            }
            finally
            {
                Landing = 0;
            }

            if (ModConfig.VerboseLog.Value && _loggedLandings < 6)
            {
                _loggedLandings++;
                ModLog.Info(FormattableString.Invariant(
                    $"Air: {(landing.Slam ? "slam" : "thud")} for {landing.Damage:0.#} hit {inRange.Count} enemy(ies) within {landing.Radius:0.#} ({skippedCap} skipped by the overlap cap, {found.Count} in range, max {cap})."));
            }
        }

        /// <summary>One lifted enemy: the freeze we forced and the visuals local position we offset.</summary>
        private sealed class Info
        {
            /// <summary>
            /// The casting player's client id, or ulong.MaxValue for a show-only flight.
            /// </summary>
            public ulong Owner;
            public SpellType Spell;
            public Enemy Enemy;
            public FreezeStateHandler Freeze;
            public Transform Visuals;
            public Vector3 BaseLocal;
            public bool Raised;
            /// <summary>
            /// Raw element number of the lifting hit; it selects the pair twist and Drop Zone
            /// sparing.
            /// </summary>
            public int Pair;
            /// <summary>
            /// Set from OnLift's result; it decides the landing element and Acid Rain's puddle.
            /// </summary>
            public bool Twist;
            public bool RodUsed;
        }

        /// <summary>
        /// The single flight tracker that every method here reads and writes.
        /// </summary>
        private static readonly Airborne<Info> Air = new Airborne<Info>();
        /// <summary>
        /// One identity object used both to add and to remove the forced freeze stack.
        /// </summary>
        private static readonly Il2CppSystem.Object FreezeSource = new Il2CppSystem.Object();
        /// <summary>
        /// Default tuning is used until the first Update loads the configured values.
        /// </summary>
        private static AirTuning _tuning = new AirTuning();
        private static float _nextTuning;
        private static int _logged;
        private static int _loggedLandings;
        private static int _loggedShown;
    }
}
