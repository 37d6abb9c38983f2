/*
 * Drives the plugin through the Host harness: each test makes a game, runs a command script with
 * an optional starting config text, then checks the printed output and the config file the run
 * wrote back. The tests cover a normal start with every patch on, the one-time balance migration
 * of an older Earth section, and a config that turns both elements off.
 */
using System.IO;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>The plugin's start through the host's loader, and its config file.</summary>
public class StartAndConfigTests
{
    [Fact]
    public void TheHostLoadsThePluginWhichPatchesRegistersAndWritesItsConfig()
    {
        // The game is kept so the test can read back the config file that this run wrote.
        var game = Host.NewGame();
        var output = Host.Run("start Clap\nwait 1\nstatus\n", game: game);

        Assert.Contains("Patches: 37 on (effects, air-bonus, combine,", output);
        Assert.DoesNotContain(" off (", output);
        Assert.Contains("Registry: new elements added to the game's element table", output);
        Assert.Contains("player hp 100 shield 0/0 bar hidden", output);
        var config = File.ReadAllText(Host.ConfigPath(game));
        Assert.Contains("[Stoneskin shield]", config);
        Assert.Contains("BurstDamage = 0.3", config);
    }

    [Fact]
    public void AFileFromBeforeTheBalanceChangeMovesOnceAndHandSetValuesStay()
    {
        var game = Host.NewGame();
        // An empty script still loads the plugin, which rewrites the old Earth values to 0.3 and
        // 0.6 and marks the file with BalanceVersion 1.
        Host.Run("", "[Earth]\nBurstDamage = 0.6\nSecondBurstDamage = 0.75\n", game);
        var migrated = File.ReadAllText(Host.ConfigPath(game));
        Assert.Contains("BurstDamage = 0.3\n", migrated);
        Assert.Contains("SecondBurstDamage = 0.6\n", migrated);
        Assert.Contains("BalanceVersion = 1\n", migrated);

        // Set back to 0.6 by hand after the migration: kept, and used by the next run's bursts.
        File.WriteAllText(Host.ConfigPath(game), migrated.Replace("BurstDamage = 0.3\n", "BurstDamage = 0.6\n"));
        // With BalanceVersion already 1, the hand-set 0.6 is not migrated again.
        var output = Host.Run("start Clap\nenemy a 0 0\ninfuse Clap Earth\ncast Clap a 40\nwait 1.1\n", game: game);
        // 24 is 40 × 0.6, so the burst used the kept 0.6.
        Assert.Contains("a takes 24 (Normal, Earth burst)", output);

        var handSet = Host.NewGame();
        // The value 0.55 differs from the old 0.6, so it stays, while SecondBurstDamage 0.75 still
        // becomes 0.6.
        Host.Run("", "[Earth]\nBurstDamage = 0.55\nSecondBurstDamage = 0.75\n", handSet);
        var kept = File.ReadAllText(Host.ConfigPath(handSet));
        Assert.Contains("BurstDamage = 0.55\n", kept);
        Assert.Contains("SecondBurstDamage = 0.6\n", kept);
    }

    [Fact]
    public void WithBothElementsOffNothingIsPatched()
    {
        // With both elements false, the plugin patches nothing and prints no Patches line.
        var output = Host.Run("start Clap\nenemy a 0 0\ninfuse Clap Earth\n", "[General]\nEarth = false\nAir = false\n");
        Assert.Contains("Earth and Air are off in the config; nothing patched.", output);
        Assert.DoesNotContain("Patches:", output);
    }
}
