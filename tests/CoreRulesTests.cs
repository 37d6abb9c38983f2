/*
 * Exercises the rule types directly, without the host: the crack schedule, the stone shield,
 * flights, the new element ids, the card texts, the palettes and ElementScale. Each test passes
 * times in seconds as plain arguments and checks return values, so the rules can be stepped
 * through moment by moment. The tuning objects are passed on every call, so one schedule or flight
 * set can be checked under different limits. ElementScale is static, so its test resets it at both
 * ends.
 */
using System;
using System.Linq;
using SpellBrigadeElements;
using SpellBrigadeElements.Core;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>The rules under the jobs: cracks, the shield, flights, element combining and the texts.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// Default Earth tuning shared by the Earth tests; the cases that need another limit build
    /// their own EarthTuning inline.
    /// </summary>
    private static readonly EarthTuning Earth = new();

    [Fact]
    public void CrackScheduleRefusesATargetThatHasACrackIsCoolingDownOrShieldedAndPastTheCap()
    {
        var s = new CrackSchedule<string>();
        // A 40 hit on target 1 at time 0 is accepted; the retry at 0.2 is refused because that
        // crack is still waiting to burst.
        Assert.NotNull(s.TryAdd(1, 0, 0, 40, false, 0f, Earth, "a"));
        Assert.Null(s.TryAdd(1, 0, 0, 40, false, 0.2f, Earth, "again"));

        // Burst at 1.0, then the per-enemy cooldown (0.5) has passed but a burst hit shields it for 1.5 s.
        Assert.Single(s.Due(1.0f, Earth));
        s.Shield(1, 1.0f, Earth);
        // The shield from 1.0 lasts until 2.5, so a crack at 2.0 is refused and one at 2.6 goes
        // through.
        Assert.Null(s.TryAdd(1, 0, 0, 40, false, 2.0f, Earth, "shielded"));
        Assert.NotNull(s.TryAdd(1, 0, 0, 40, false, 2.6f, Earth, "after the shield"));

        // Within PerEnemyCooldown of its last crack.
        var c = new CrackSchedule<string>();
        c.TryAdd(2, 0, 0, 10, false, 0f, Earth, "x");
        c.Due(1f, Earth);
        // This crack already burst at 1, so only the cooldown can refuse the new one: 0.3 s after
        // the crack at 0 is inside the 0.5 s cooldown.
        Assert.Null(c.TryAdd(2, 0, 0, 10, false, 0.3f, new EarthTuning { CrackDelay = 0.1f }, "cooling"));

        var capped = new CrackSchedule<int>();
        var two = new EarthTuning { MaxPendingCracks = 2 };
        // With MaxPendingCracks 2, two different targets fill the schedule, and a third is refused
        // although none of them is cooling down.
        Assert.NotNull(capped.TryAdd(10, 0, 0, 1, false, 0f, two, 0));
        Assert.NotNull(capped.TryAdd(11, 0, 0, 1, false, 0f, two, 0));
        Assert.Null(capped.TryAdd(12, 0, 0, 1, false, 0f, two, 0));
    }

    [Fact]
    public void CrackScheduleHandsOutBurstsInDueOrderAndADoubleBurstsTwice()
    {
        var s = new CrackSchedule<string>();
        s.TryAdd(1, 0, 0, 40, true, 0.3f, Earth, "double");
        s.TryAdd(2, 0, 0, 10, false, 0.1f, Earth, "single");
        // The double is added at 0.3 and the single at 0.1; neither is due at 1.0, and both are
        // due by 1.35.
        Assert.Empty(s.Due(1.0f, Earth));

        var first = s.Due(1.35f, Earth);
        // Bursts come out in due order, so the single that was added earlier comes first even
        // though it was added second.
        Assert.Equal(new[] { "single", "double" }, first.Select(b => b.Crack.Payload));
        // From a 40 hit, the double's first burst deals 12 under the default tuning; Index 0 marks
        // it as the first of its two bursts.
        Assert.Equal(12f, first[1].Damage, 3);
        Assert.Equal(0, first[1].Index);
        // The single is gone, and the double stays scheduled for its second burst.
        Assert.Equal(1, s.Count);

        // The second burst comes SecondBurstDelay later at SecondBurstFactor of the first: 12 × 0.6.
        Assert.Empty(s.Due(1.7f, Earth));
        var second = Assert.Single(s.Due(1.8f, Earth));
        Assert.Equal(1, second.Index);
        Assert.Equal(7.2f, second.Damage, 3);
        // After its second burst, the double is removed too.
        Assert.Equal(0, s.Count);
    }

    [Fact]
    public void CrackScheduleAllowsOneBurstHitPerCooldownUnlessTheCapIsOff()
    {
        var s = new CrackSchedule<int>();
        // Burst hits are counted per enemy: a second hit 0.3 s after the first is refused, and one
        // 0.5 s after it goes through.
        Assert.True(s.TryBurstHit(5, 1f, Earth));
        Assert.False(s.TryBurstHit(5, 1.3f, Earth));
        Assert.True(s.TryBurstHit(5, 1.5f, Earth));
        var off = new EarthTuning { BurstHitCooldown = 0f };
        // A zero BurstHitCooldown turns the limit off, so enemy 6 takes two hits at the same
        // moment.
        Assert.True(s.TryBurstHit(6, 2f, off));
        Assert.True(s.TryBurstHit(6, 2f, off));
    }

    [Fact]
    public void StoneShieldCapsHoldsFadesAndAbsorbs()
    {
        var shield = new StoneShield();
        // Six adds of 40 would make 240; the cap given with each add holds it at 200.
        for (int i = 0; i < 6; i++) shield.Add(0f, 40f, 200f);
        Assert.Equal(200f, shield.Value);
        Assert.Equal(200f, shield.Cap);
        // A double's burst fills it to 320; a single's burst after it does not lower it.
        shield.Add(0f, 200f, 320f);
        shield.Add(0f, 40f, 200f);
        Assert.Equal(320f, shield.Value);

        // Absorb returns what the shield could not take: 340 against 320 lets 20 through, and the
        // shield is emptied.
        Assert.Equal(20f, shield.Absorb(340f));
        Assert.Equal(0f, shield.Value);

        shield.Add(10f, 40f, 200f);
        // A 30 hit against 40 is fully absorbed, so it returns 0 and leaves 10.
        Assert.Equal(0f, shield.Absorb(30f));
        Assert.Equal(10f, shield.Value);
        shield.Add(10f, 30f, 200f);
        // The last add was at 10, and 5 s of holding run to 15, so at 14.9 the full 40 stays.
        shield.Tick(14.9f, 5f, 1.5f);
        Assert.Equal(40f, shield.Value);
        // At 15.75, half of the 1.5 s fade has passed and 40 has fallen to 20; by 16.5 the shield
        // is empty.
        shield.Tick(15.75f, 5f, 1.5f);
        Assert.Equal(20f, shield.Value, 3);
        shield.Tick(16.6f, 5f, 1.5f);
        Assert.Equal(0f, shield.Value);
        // An empty shield passes the whole hit back.
        Assert.Equal(5f, shield.Absorb(5f));
    }

    /// <summary>
    /// Default Air tuning shared by the Air tests.
    /// </summary>
    private static readonly AirTuning Air = new();

    [Fact]
    public void AirborneJugglesOnlyPastTheGapAndSlamsOnTheCountedHit()
    {
        var air = new Airborne<string>();
        // The fifth argument marks a double Air hit, and only those juggle. The first hit at 0
        // lifts enemy 1; a hit at 0.1 falls inside the gap and is ignored.
        Assert.Equal(LiftResult.Lifted, air.Hit(1, 0, 0, 40, true, true, false, 0f, Air, "a"));
        // The null! only satisfies the payload's nullable annotation; none of these hits' payloads
        // is checked.
        Assert.Equal(LiftResult.Ignored, air.Hit(1, 0, 0, 40, true, true, false, 0.1f, Air, null!));
        // A single Air hit never juggles.
        Assert.Equal(LiftResult.Ignored, air.Hit(1, 0, 0, 40, false, true, false, 0.2f, Air, null!));
        // At 0.3 s after the lift, past the gap, a double hit juggles; the next one at 0.5 is the
        // counted hit that becomes a slam.
        Assert.Equal(LiftResult.Juggled, air.Hit(1, 0, 0, 40, true, true, false, 0.3f, Air, null!));
        Assert.Equal(LiftResult.Slam, air.Hit(1, 0, 0, 40, true, true, false, 0.5f, Air, null!));
        // The slam's landing is due SlamFallSeconds after the slamming hit, and it carries 60 from
        // the 40 hits and the slam radius.
        var landing = Assert.Single(air.Due(0.5f + Air.SlamFallSeconds, Air));
        Assert.True(landing.Slam);
        Assert.Equal(60f, landing.Damage);
        Assert.Equal(Air.SlamRadius, landing.Radius);
    }

    [Fact]
    public void AirborneCapsTheFlightsBuffetsWhatCantLiftAndScalesPartialHits()
    {
        var air = new Airborne<int>();
        var one = new AirTuning { MaxAirborne = 1 };
        // With MaxAirborne 1, the first enemy lifts and a second one at the same moment is ignored
        // while the first is up.
        Assert.Equal(LiftResult.Lifted, air.Hit(1, 0, 0, 10, false, true, false, 0f, one, 0));
        Assert.Equal(LiftResult.Ignored, air.Hit(2, 0, 0, 10, false, true, false, 0f, one, 0));

        // The sixth argument false marks an enemy that can't be lifted: it is buffeted instead,
        // keeps its bonus window until between 0.79 and 0.81 s, and never counts as airborne.
        Assert.Equal(LiftResult.Buffeted, air.Hit(3, 0, 0, 10, false, false, false, 0f, Air, 0));
        Assert.True(air.TakesBonus(3, 0.79f));
        Assert.False(air.TakesBonus(3, 0.81f));
        Assert.False(air.IsAirborne(3));

        var half = new Airborne<int>();
        // Scale 0.5 with noLanding gives a flight that peaks at 0.8 and lands at 0.4, with a
        // landing that deals nothing.
        Assert.Equal(LiftResult.Lifted, half.Hit(4, 0, 0, 40, false, true, false, 0f, Air, 0, 0.5f, noLanding: true));
        var s = half.All.Single();
        Assert.Equal(0.8f, s.Peak, 3);
        Assert.Equal(0.4f, s.LandAt, 3);
        Assert.Equal(0f, s.LandingDamage);
        // Scale 0 lifts nothing.
        Assert.Equal(LiftResult.Ignored, half.Hit(5, 0, 0, 40, false, true, false, 0f, Air, 0, 0f));
    }

    [Fact]
    public void NewElementsCombineNameAndClassifyTheNewIds()
    {
        // Ids as the table dumps name them: 101 Earth, 103 Air, 102 and 104 their doubles, 105
        // Magma, 115 Earth + Air. No element plus Earth is Earth, and Earth twice is its double.
        Assert.Equal(101, NewElements.Combine(0, 101));
        Assert.Equal(102, NewElements.Combine(101, 101));
        Assert.Equal(104, NewElements.Combine(103, 103));
        // Order doesn't matter: the game's Fire (1) with Earth is Magma either way round.
        Assert.Equal(105, NewElements.Combine(1, 101));
        Assert.Equal(105, NewElements.Combine(101, 1));
        Assert.Equal(115, NewElements.Combine(103, 101));
        // A double takes no further element.
        Assert.Null(NewElements.Combine(102, 1));

        Assert.True(NewElements.IsPair(105) && NewElements.IsPair(115) && !NewElements.IsPair(104));
        Assert.True(NewElements.IsDouble(102) && NewElements.IsDouble(104) && !NewElements.IsDouble(2));
        Assert.True(NewElements.IsVanillaSingle(10) && !NewElements.IsVanillaSingle(11));
        // PairOf pairs a new single with a game single; a double, or a game id that gives no pair,
        // returns null.
        Assert.Equal(109, NewElements.PairOf(101, 15));
        Assert.Equal(112, NewElements.PairOf(103, 6));
        Assert.Null(NewElements.PairOf(102, 1));
        Assert.Null(NewElements.PairOf(101, 2));

        Assert.Equal("Magma", NewElements.PairName(105));
        // 106 has no pair name, so DisplayName falls back to the two element names joined by a
        // plus.
        Assert.Null(NewElements.PairName(106));
        Assert.Equal("Earth + Lightning", NewElements.DisplayName(106));
        Assert.Equal("Earth + Air", NewElements.DisplayName(115));
        Assert.Equal("Air + Air", NewElements.DisplayName(104));
        Assert.Equal("Drop Zone", PairTexts.Title(114));
    }

    [Fact]
    public void CardTextsNameTheElementsInBoldAndTheirColour()
    {
        Assert.Equal("Infuse this Spell with <b><color=#B07A3D>Earth</color></b>.", CardTexts.First("Earth", "B07A3D"));
        // An empty colour leaves the first element bold but uncoloured; the colour can be given
        // with or without its leading #.
        Assert.Equal("Infuse this <b>Fire</b> Spell with more <b><color=#9EBF8A>Air</color></b> to make <b><color=#123456>X</color></b>.",
            CardTexts.Second("Fire", "", "Air", "#9EBF8A", "X", "123456", true));
    }

    [Fact]
    public void PalettesGiveColoursTheirOwnTestsAcceptAndTheTintKeepsBrightness()
    {
        // A fixed seed makes the 200 samples the same on every run; red goes up to 3 so that
        // over-bright inputs are included.
        var rnd = new Random(3);
        for (int i = 0; i < 200; i++)
        {
            float r = (float)rnd.NextDouble() * 3f, g = (float)rnd.NextDouble(), b = (float)rnd.NextDouble();
            var (er, eg, eb) = ElementPalette.Earth(r, g, b);
            var (ar, ag, ab) = ElementPalette.Air(r, g, b);
            Assert.True(ElementPalette.IsEarth(er, eg, eb));
            Assert.True(ElementPalette.IsAir(ar, ag, ab));
            // An Air-mapped colour must never pass as Earth, which keeps the two looks apart.
            Assert.False(ElementPalette.IsEarth(ar, ag, ab));
        }
        // A raw yellow is not Earth and plain white is not Air, so neither test accepts
        // everything.
        Assert.False(ElementPalette.IsEarth(1f, 0.85f, 0.1f));
        Assert.False(ElementPalette.IsAir(1f, 1f, 1f));

        // Black stays black. Mid grey 140 tints to brown with red above green above blue, and
        // white comes out brighter than grey, so brightness survives the tint.
        Assert.Equal(((byte)0, (byte)0, (byte)0), EarthTint.Apply(0, 0, 0));
        var (tr, tg, tb) = EarthTint.Apply(140, 140, 140);
        Assert.InRange(tr, 170, 180);
        Assert.InRange(tg, 118, 126);
        Assert.InRange(tb, 58, 64);
        Assert.True(EarthTint.Apply(255, 255, 255).r > tr);
    }

    [Fact]
    public void MissingTextNamesOnlyKeysThatEndInANewElementsId()
    {
        // A key ending in a new id gets its display or pair name, and a trailing slash is allowed.
        // A game id like 10, text after the id, other keys and null all give null.
        Assert.Equal("Earth + Earth", MissingText.For("Element_102"));
        Assert.Equal("Hailstone", MissingText.For("element/113/"));
        Assert.Null(MissingText.For("Element_10"));
        Assert.Null(MissingText.For("Element_101name"));
        Assert.Null(MissingText.For("Menu_Title"));
        Assert.Null(MissingText.For(null));
    }

    [Fact]
    public void ElementScaleClampsTakesNaNAsFullAndUnwindsNestedScopesOnce()
    {
        // ElementScale is static and shared by every test, so it is reset before and after.
        ElementScale.Reset();
        // Set clamps to 0..1 and takes NaN as full strength.
        ElementScale.Set(1.4f, false);
        Assert.Equal(1f, ElementScale.Strength);
        ElementScale.Set(float.NaN, true);
        Assert.Equal(1f, ElementScale.Strength);
        ElementScale.Set(-0.2f, false);
        Assert.Equal(0f, ElementScale.Strength);

        ElementScale.Set(0.9f, false);
        // Scopes nest: each Dispose restores the strength and the no-landing flag from when that
        // scope was opened.
        var outer = ElementScale.Scope(0.5f, true);
        var inner = ElementScale.Scope(0.2f, false);
        Assert.Equal(0.2f, ElementScale.Strength);
        inner.Dispose();
        Assert.Equal(0.5f, ElementScale.Strength);
        Assert.True(ElementScale.NoLanding);
        // A second Dispose of the same scope does nothing, so the 0.7 set in between stays.
        ElementScale.Set(0.7f, false);
        inner.Dispose();
        Assert.Equal(0.7f, ElementScale.Strength);
        // The outer scope still restores the 0.9 it saw when it opened, dropping the later Set.
        outer.Dispose();
        Assert.Equal(0.9f, ElementScale.Strength);
        ElementScale.Reset();
        Assert.Equal(1f, ElementScale.Strength);
        Assert.False(ElementScale.NoLanding);
    }
}
