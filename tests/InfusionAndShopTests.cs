/*
 * Checks infusing and the infusion shop through the host's script: the name a spell takes as
 * elements are added, the element table that ctrl+shift+e prints, and the cards the shop offers
 * for a spell. Config text turns Combos, AlwaysUnlocked and OfferInShop off to check what each of
 * them keeps out. Cards are checked by their printed title and wording.
 */
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>Infusing, the game's element table and the infusion shop, played through the host.</summary>
public class InfusionAndShopTests
{
    [Fact]
    public void InfusingCombinesTheNewElementsAndTheGameTableHoldsThem()
    {
        // Five spells cover a new double, a game single with Earth, Air's double, the Earth + Air
        // pair, and a pair of game elements.
        var output = Host.Run(
            "start Clap Fireball Gust Orb Beam\ninfuse Clap Earth\ninfuse Clap Earth\ninfuse Fireball Fire\ninfuse Fireball Earth\n" +
            "infuse Gust Air\ninfuse Gust Air\ninfuse Orb Earth\ninfuse Orb Air\ninfuse Beam Fire\ninfuse Beam Lightning\nkey ctrl+shift+e\n");

        Assert.Contains("Clap is now Earth\n", output);
        Assert.Contains("Clap is now Earth + Earth\n", output);
        Assert.Contains("Fireball is now Magma\n", output);
        Assert.Contains("Gust is now Air\n", output);
        Assert.Contains("Gust is now Air + Air\n", output);
        Assert.Contains("Orb is now Earth + Air\n", output);
        // A pair of game elements keeps the game's own name.
        Assert.Contains("Beam is now FireLightning\n", output);
        Assert.Contains("  [Earth (101), Earth (101)] = Earth + Earth (102)", output);
        Assert.Contains("  [Air (103), Ice] = Hailstone (113)", output);
        // Table lines show each recipe with its ids.
        Assert.Contains("  [Earth (101), Air (103)] = Earth + Air (115)", output);
    }

    [Fact]
    public void WithCombosOffNoPairIsMadeOrRegistered()
    {
        // With Combos off, Earth on a Fire spell is refused, yet Earth twice still makes and
        // registers its double.
        var output = Host.Run("start Fireball Clap\ninfuse Fireball Fire\ninfuse Fireball Earth\ninfuse Clap Earth\ninfuse Clap Earth\nkey ctrl+shift+e\n",
            "[General]\nCombos = false\n");
        Assert.Contains("Fireball is now Fire\n", output);
        Assert.DoesNotContain("Fireball is now Magma", output);
        Assert.Contains("Clap is now Earth + Earth\n", output);
        Assert.Contains("[Earth (101), Earth (101)] = Earth + Earth (102)", output);
        Assert.DoesNotContain("(105)", output);
        Assert.DoesNotContain("(115)", output);
    }

    [Fact]
    public void TheShopOffersEarthAndAirCardsWithTheGamesWordingAndAPickGoesThrough()
    {
        // shop lists the cards for a spell and pick takes one of them; the shop is then listed for
        // a Fire spell and again for Clap, which is now Earth.
        var output = Host.Run("start Clap Fireball Gust\nshop Clap\npick 4\ninfuse Fireball Fire\nshop Fireball\nshop Clap\n");

        Assert.Contains(": Earth | Infuse this Spell with <b><color=#B07A3D>Earth</color></b>.", output);
        Assert.Contains(": Air | Infuse this Spell with <b><color=#9EBF8A>Air</color></b>.", output);
        // The game's analytics call fails on the pick, and the infusion still goes through.
        Assert.Contains("the game's shop analytics failed", output);
        // The pick's sound is the stand-in's (Fire for Earth).
        Assert.Contains("sound Store/InfusionChosen/Fire, store event -", output);
        Assert.Contains("Clap is now Earth", output);
        Assert.Contains(": Magma | Infuse this <b><color=#FF731A>Fire</color></b> Spell with <b><color=#B07A3D>Earth</color></b> to make <b><color=#FF731A>Magma</color></b>.", output);
        // A spell on Earth: its own double, the Earth + Air pair, and the game's singles as their pairs.
        Assert.Contains(": Earth + Earth | Infuse this <b><color=#B07A3D>Earth</color></b> Spell with more <b><color=#B07A3D>Earth</color></b> to make <b><color=#B07A3D>Earth + Earth</color></b>.", output);
        Assert.Contains(": Earth + Air | ", output);
        // Shatter is the pair of Earth with the game's Ice.
        Assert.Contains(": Shatter | Infuse this <b><color=#B07A3D>Earth</color></b> Spell with <b><color=#99E6FF>Ice</color></b> to make", output);
    }

    [Fact]
    public void DoublesAndPairsGetNoCardAndCombosOffKeepsNewCardsOffGameSingles()
    {
        var output = Host.Run("start Clap\ninfuse Clap Earth\ninfuse Clap Earth\nshop Clap\n");
        // A double takes no further element, so its shop is empty.
        Assert.Contains("shop for Clap (Earth + Earth): 0 card(s)", output);

        var noCombos = Host.Run("start Fireball\ninfuse Fireball Fire\nshop Fireball\n", "[General]\nCombos = false\n");
        // With Combos off, a Fire spell gets only its three game cards and none for pairs with
        // Earth or Air.
        Assert.Contains("shop for Fireball (Fire): 3 card(s)", noCombos);
        Assert.DoesNotContain(": Magma | ", noCombos);
        Assert.DoesNotContain(": Thermal | ", noCombos);
    }

    [Fact]
    public void NothingNewIsOfferedWhileLockedOrKeptOutOfTheShop()
    {
        // Either setting alone keeps Earth and Air out, leaving the plain spell its three game
        // cards.
        var locked = Host.Run("start Clap\nshop Clap\n", "[General]\nAlwaysUnlocked = false\n");
        var kept = Host.Run("start Clap\nshop Clap\n", "[General]\nOfferInShop = false\n");
        foreach (var output in new[] { locked, kept })
        {
            Assert.Contains("shop for Clap (None): 3 card(s)", output);
            Assert.DoesNotContain(": Earth | ", output);
            Assert.DoesNotContain(": Air | ", output);
        }
    }
}
