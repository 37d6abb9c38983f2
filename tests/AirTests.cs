/*
 * Each test gives the host a script of commands, one per line, and optional settings text as a
 * second argument, then checks the printed combat log. Splitting on "> status" makes statuses[n]
 * the report of the n-th status command, because statuses[0] holds what came before the first one.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>Air's lifts, the airborne bonus, landings, juggles and slams, played through the host.</summary>
public class AirTests
{
    [Fact]
    public void AnAirHitLiftsTheEnemyWhichTakesMoreDamageAndThudsOnLanding()
    {
        var output = Host.Run(
            "start Clap Fireball\nenemy a 0 0 300\nenemy b 1 0\ninfuse Clap Air\ncast Clap a 40\nwait 0.4\nstatus\n" +
            "cast Fireball a 10\nwait 0.5\nstatus\n" +
            // Past the game's freeze immunity but inside LiftCooldown: not lifted; after it: lifted.
            "wait 1.2\ncast Clap a 40\nwait 0.4\nstatus\nwait 0.5\ncast Clap a 40\nwait 0.4\nstatus\n" +
            "enemy boss 9 9 500 boss\ncast Clap boss 40\ncast Fireball boss 10\nwait 1\ncast Fireball boss 10\nstatus\n");

        var statuses = output.Split("> status");
        // Traced: a starts at 300 and the Air Clap does 40, leaving 260 and lifting it; the
        // Fireball of 10 then lands as 12 on the airborne target, giving 248, and the landing hits
        // b for 14 but not a.
        Assert.Matches(new Regex(@"enemy a hp 260 height 1\.[0-9]"), statuses[1]);
        Assert.Contains("whirlwinds 1", statuses[1]);
        Assert.Contains("a takes 12 (Normal, Fireball)", output);
        Assert.Contains("b takes 14 (Normal, Air thud)", output);
        Assert.DoesNotContain("a takes 14", output);
        Assert.Contains("enemy a hp 248 height 0", statuses[2]);
        Assert.Contains("enemy a hp 208 height 0", statuses[3]);
        Assert.Matches(new Regex(@"enemy a hp 168 height 1\.[0-9]"), statuses[4]);
        Assert.Contains("boss takes 12 (Normal, Fireball)", output);
        Assert.Contains("boss takes 10 (Normal, Fireball)", output);
        // 500 − 40 (Clap) − 12 (first Fireball, boosted while airborne) − 10 (second Fireball,
        // plain) = 438.
        Assert.Contains("enemy boss hp 438 height 0", statuses[5]);
    }

    [Fact]
    public void AirPlusAirJugglesAndTheThirdHitSlamsEveryoneAroundIncludingTheTarget()
    {
        var output = Host.Run(
            "start Clap\nenemy a 0 0 300\nenemy b 1 0\nenemy c 3 0\nenemy d 5 0\ninfuse Clap Air\ninfuse Clap Air\n" +
            "cast Clap a 40\nwait 0.1\ncast Clap a 40\nwait 0.2\ncast Clap a 40\nwait 0.2\ncast Clap a 40\nwait 0.5\nstatus\n");

        Assert.Contains("Clap is now Air + Air", output);
        // The second hit, 0.1 s after the lift, is inside the juggle gap; the third juggles, the fourth slams: 48 × 1.5.
        Assert.Contains("a takes 72 (Normal, Air slam)", output);
        Assert.Contains("b takes 72 (Normal, Air slam)", output);
        Assert.Contains("c takes 72 (Normal, Air slam)", output);
        // The slam reaches c, 3 units from a, but not d at 5.
        Assert.DoesNotContain("d takes", output);
        Assert.DoesNotContain("Air thud", output);
    }

    [Fact]
    public void LandingsHitAtMostThudMaxTargetsNearestFirst()
    {
        var output = Host.Run(
            "start Clap\nenemy a 0 0\nenemy b 0.5 0\nenemy c 1 0\nenemy d 1.5 0\ninfuse Clap Air\ncast Clap a 40\nwait 1\n",
            "[Air]\nThudMaxTargets = 2\n");
        // b and c, at 0.5 and 1 from a, are the two nearest, so d at 1.5 falls past the cap of
        // two.
        Assert.Contains("b takes 14 (Normal, Air thud)", output);
        Assert.Contains("c takes 14 (Normal, Air thud)", output);
        Assert.DoesNotContain("d takes", output);
    }
}
