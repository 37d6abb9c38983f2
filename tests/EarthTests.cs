/*
 * Plays Earth through Host.Run, which takes a script of commands and an optional config text and
 * returns the printed log. The tests check that log for cracks and bursts on enemies, the double's
 * second burst, the target cap, and the Stoneskin shield the bursts fill. The shared Crack script
 * hits a at 0, places b 1 away and c 5 away, and lets the burst go off before printing status.
 */
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>Earth's cracks, bursts and the Stoneskin shield, played through the host.</summary>
public class EarthTests
{
    /// <summary>
    /// a is hit again at 0.7 while its crack still waits; 0.4 s more brings the burst, then status
    /// prints the player's shield.
    /// </summary>
    private const string Crack = "start Clap\nenemy a 0 0 200\nenemy b 1 0\nenemy c 5 0\ninfuse Clap Earth\ncast Clap a 40\nwait 0.7\ncast Clap a 40\nwait 0.4\nstatus\n";

    [Fact]
    public void AnEarthHitCracksTheGroundAndTheBurstHitsTheEnemiesAroundIt()
    {
        var output = Host.Run(Crack);

        Assert.Contains("a takes 40 (Earth, Clap)", output);
        Assert.Contains("Earth: crack on 'a' from a 40 hit", output);
        // A 40 hit gives 12-damage bursts; b, 1 away, is caught and c, 5 away, is not.
        Assert.Contains("a takes 12 (Normal, Earth burst)", output);
        Assert.Contains("b takes 12 (Normal, Earth burst)", output);
        Assert.DoesNotContain("c takes", output);
        Assert.Contains("Earth: burst 1 for 12 hit 2 enemy(ies)", output);
        // The second hit, on an enemy that already has a crack, makes none.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "crack on 'a'"));
    }

    [Fact]
    public void EarthPlusEarthBurstsTwiceTheSecondAtSixTenths()
    {
        var output = Host.Run("start Clap\nenemy a 0 0\ninfuse Clap Earth\ninfuse Clap Earth\ncast Clap a 40\nwait 1.1\nstatus\nwait 0.5\n");
        Assert.Contains("Clap is now Earth + Earth", output);
        Assert.Contains("a takes 12 (Normal, Earth burst)", output);
        Assert.Contains("a takes 7.2 (Normal, Earth burst)", output);
    }

    [Fact]
    public void ABurstHitsAtMostBurstMaxTargetsNearestFirst()
    {
        // far is listed first, but with BurstMaxTargets 2 only the two nearest, a and near, are
        // hit.
        var output = Host.Run("start Clap\nenemy far 1.5 0\nenemy a 0 0\nenemy near 0.5 0\ninfuse Clap Earth\ncast Clap a 40\nwait 1.1\n",
            "[Earth]\nBurstMaxTargets = 2\n");
        Assert.Contains("a takes 12 (Normal, Earth burst)", output);
        Assert.Contains("near takes 12 (Normal, Earth burst)", output);
        Assert.DoesNotContain("far takes", output);
    }

    [Fact]
    public void BurstsFillTheLocalShieldWhichTakesHitsFirstThenCrumbles()
    {
        // The shield takes the hurt first: 40 drops to 10 and hp stays 100. It still holds 3 s
        // later, and 4 s after that it has crumbled and the bar is hidden.
        var output = Host.Run(Crack + "hurt 30\nwait 3\nstatus\nwait 4\nstatus\n");

        Assert.Contains("player hp 100 shield 40/200 bar shown", output);
        Assert.Contains("player hp 100 shield 10/200 bar shown", output);
        Assert.Contains("player hp 100 shield 0/200 bar hidden", output);
    }

    [Fact]
    public void WithTheBarOffTheShieldStillHoldsButNoBarShows()
    {
        // The setting only hides the bar; the shield value is kept.
        var output = Host.Run(Crack, "[Visuals]\nStoneskinBar = false\n");
        Assert.Contains("player hp 100 shield 40/200 bar hidden", output);
    }
}
