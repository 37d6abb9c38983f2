/*
 * Sets up the mod when BepInEx loads it, then keeps its effects running frame by frame. Load binds
 * the config, sets up logging and installs the hooks. Only when Earth or Air is enabled does it
 * register the self-test and attach Driver. Driver registers the elements once the game's
 * combination table exists, ticks each part inside a guard, and clears Earth and Air state once
 * when the local player disappears. DamageSource, ElementScale and ElementsVisuals are static
 * entry points that other code reads or calls, and ModConfig turns the bound entries into the
 * tuning objects the effects use.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SpellBrigadeElements.Core;
using SpellBrigadeElements.Game;
using UnityEngine;

namespace SpellBrigadeElements;

/// <summary>
/// The plugin BepInEx starts: binds the config, installs the patches, registers the elements and
/// runs every per-frame part through one behaviour.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "SpellBrigadeElements";
    public const string Name = "Elements";
    public const string Version = "0.6.0";

    /// <summary>
    /// One static Harmony instance, keyed by the plugin Guid and created when Plugin is first
    /// touched.
    /// </summary>
    internal static Harmony Harmony = new(Guid);

    public override void Load()
    {
        // Config has to be bound first: AnyEnabled on the early-return line reads
        // EarthEnabled.Value and AirEnabled.Value, which are null until ModConfig.Init runs.
        ModConfig.Init(Config);
        ModLog.Init(Log);
        // Hooks are installed even when both elements are off; the early return below skips only
        // the self-test registration, the Driver and the load message.
        Hooks.InstallAll();
        if (!ModConfig.AnyEnabled) return;
        KitSelfTest.Register();
        // AddComponent puts Driver on a live GameObject, so Unity calls its Update and LateUpdate
        // every frame from here on.
        AddComponent<Driver>();
        ModLog.Info($"{Name} {Version} loaded.");
    }

    /// <summary>The per-frame parts, in the order a frame needs them.</summary>
    internal sealed class Driver : MonoBehaviour
    {
        /// <summary>
        /// Whether a local player was found on the previous frame, so MissionEnd reacts only to the
        /// change from playing to not playing.
        /// </summary>
        private bool _inMission;

        /// <summary>
        /// Registry.Register is called on every frame where the combination table is non-null, not
        /// just the first one. It sits outside Run, so an exception from it is not caught here.
        /// </summary>
        private void Update()
        {
            // The game fills its element table as it starts; the elements go in once it exists.
            if (ElementCombiner.Combinations != null) Registry.Register();
            // Each part runs under its own key, so an exception is caught per part and the parts
            // after it still run this frame.
            Run("hotkeys", TestHotkeys.Update);
            Run("self-test", SelfTest.Tick);
            Run("coop", CoopGuard.Tick);
            // Earth and Air are driven with scaled Time.time, so pausing or slowing the game also
            // slows their timers. Player lookup and error throttling use unscaled time.
            Run("earth", () => EarthBursts.Update(Time.time));
            Run("air", () => AirLift.Update(Time.time));
            Run("sprites", EarthSprites.Tick);
            Run("spikes", () => EarthSpikes.Tick(Visuals.Root));
            Run("stoneskin-bar", Stoneskin.UpdateBar);
            // MissionEnd comes last, after every part has had its tick for this frame.
            MissionEnd();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so AirLift's late pass sees this
        /// frame's movement. It gets the same scaled time as its Update pass.
        /// </summary>
        private void LateUpdate() => Run("air-late", () => AirLift.LateUpdate(Time.time));

        /// <summary>When the local player is gone, the run is over: its cracks, flights and sprite copies go, and the spell-look cache is emptied.</summary>
        private void MissionEnd()
        {
            // A null result from PlayerAccess.Local means there is no local player right now.
            bool playing = PlayerAccess.Local(Time.unscaledTime) != null;
            // Trace: if playing, _inMission becomes true and the method returns. If not playing
            // and _inMission is already false, nothing changes. Only the case of not playing with
            // _inMission true falls through, so the clear happens once per mission end.
            if (playing || !_inMission) { _inMission = playing; return; }
            // The flag is reset before the clear is attempted, so a clear that throws is not
            // retried on every following frame.
            _inMission = false;
            // The four clears and the log line share one guarded block. An exception in one of
            // them skips the ones after it.
            Run("clear", () =>
            {
                EarthBursts.Clear();
                AirLift.Clear();
                EarthSprites.Clear();
                ElementLook.Clear();
                ModLog.Info("Mission over: Earth and Air state cleared.");
            });
        }

        /// <summary>
        /// Any exception is swallowed and passed to ModLog.ErrorThrottled with the part's key, the
        /// unscaled time and 10 seconds, so one part failing every frame does not stop Update.
        /// </summary>
        private static void Run(string key, Action part)
        {
            try { part(); }
            catch (Exception e) { ModLog.ErrorThrottled(key, e, Time.unscaledTime, 10f); }
        }
    }
}

/// <summary>
/// Names the mod's own damage while it is being dealt: an Earth burst, an Air landing thud
/// or an Air slam. Null when the damage isn't the mod's.
/// </summary>
public static class DamageSource
{
    /// A burst's own source.
    public const string EarthBurst = "Earth burst";

    /// A lifted enemy's landing thud.
    public const string AirThud = "Air thud";

    /// An Air + Air slam.
    public const string AirSlam = "Air slam";

    /// The source of the mod's damage right now, or null when it isn't ours.
    public static string? Current =>
        Game.EarthBursts.Bursting ? EarthBurst
        : Game.AirLift.Landing == 1 ? AirThud
        : Game.AirLift.Landing == 2 ? AirSlam
        : null;
}

/// <summary>
/// How strongly an infused spell hits right now, 1 for a normal spell, and whether landing
/// is switched off for it.
/// </summary>
public static class ElementScale
{
    /// <summary>The damage multiplier of the spell now flying, between 0 and 1.</summary>
    public static float Strength { get; private set; } = 1;

    /// <summary>Whether the spell now flying should not land enemies.</summary>
    public static bool NoLanding { get; private set; }

    /// <summary>Sets the scale of the spell about to fly. NaN counts as 1; other values are
    /// clamped to 0..1.</summary>
    public static void Set(float strength, bool noLanding)
    {
        // Examples: 1.7 becomes 1, -0.2 becomes 0, 0.4 stays 0.4, and NaN becomes 1 because
        // Math.Clamp would pass NaN through unchanged.
        Strength = float.IsNaN(strength) ? 1 : Math.Clamp(strength, 0, 1);
        NoLanding = noLanding;
    }

    /// <summary>
    /// Puts the defaults back unconditionally (full strength, landing allowed), whatever any open
    /// Scope had saved.
    /// </summary>
    public static void Reset()
    {
        Strength = 1;
        NoLanding = false;
    }

    /// <summary>
    /// Sets the strength and flag for the length of one using block; disposing the result
    /// puts back the values that were set before.
    /// </summary>
    public static System.IDisposable Scope(float strength, bool noLanding)
    {
        (float s, bool n) = (Strength, NoLanding);
        // The previous pair is captured before Set so scopes can nest. An outer scope at 0.5 and
        // an inner one at 0.2 give 0.2 inside; disposing the inner one puts 0.5 back.
        Set(strength, noLanding);
        // The values come back only when the returned object is disposed. Disposing scopes out of
        // nesting order leaves the values that the last disposed scope saved.
        return new Restore(s, n);
    }

    /// <summary>
    /// Holds the pair that was current when its Scope opened.
    /// </summary>
    private sealed class Restore : System.IDisposable
    {
        private readonly float _strength;
        private readonly bool _noLanding;
        /// <summary>
        /// True after the first Dispose, so a second Dispose does not overwrite values that a later
        /// Set or Scope has put in place.
        /// </summary>
        private bool _done;

        public Restore(float strength, bool noLanding)
        {
            (_strength, _noLanding) = (strength, noLanding);
        }

        public void Dispose()
        {
            // Repeat calls return here without touching Strength or NoLanding.
            if (_done) return;
            _done = true;
            (Strength, NoLanding) = (_strength, _noLanding);
        }
    }
}

/// <summary>
/// Shows an element's effect on its own, on an enemy or at a spot, when that element is
/// enabled. Each call returns whether the effect was shown and logs instead of throwing.
/// </summary>
public static class ElementsVisuals
{
    /// <summary>
    /// Unity's == null also treats a destroyed GameObject as null. A missing enemy or a disabled
    /// Earth returns false without calling EarthBursts.
    /// </summary>
    public static bool ShowEarth(GameObject enemy, float radius)
    {
        try
        {
            if (enemy == null || !ModConfig.EarthEnabled.Value) return false;
            // The return value of EarthBursts.ShowOnly is passed straight back as the result.
            return Game.EarthBursts.ShowOnly(enemy.transform.position, radius);
        }
        catch (Exception e)
        {
            // Both Earth methods log under the same key, "show-earth", so their errors share one
            // throttle.
            ModLog.ErrorThrottled("show-earth", e, Time.unscaledTime, 10f);
            return false;
        }
    }

    /// <summary>
    /// No null check is needed because Vector3 is a struct. The &amp;&amp; short-circuits, so
    /// ShowOnly is not called at all when Earth is disabled.
    /// </summary>
    public static bool ShowEarthAt(Vector3 position, float radius)
    {
        try
        {
            return ModConfig.EarthEnabled.Value
                && Game.EarthBursts.ShowOnly(position, radius);
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("show-earth", e, Time.unscaledTime, 10f);
            return false;
        }
    }

    /// <summary>
    /// The strength is passed to AirLift.ShowOnly unchanged, with no clamping here.
    /// </summary>
    public static bool ShowAir(GameObject enemy, float strength)
    {
        try
        {
            if (enemy == null || !ModConfig.AirEnabled.Value) return false;
            return Game.AirLift.ShowOnly(enemy, strength);
        }
        catch (Exception e)
        {
            // The exception is logged and false is returned, so callers never see it.
            ModLog.ErrorThrottled("show-air", e, Time.unscaledTime, 10f);
            return false;
        }
    }
}

/// <summary>
/// Every entry is null until Init runs, so reading one earlier throws a NullReferenceException.
/// </summary>
internal static class ModConfig
{
    public static ConfigEntry<bool> EarthEnabled;
    public static ConfigEntry<bool> AlwaysUnlocked;
    public static ConfigEntry<bool> OfferInShop;
    public static ConfigEntry<string> StandInElement;
    public static ConfigEntry<bool> AirEnabled;
    public static ConfigEntry<bool> Combos;
    public static ConfigEntry<string> AirStandInElement;
    public static ConfigEntry<float> AirLiftSeconds;
    public static ConfigEntry<float> AirLiftHeight;
    public static ConfigEntry<float> AirDamageTakenBonus;
    public static ConfigEntry<float> AirThudRadius;
    public static ConfigEntry<float> AirThudDamage;
    public static ConfigEntry<float> AirRelandImmunity;
    public static ConfigEntry<float> AirJuggleExtraSeconds;
    public static ConfigEntry<int> AirJugglesForSlam;
    public static ConfigEntry<float> AirSlamRadius;
    public static ConfigEntry<float> AirSlamDamage;
    public static ConfigEntry<int> AirMaxAirborne;
    public static ConfigEntry<float> AirLandingHitCooldown;
    public static ConfigEntry<int> AirThudMaxTargets;
    public static ConfigEntry<int> AirSlamMaxTargets;
    public static ConfigEntry<float> AirThermalHeight;
    public static ConfigEntry<float> AirRodStrikeDamage;
    public static ConfigEntry<float> AirAcidRainSeconds;
    public static ConfigEntry<float> AirHailThudFactor;
    public static ConfigEntry<float> AirDropZoneThudFactor;
    public static ConfigEntry<bool> AirSwirl;
    public static ConfigEntry<bool> AirGameTornado;
    public static ConfigEntry<float> AirTornadoScale;
    public static ConfigEntry<float> CrackDelay;
    public static ConfigEntry<float> BurstRadius;
    public static ConfigEntry<float> BurstDamage;
    public static ConfigEntry<float> SecondBurstDelay;
    public static ConfigEntry<float> SecondBurstDamage;
    public static ConfigEntry<float> PerEnemyCooldown;
    public static ConfigEntry<float> BurstShield;
    public static ConfigEntry<float> BurstHitCooldown;
    public static ConfigEntry<int> MaxPendingCracks;
    public static ConfigEntry<int> BurstMaxTargets;
    public static ConfigEntry<int> BalanceVersion;
    public static ConfigEntry<float> ShieldPerBurst;
    public static ConfigEntry<float> MaxShield;
    public static ConfigEntry<float> MaxShieldDouble;
    public static ConfigEntry<float> ShieldHoldSeconds;
    public static ConfigEntry<float> ShieldFadeSeconds;
    public static ConfigEntry<bool> ShieldBar;
    public static ConfigEntry<bool> AnimatedArt;
    public static ConfigEntry<bool> UnityEffects;
    public static ConfigEntry<bool> GameArt;
    public static ConfigEntry<bool> LiveDust;
    public static ConfigEntry<bool> CrackSpikes;
    public static ConfigEntry<bool> Boulders;
    public static ConfigEntry<bool> SpellLook;
    public static ConfigEntry<bool> TestHotkeys;
    public static ConfigEntry<bool> DumpSprites;
    public static ConfigEntry<bool> SelfTest;
    public static ConfigEntry<bool> VerboseLog;

    /// <summary>
    /// Bind returns the entry holding the file's value when the file already has one, otherwise the
    /// default. Entries bound with an AcceptableValueRange are kept inside that range by BepInEx.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        EarthEnabled = cfg.Bind("General", "Earth", true,
            "Add the Earth element (Aftershock + Stoneskin).");
        AlwaysUnlocked = cfg.Bind("General", "AlwaysUnlocked", true,
            "Earth can be offered without its unlock challenge. Phase 1 has no challenge yet, so leave this on for testing.");
        OfferInShop = cfg.Bind("General", "OfferInShop", true,
            "Offer Earth in the infusion shop next to the game's own elements (only on spells with no element or with Earth).");
        StandInElement = cfg.Bind("Placeholder", "StandInElement", "Fire",
            "Phase 1 has no Earth art yet. Damage numbers, icons and shop card colours borrow this game element's look (Fire, Lightning, Acid, Ice or Dark).");
        AirEnabled = cfg.Bind("General", "Air", true,
            "Add the Air element (Updraft: hits throw enemies into the air).");
        Combos = cfg.Bind("General", "Combos", true,
            "Earth and Air combine with the game's elements (Earth + Fire = Magma, Air + Ice = Hailstone, ...) and with each other. Off: an Earth or Air spell takes only more of the same, as before 0.6.0.");
        AirStandInElement = cfg.Bind("Placeholder", "AirStandInElement", "Lightning",
            "Air has no art yet. Its damage numbers, icons and shop card borrow this game element's look (Fire, Lightning, Acid, Ice or Dark). Its UI colour is sage green either way.");
        AirLiftSeconds = cfg.Bind("Air", "LiftSeconds", 0.8f,
            new ConfigDescription("Seconds an Air hit keeps an enemy in the air.", new AcceptableValueRange<float>(0.1f, 5f)));
        AirLiftHeight = cfg.Bind("Air", "LiftHeight", 1.6f,
            new ConfigDescription("Peak height of a lift in world units.", new AcceptableValueRange<float>(0.1f, 10f)));
        AirDamageTakenBonus = cfg.Bind("Air", "DamageTakenBonus", 0.2f,
            new ConfigDescription("Extra damage airborne enemies take (0.2 = +20%). Bosses get it for the lift time instead of lifting.", new AcceptableValueRange<float>(0f, 3f)));
        AirThudRadius = cfg.Bind("Air", "ThudRadius", 1.8f,
            new ConfigDescription("Radius of the landing thud in world units.", new AcceptableValueRange<float>(0f, 10f)));
        AirThudDamage = cfg.Bind("Air", "ThudDamage", 0.35f,
            new ConfigDescription("Landing thud damage as a share of the hit that lifted the enemy.", new AcceptableValueRange<float>(0f, 5f)));
        // The file key is LiftCooldown, but the field and the AirTuning member keep the name
        // RelandImmunity.
        AirRelandImmunity = cfg.Bind("Air", "LiftCooldown", 2f,
            new ConfigDescription("After landing, an enemy can't be lifted again for this many seconds (replaces RelandImmunity, which was 0.6).", new AcceptableValueRange<float>(0f, 10f)));
        AirJuggleExtraSeconds = cfg.Bind("Air", "JuggleExtraSeconds", 0.45f,
            new ConfigDescription("Air + Air: seconds each juggle adds to the airtime.", new AcceptableValueRange<float>(0f, 3f)));
        // The range starts at 2 because the count includes the lift itself; at the default of 3,
        // the third hit while airborne slams.
        AirJugglesForSlam = cfg.Bind("Air", "JugglesForSlam", 3,
            new ConfigDescription("Air + Air: the hit in the air (counting the lift) that slams the enemy down.", new AcceptableValueRange<int>(2, 10)));
        AirSlamRadius = cfg.Bind("Air", "SlamRadius", 3.2f,
            new ConfigDescription("Air + Air: slam radius in world units.", new AcceptableValueRange<float>(0f, 10f)));
        AirSlamDamage = cfg.Bind("Air", "SlamDamage", 1.5f,
            new ConfigDescription("Air + Air: slam damage as a share of the hit that triggered it.", new AcceptableValueRange<float>(0f, 10f)));
        AirMaxAirborne = cfg.Bind("Air", "MaxAirborne", 60,
            new ConfigDescription("Most enemies in the air at once.", new AcceptableValueRange<int>(1, 300)));
        AirLandingHitCooldown = cfg.Bind("Air", "LandingHitCooldown", 0.5f,
            new ConfigDescription("An enemy takes at most one landing thud or slam per this many seconds, however many landings overlap it (0 = off).", new AcceptableValueRange<float>(0f, 5f)));
        AirThudMaxTargets = cfg.Bind("Air", "ThudMaxTargets", 6,
            new ConfigDescription("A landing thud hits at most this many enemies, nearest first (0 = no limit).", new AcceptableValueRange<int>(0, 100)));
        AirSlamMaxTargets = cfg.Bind("Air", "SlamMaxTargets", 8,
            new ConfigDescription("An Air + Air slam hits at most this many enemies, nearest first (0 = no limit).", new AcceptableValueRange<int>(0, 100)));
        AirThermalHeight = cfg.Bind("Air pairs", "ThermalHeight", 2f,
            new ConfigDescription("Thermal (Air + Fire): burning enemies fly this many times as high, and their landing spreads burn.", new AcceptableValueRange<float>(1f, 4f)));
        AirRodStrikeDamage = cfg.Bind("Air pairs", "LightningRodStrike", 0.6f,
            new ConfigDescription("Lightning Rod (Air + Lightning): hitting an enemy that's already in the air strikes it again with the game's lightning double strike, at this share of the hit (0 = off).", new AcceptableValueRange<float>(0f, 3f)));
        AirAcidRainSeconds = cfg.Bind("Air pairs", "AcidRainSeconds", 3f,
            new ConfigDescription("Acid Rain (Air + Acid): seconds the acid puddle stays where a lifted enemy lands (0 = none).", new AcceptableValueRange<float>(0f, 10f)));
        AirHailThudFactor = cfg.Bind("Air pairs", "HailstoneLanding", 1.5f,
            new ConfigDescription("Hailstone (Air + Ice): chilled enemies freeze mid-air a little longer and land this many times as hard, chilling around them.", new AcceptableValueRange<float>(1f, 5f)));
        AirDropZoneThudFactor = cfg.Bind("Air pairs", "DropZoneLanding", 2f,
            new ConfigDescription("Drop Zone (Air + Dark): corrupted enemies land this many times as hard on their old allies (corrupted enemies are never hit).", new AcceptableValueRange<float>(1f, 5f)));
        AirSwirl = cfg.Bind("Visuals", "AirWhirlwind", true,
            "A small whirlwind spins under every enemy Air lifts.");
        AirGameTornado = cfg.Bind("Visuals", "AirGameTornado", true,
            "The whirlwind is a small copy of the game's own map tornado (falls back to a drawn one if the game's isn't loaded).");
        AirTornadoScale = cfg.Bind("Visuals", "AirTornadoScale", 1f,
            new ConfigDescription("Size of the game-tornado whirlwind (1 = reaches the enemy at the top of the lift).", new AcceptableValueRange<float>(0.2f, 4f)));
        CrackDelay = cfg.Bind("Earth", "CrackDelay", 1.0f,
            new ConfigDescription("Seconds from an Earth hit to its crack's burst.", new AcceptableValueRange<float>(0.1f, 5f)));
        BurstRadius = cfg.Bind("Earth", "BurstRadius", 2.0f,
            new ConfigDescription("Burst radius in world units.", new AcceptableValueRange<float>(0.5f, 10f)));
        BurstDamage = cfg.Bind("Earth", "BurstDamage", 0.3f,
            new ConfigDescription("Burst damage as a share of the hit that made the crack (0.3 = 30%).", new AcceptableValueRange<float>(0f, 5f)));
        SecondBurstDelay = cfg.Bind("Earth", "SecondBurstDelay", 0.5f,
            new ConfigDescription("Earth + Earth: seconds between the first and second burst.", new AcceptableValueRange<float>(0.1f, 3f)));
        SecondBurstDamage = cfg.Bind("Earth", "SecondBurstDamage", 0.6f,
            new ConfigDescription("Earth + Earth: second burst damage as a share of the first.", new AcceptableValueRange<float>(0f, 3f)));
        PerEnemyCooldown = cfg.Bind("Earth", "PerEnemyCooldown", 0.5f,
            new ConfigDescription("One new crack per enemy per this many seconds.", new AcceptableValueRange<float>(0f, 5f)));
        // BurstShield and BurstHitCooldown, like BalanceVersion, take a plain description and no
        // AcceptableValueRange, so nothing limits their values.
        BurstShield = cfg.Bind("Earth", "BurstShield", 1.5f,
            "Seconds an enemy hit by a burst can't get a new crack. Stops one Earth hit from snowballing into bursts everywhere.");
        BurstHitCooldown = cfg.Bind("Earth", "BurstHitCooldown", 0.45f,
            "An enemy takes at most one Earth burst per this many seconds, however many cracks overlap it (0 = no cap).");
        MaxPendingCracks = cfg.Bind("Earth", "MaxPendingCracks", 40,
            new ConfigDescription("Most cracks waiting to burst at once.", new AcceptableValueRange<int>(1, 200)));
        BurstMaxTargets = cfg.Bind("Earth", "BurstMaxTargets", 4,
            new ConfigDescription("A burst hits at most this many enemies, nearest first (0 = no limit).", new AcceptableValueRange<int>(0, 100)));
        // BalanceVersion, BurstDamage and SecondBurstDamage must all be bound before
        // MigrateBalance, because it reads and writes them.
        BalanceVersion = cfg.Bind("Debug", "BalanceVersion", 0,
            "Internal: which balance migration ran on this file. Don't edit.");
        // The migration runs between the burst entries and the shield entries; it touches only the
        // two damage values.
        MigrateBalance();
        ShieldPerBurst = cfg.Bind("Stoneskin shield", "ShieldPerBurst", 40f,
            new ConfigDescription("Shield HP each Earth burst that hits something adds. The shield takes damage before your HP.", new AcceptableValueRange<float>(0f, 1000f)));
        MaxShield = cfg.Bind("Stoneskin shield", "MaxShield", 200f,
            new ConfigDescription("Most shield HP with Earth.", new AcceptableValueRange<float>(0f, 5000f)));
        MaxShieldDouble = cfg.Bind("Stoneskin shield", "MaxShieldDouble", 320f,
            new ConfigDescription("Most shield HP with Earth + Earth.", new AcceptableValueRange<float>(0f, 5000f)));
        ShieldHoldSeconds = cfg.Bind("Stoneskin shield", "HoldSeconds", 5f,
            new ConfigDescription("Seconds the shield holds after the last burst that added to it.", new AcceptableValueRange<float>(0.5f, 60f)));
        ShieldFadeSeconds = cfg.Bind("Stoneskin shield", "FadeSeconds", 1.5f,
            new ConfigDescription("Seconds the shield then takes to crumble away.", new AcceptableValueRange<float>(0f, 30f)));
        ShieldBar = cfg.Bind("Visuals", "StoneskinBar", true,
            "Show the Stoneskin shield as a brown bar to the right of your health bar.");
        GameArt = cfg.Bind("Visuals", "GameArt", true,
            "Dress the Earth effects in the game's own crack, smoke and rock art (found at runtime).");
        UnityEffects = cfg.Bind("Visuals", "UnityEffects", true,
            "Use the Unity-built particle effects for the crack and burst when this build has them.");
        AnimatedArt = cfg.Bind("Visuals", "AnimatedArt", true,
            "Use the rendered crack and burst animations. Off = the simple flat decals.");
        CrackSpikes = cfg.Bind("Visuals", "CrackSpikes", true,
            "Rocks punch up at the ends of each Earth crack as it spreads (instead of spikes in the burst).");
        Boulders = cfg.Bind("Visuals", "Boulders", true,
            "2-4 boulders heave up inside the cracked area at each burst.");
        SpellLook = cfg.Bind("Visuals", "SpellLook", true,
            "Earth-infused spells get their own brown look (a recoloured copy of the plain spell).");
        LiveDust = cfg.Bind("Visuals", "LiveDust", true,
            "Sand puffs and pebbles fly out of each burst.");
        SelfTest = cfg.Bind("Debug", "SelfTest", true,
            "10 s after start, load the Earth effects, spawn a crack and burst out of sight and log whether everything loaded.");
        DumpSprites = cfg.Bind("Debug", "DumpSprites", true,
            "Write the brown Earth sprite copies (and their Fire sources) as PNGs to BepInEx/SpellBrigadeElements-debug.");
        TestHotkeys = cfg.Bind("Debug", "TestHotkeys", true,
            "Ctrl+E infuses one of your spells with Earth, Ctrl+Q with Air (solo or host, in a mission). Ctrl+Shift+E logs the game's element table.");
        VerboseLog = cfg.Bind("Debug", "VerboseLog", true,
            "Log the first few cracks, bursts and armor changes.");
    }

    /// <summary>
    /// Runs once per config file: burst damage values still at the old defaults move to the
    /// new defaults; values that were changed stay as they are.
    /// </summary>
    private static void MigrateBalance()
    {
        // Once the version is 1 or higher, the migration does nothing.
        if (BalanceVersion.Value >= 1) return;
        // The comparison uses a 0.0001 tolerance because a float may not hold 0.6 exactly. A
        // stored 0.6 becomes 0.3, while an edited 0.5 stays 0.5.
        if (Math.Abs(BurstDamage.Value - 0.6f) < 0.0001f) BurstDamage.Value = 0.3f;
        // Same rule for the second burst: 0.75 becomes 0.6, and any other value is left alone.
        if (Math.Abs(SecondBurstDamage.Value - 0.75f) < 0.0001f) SecondBurstDamage.Value = 0.6f;
        // The version is set last, after both damage values have been checked.
        BalanceVersion.Value = 1;
    }

    /// <summary>
    /// Each call reads every Air entry's current value into a new AirTuning. A config change is
    /// only seen by tuning objects built after it.
    /// </summary>
    public static AirTuning AirTuning() => new()
    {
        LiftSeconds = AirLiftSeconds.Value,
        LiftHeight = AirLiftHeight.Value,
        DamageTakenBonus = AirDamageTakenBonus.Value,
        ThudRadius = AirThudRadius.Value,
        ThudDamage = AirThudDamage.Value,
        RelandImmunity = AirRelandImmunity.Value,
        JuggleExtraSeconds = AirJuggleExtraSeconds.Value,
        JugglesForSlam = AirJugglesForSlam.Value,
        SlamRadius = AirSlamRadius.Value,
        SlamDamage = AirSlamDamage.Value,
        MaxAirborne = AirMaxAirborne.Value,
        LandingHitCooldown = AirLandingHitCooldown.Value,
        ThudMaxTargets = AirThudMaxTargets.Value,
        SlamMaxTargets = AirSlamMaxTargets.Value,
        ThermalHeight = AirThermalHeight.Value,
        RodStrikeDamage = AirRodStrikeDamage.Value,
        AcidRainSeconds = AirAcidRainSeconds.Value,
        HailThudFactor = AirHailThudFactor.Value,
        DropZoneThudFactor = AirDropZoneThudFactor.Value,
    };

    /// <summary>
    /// Load checks this to decide whether to register the self-test and add the Driver.
    /// </summary>
    public static bool AnyEnabled => EarthEnabled.Value || AirEnabled.Value;

    /// <summary>
    /// Earth's counterpart to AirTuning, built fresh on each call. Two names change on the way:
    /// BurstDamage becomes BurstDamageFactor and SecondBurstDamage becomes SecondBurstFactor.
    /// </summary>
    public static EarthTuning Tuning() => new()
    {
        CrackDelay = CrackDelay.Value,
        BurstRadius = BurstRadius.Value,
        BurstDamageFactor = BurstDamage.Value,
        SecondBurstDelay = SecondBurstDelay.Value,
        SecondBurstFactor = SecondBurstDamage.Value,
        PerEnemyCooldown = PerEnemyCooldown.Value,
        BurstShield = BurstShield.Value,
        BurstHitCooldown = BurstHitCooldown.Value,
        MaxPendingCracks = MaxPendingCracks.Value,
        BurstMaxTargets = BurstMaxTargets.Value,
        ShieldPerBurst = ShieldPerBurst.Value,
        MaxShield = MaxShield.Value,
        MaxShieldDouble = MaxShieldDouble.Value,
        ShieldHoldSeconds = ShieldHoldSeconds.Value,
        ShieldFadeSeconds = ShieldFadeSeconds.Value,
    };
}
