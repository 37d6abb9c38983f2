/*
 * Checks, through the host's script, the co-op guard that keeps Earth and Air off until every
 * player has the plugin. It also covers the test hotkeys, the self-test, the test kit and the
 * calls other plugins make. Co-op is driven with coop, msg and wait commands. Some tests split the
 * log at a command so they can check what was printed before and after it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>The co-op guard, the test hotkeys, the self-test, the test kit and the calls other plugins make, through the host.</summary>
public class SessionAndToolsTests
{
    [Fact]
    public void TheHostKeepsEarthAndAirOffUntilEveryPlayerSaysHello()
    {
        // Host with players 1 and 2: each hello gets an answer, and the last field turns from 0 to
        // 1 only once every player has said hello.
        var output = Host.Run(
            "start Clap\ncoop host 1 2\nwait 1.2\nshop Clap\nmsg 1 E1;H\nwait 1.1\nmsg 2 E1;H\nwait 1.1\nshop Clap\ncoop leave\nwait 0.1\nstatus\n");
        // parts[0] is everything before player 2's hello, and parts[1] everything after it.
        var parts = output.Split("> msg 2 E1;H");

        Assert.Contains("Co-op (host): player(s) 1, 2 don't have Elements; Earth and Air are off.", parts[0]);
        Assert.DoesNotContain(": Earth | ", parts[0]);
        Assert.Contains("Co-op: player 1 has Elements.", parts[0]);
        Assert.Contains("send SpellBrigadeElements.Hello to 1: E1;A;0", parts[0]);
        Assert.DoesNotContain("Earth and Air are on", parts[0]);
        Assert.Contains("send SpellBrigadeElements.Hello to 2: E1;A;1", parts[1]);
        Assert.Contains("Co-op (host): everyone has Elements; Earth and Air are on.", parts[1]);
        Assert.Contains(": Earth | ", parts[1]);
    }

    [Fact]
    public void AClientSaysHelloAndFollowsOnlyItsHostsAnswers()
    {
        // A client sends its hellos to player 0, the host. An answer from another player, or one
        // with a different first field, changes nothing. An answer ending in 1 turns Earth and Air
        // on and one ending in 0 turns them off; leaving the session turns them back on.
        var output = Host.Run(
            "start Clap\ncoop client 1\nwait 3.1\nmsg 0 E1;A;0\nwait 0.1\nshop Clap\nmsg 2 E1;A;1\nmsg 0 E2;A;1\nwait 0.1\nshop Clap\nmsg 0 E1;A;1\nwait 0.1\nshop Clap\n" +
            "msg 0 E1;A;0\nwait 0.1\ncoop leave\nwait 0.1\nshop Clap\n");
        // shops[0] holds the log before the first shop, and each later part holds one shop and
        // what follows it.
        var shops = output.Split("> shop Clap");

        // The client says hello twice in the 3.1 s before any answer comes.
        Assert.Equal(2, Regex.Matches(shops[0], "send SpellBrigadeElements.Hello to 0: E1;H").Count);
        Assert.Contains("Co-op (client): the host says not everyone has Elements; Earth and Air are off.", shops[0]);
        Assert.DoesNotContain(": Earth | ", shops[1]);
        Assert.DoesNotContain(": Earth | ", shops[2]);
        Assert.Contains(": Earth | ", shops[3]);
        Assert.Contains(": Earth | ", shops[4]);
    }

    [Fact]
    public void TheTestHotkeysInfuseSwitchAndDump()
    {
        // ctrl+e before a mission is refused; after that, Clap goes Earth, Air, Earth. Once Clap
        // is Earth + Earth, ctrl+q finds no spell for Air. ctrl+shift+e prints the element table,
        // and ctrl+shift+f prints the effects dump.
        var output = Host.Run("key ctrl+e\nstart Clap\nkey ctrl+e\nkey ctrl+q\nkey ctrl+e\ninfuse Clap Earth\nkey ctrl+q\nkey ctrl+shift+e\nkey ctrl+shift+f\n");

        Assert.Contains("Ctrl+E: only works in a mission, a moment after it starts.", output);
        Assert.Contains("Ctrl+E: infused Clap with Earth; it is now Earth.", output);
        Assert.Contains("Ctrl+Q: infused Clap with Air; it is now Air.", output);
        Assert.Contains("Ctrl+E: infused Clap with Earth; it is now Earth.", output);
        Assert.Contains("Ctrl+Q: no spell can take Air (it needs a spell with no element, or with Air).", output);
        Assert.Contains("  [Earth (101), Air (103)] = Earth + Air (115)", output);
        Assert.Matches(new Regex(@"Effects dump: \d+ effect roots, \d+ look stone-like\."), output);

        // With TestHotkeys off, the keys print nothing.
        var off = Host.Run("start Clap\nkey ctrl+e\n", "[Debug]\nTestHotkeys = false\n");
        Assert.DoesNotContain("Ctrl+E", off);
    }

    [Fact]
    public void TheSelfTestPassesAndWithoutUnityEffectsEarthDrawsItsDecals()
    {
        // The self-test runs during the wait after the mission starts; the Earth cast then spawns
        // a crack and spikes from the effect bundle, and no decal.
        var output = Host.Run("start Clap\nwait 12\nenemy a 0 0\ninfuse Clap Earth\ncast Clap a 40\nwait 0.5\nstatus\n");
        Assert.Contains("Self-test: start.", output);
        Assert.Contains("Self-test: PASSED, the new Earth effects load and spawn, and Earth spells get their brown look.", output);
        Assert.Matches(new Regex(@"effects cracks 1 bursts 0 spikes [1-9] boulders 0 decals 0"), output);

        // Without Unity effects the self-test fails, and Earth draws a decal instead.
        var off = Host.Run("start Clap\nwait 11\nenemy a 0 0\ninfuse Clap Earth\ncast Clap a 40\nwait 0.5\nstatus\n", "[Visuals]\nUnityEffects = false\n");
        Assert.Contains("Self-test: FAILED, the Unity effect bundle did not load", off);
        Assert.Contains("effects cracks 0 bursts 0 spikes 0 boulders 0 decals 1", off);
    }

    [Fact]
    public void TheTestKitRunsTheFiveElementsStepsAndEveryCheckPasses()
    {
        // The enemies get very high hp so that autocast can run the kit without killing them.
        var output = Host.Run("start Clap Fireball Gust Bell\nenemy a 2 0 100000\nenemy b 3 0 100000\nenemy c 4 1 100000\nautocast on\nkit\n");
        // Each of the kit's five Elements steps must report done.
        foreach (var order in new[] { 698, 700, 710, 720, 730 })
            Assert.Contains($"[kit] step {order} Elements: done", output);
        Assert.Contains("PASS all 15 Earth/Air names translated", output);
        Assert.Contains("PASS the brown shield bar is showing", output);
        // Between 10 and 19 checks, with none failed.
        Assert.Matches(new Regex(@"run over: 1\d check\(s\), 0 failed"), output);
    }

    [Fact]
    public void OtherPluginsShowEarthAndAirAndScaleTheNextSpell()
    {
        // ShowEarth and ShowEarthAt make cracks that burst within 1.1 s, and ShowAir lifts a to
        // 0.8 without damage. zz is not an enemy, so ShowAir refuses it.
        var output = Host.Run(
            "start Clap\nenemy a 0 0\nenemy b 1 0\napi earth a 2\napi earth-at 3 0 2\nwait 1.1\nstatus\napi air a 0.5\nwait 0.2\nstatus\nwait 1\n" +
            "api air zz 1\napi scope 0.5 true\ninfuse Clap Air\ncast Clap b 40\nwait 0.2\nstatus\nwait 1\napi end\napi reset\n");
        Assert.Contains("ShowEarth(a, 2): true", output);
        Assert.Contains("ShowEarthAt((3, 0), 2): true", output);
        Assert.Contains("effects cracks 2 bursts 2", output);
        Assert.Contains("ShowAir(a, 0.5): true", output);
        Assert.Contains("enemy a hp 100 height 0.8", output);
        Assert.Contains("ShowAir(zz, 1): false", output);
        // Under a 0.5 scope with no landing, the Air cast still does its 40 to b but lifts it only
        // to 0.8, and no landing damage or thud follows.
        Assert.Contains("enemy b hp 60 height 0.8", output);
        Assert.DoesNotContain("takes 0", output);
        Assert.DoesNotContain("Air thud", output);
        // api end closes the scope, and api reset leaves full strength with landing on.
        Assert.Contains("ElementScale: strength 1, no landing false", output);

        // At most 40 show-only cracks wait at once.
        var many = Host.Run("start Clap\n" + string.Concat(System.Linq.Enumerable.Repeat("api earth-at 0 0 1\n", 41)));
        Assert.Equal(40, Regex.Matches(many, @"ShowEarthAt\(\(0, 0\), 1\): true").Count);
        Assert.Contains("ShowEarthAt((0, 0), 1): false", many);

        // With Earth off in the config, ShowEarth refuses while ShowAir still works.
        var off = Host.Run("start Clap\nenemy a 0 0\napi earth a 2\napi air a 1\n", "[General]\nEarth = false\n");
        Assert.Contains("ShowEarth(a, 2): false", off);
        Assert.Contains("ShowAir(a, 1): true", off);
    }
}
