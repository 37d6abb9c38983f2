using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>Earth and Air with the game's elements and with each other, played through the host.</summary>
public class PairTests
{
    [Fact]
    public void TheEarthPairsAddTheirTwistsToTheBurst()
    {
        var output = Host.Run(
            "start Fireball Clap Gust Bell Orb\n" +
            "infuse Fireball Fire\ninfuse Fireball Earth\ninfuse Clap Lightning\ninfuse Clap Earth\ninfuse Gust Acid\ninfuse Gust Earth\n" +
            "infuse Bell Ice\ninfuse Bell Earth\ninfuse Orb Dark\ninfuse Orb Earth\n" +
            // Magma: the 7 burn ticks of 5 left (its own and the hit's, less one burnt) × 0.5 = +17.5 on the 6 burst.
            "enemy a 0 0 300\nburn a 4 5\ncast Fireball a 20\nwait 1.05\n" +
            // Earth + Lightning: h2 and h3 get fault cracks for half the hit; h4 is beyond FaultRadius.
            "enemy h 120 0 300\nenemy h2 120 3 300\nenemy h3 117 0 300\nenemy h4 125 0 300\ncast Clap h 20\nwait 1.05\n" +
            // Sinkhole: the mud puts the game's acid on d, so the next hit does 25% more.
            "enemy d 20 0 300\ncast Gust d 20\nwait 1.5\ncast Fireball d 10\n" +
            // Shatter: frozen e takes the burst twice over and thaws; chilled e2 one and a half times.
            "enemy e 40 0 300\nenemy e2 60 0 300\nfreeze e 5\nchill e2\ncast Bell e 20\ncast Bell e2 20\nwait 1.05\n" +
            // Earth + Dark: the burst spares corrupted f and lands on g as Earth.
            "enemy f 80 0 300\nenemy g 80 1 300\ncorrupt f\ncast Orb g 20\nwait 1.05\n");

        Assert.Contains("Magma: burst cashed in 7 burn tick(s) of 5 = +17.5 damage and put the fire out.", output);
        Assert.Contains("a takes 23.5 (Normal, Earth burst)", output);
        Assert.Contains("h2 takes 3 (Normal, Earth burst)", output);
        Assert.Contains("h3 takes 3 (Normal, Earth burst)", output);
        Assert.DoesNotContain("h4 takes", output);
        Assert.Contains("Sinkhole: acid mud", output);
        Assert.Contains("d takes 12.5 (Magma, Fireball)", output);
        Assert.Contains("Shatter: frozen enemy, burst x2, freeze broken.", output);
        Assert.Contains("e takes 12 (Normal, Earth burst)", output);
        Assert.Contains("e2 takes 9 (Normal, Earth burst)", output);
        Assert.Contains("g takes 6 (Earth, Earth burst)", output);
        Assert.DoesNotContain("f takes", output);
    }

    [Fact]
    public void TheAirPairsTwistTheLiftAndTheLanding()
    {
        var output = Host.Run(
            "start Fireball Clap Gust Bell Orb Beam\n" +
            "infuse Fireball Fire\ninfuse Fireball Air\ninfuse Clap Lightning\ninfuse Clap Air\ninfuse Gust Acid\ninfuse Gust Air\n" +
            "infuse Bell Ice\ninfuse Bell Air\ninfuse Orb Dark\ninfuse Orb Air\ninfuse Beam Earth\ninfuse Beam Air\n" +
            // Thermal: burning a flies twice as high and its landing wears Fire.
            "enemy a 0 0 300\nenemy a2 1 0 300\nburn a 6 1\ncast Fireball a 20\nwait 0.5\nstatus\nwait 1.5\n" +
            // Lightning Rod: the second hit while b is up strikes again at 0.6 of it, once per flight.
            "enemy b 20 0 300\ncast Clap b 20\nwait 0.2\ncast Clap b 20\nwait 0.2\ncast Clap b 20\nwait 1\n" +
            // Acid Rain: the landing leaves acid, so c2 takes 25% more from the next hit.
            "enemy c 40 0 300\nenemy c2 41 0 300\ncast Gust c 20\nwait 1\ncast Fireball c2 10\n" +
            // Hailstone: chilled e lands half as hard again, wearing Ice.
            "enemy e 60 0 300\nenemy e2 61 0 300\nchill e\ncast Bell e 20\nwait 1.5\n" +
            // Drop Zone: corrupted d lands twice as hard, and corrupted d3 is spared.
            "enemy d 80 0 300\nenemy d2 81 0 300\nenemy d3 80.5 0.5 300\ncorrupt d\ncorrupt d3\ncast Orb d 20\nwait 1.5\n" +
            // Earth + Air: a crack and a lift.
            "enemy f 100 0 300\ncast Beam f 20\nwait 0.4\nstatus\n");

        Assert.Matches(new System.Text.RegularExpressions.Regex(@"enemy a hp 280 height 3\.[0-9]"), output);
        Assert.Contains("a2 takes 7 (Fire, Air thud)", output);
        Assert.Contains("Lightning Rod: double strike for 14.4 on an airborne enemy.", output);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Lightning Rod: double strike"));
        Assert.Contains("Acid Rain: acid puddle where the enemy landed.", output);
        Assert.Contains("c2 takes 12.5 (Thermal, Fireball)", output);
        Assert.Contains("e2 takes 10.5 (Ice, Air thud)", output);
        Assert.Contains("d2 takes 14 (Normal, Air thud)", output);
        Assert.DoesNotContain("d3 takes", output);
        Assert.Contains("Earth: crack on 'f'", output);
        Assert.Matches(new System.Text.RegularExpressions.Regex(@"enemy f hp 280 height 1\.[0-9]"), output);
    }

    [Fact]
    public void AFreezeFlagPastItsEndTimeCountsAsChilledForShatter()
    {
        // Air holds the lifted enemy with a freeze stack of its own, but the freeze's end time has passed.
        var output = Host.Run(
            "start Clap Bell\ninfuse Clap Air\ninfuse Bell Ice\ninfuse Bell Earth\nenemy x 0 0 300\ncast Clap x 20\ncast Bell x 20\nwait 1.05\n",
            "[Air]\nLiftSeconds = 3\n");
        Assert.Contains("Shatter: chilled enemy, burst x1.5.", output);
        Assert.DoesNotContain("Shatter: frozen", output);
    }
}
