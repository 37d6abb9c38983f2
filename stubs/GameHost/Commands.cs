// The host's commands, one a line (DESIGN.md's table): each does what the game (or a player, or
// another plugin) would, and prints what it did. After every command the damage numbers that came
// up during it are printed with their colour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SpellBrigadeElements;
using SpellBrigadeTestKit;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using static GameHost.Program;
using Object = UnityEngine.Object;

namespace GameHost;

internal static class Commands
{
    private sealed class Usage : Exception
    {
        public Usage(string message) : base(message) { }
    }

    private static readonly List<(string Name, Enemy Enemy)> Enemies = new();
    private static readonly List<GameplayPlayerIdentity> Bodies = new();
    private static readonly Stack<IDisposable> Scopes = new();

    public static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var a = words.Skip(1).ToArray();
        var shown = ShownNumbers();
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "start": Start(a); break;
                case "enemy": AddEnemy(a); break;
                case "infuse": Infuse(a); break;
                case "cast": Cast(a); break;
                case "hurt": Hurt(a); break;
                case "wait": Need(a, 1, "wait <seconds>"); Frames(Num(a[0])); Print($"time {F(Time.time)}"); break;
                case "autocast": Autocast(a); break;
                case "burn": Burn(a); break;
                case "chill": Chill(a); break;
                case "freeze": Freeze(a); break;
                case "corrupt": Corrupt(a); break;
                case "shop": Shop(a); break;
                case "pick": Pick(a); break;
                case "menu": Menu(a); break;
                case "key": Key(a); break;
                case "coop": Coop(a); break;
                case "msg": Msg(a); break;
                case "api": Api(a); break;
                case "kit": Kit(); break;
                case "status": Status(); break;
                default: throw new Usage($"unknown command '{words[0]}'");
            }
        }
        catch (Usage e) { Print("error: " + e.Message); }
        catch (Exception e) { Print("error: " + e); }
        PrintNewNumbers(shown);
    }

    // ------------------------------------------------------------------ mission, enemies, spells

    private static void Start(string[] a)
    {
        Need(a, 1, "start <Spell>...");
        var spells = a.Select(SpellOf).ToList();
        if (Content.Player != null)
        {
            // The last mission ends first, and the game goes a frame without it.
            Content.EndMission();
            Enemies.Clear();
            Bodies.Clear();
            Print("mission over");
            Frame();
        }
        Content.Mission(spells);
        Print($"mission: player 0 with {string.Join(", ", spells)}, no element, hp 100");
        // The mission's first moments (0.6 s): the plugin looks for players twice a second, so it
        // has found this one when the next command comes.
        Frames(0.6f);
    }

    private static void AddEnemy(string[] a)
    {
        Need(a, 3, "enemy <name> <x> <z> [hp] [boss]");
        string name = a[0];
        float x = Num(a[1]), z = Num(a[2]), hp = 100f;
        bool boss = false;
        foreach (var more in a.Skip(3))
        {
            if (more.Equals("boss", StringComparison.OrdinalIgnoreCase)) boss = true;
            else hp = Num(more);
        }
        int old = Enemies.FindIndex(e => e.Name == name);
        if (old >= 0)
        {
            if (Enemies[old].Enemy != null) Object.Destroy(Enemies[old].Enemy.gameObject);
            Enemies.RemoveAt(old);
        }
        Enemies.Add((name, Content.Enemy(name, x, z, hp, boss)));
        Print($"enemy {name} at ({F(x)}, {F(z)}) hp {F(hp)}{(boss ? " boss" : "")}");
    }

    private static void Infuse(string[] a)
    {
        Need(a, 2, "infuse <Spell> <Element>");
        var stats = Mission();
        var spell = SpellOf(a[0]);
        var element = ElementOf(a[1]);
        var improvements = NetworkSingleton<ImprovementsManager>.Instance ?? throw new Usage("no ImprovementsManager");
        improvements.AddSpellInfusion(spell, element);
        Print($"{spell} is now {ElementName(stats.GetElement(spell))}");
        PrintSlot(spell);
    }

    private static void Cast(string[] a)
    {
        Need(a, 3, "cast <Spell> <enemy> <damage>");
        var stats = Mission();
        var spell = SpellOf(a[0]);
        var enemy = Living(a[1]);
        Content.Caster.Cast(spell, enemy, Num(a[2]));
        var container = SpellConfiguration.Find(spell)?.PrefabContainer;
        var prefab = container == null ? null : container.GetPrefab(stats.GetElement(spell));
        if (prefab == null) { Print("projectile: none"); return; }
        GameObject projectile = prefab;
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.transform.parent == null && go.name == prefab.name + "(Clone)") projectile = go;
        Print($"projectile {projectile.name}:");
        PrintColours(projectile);
    }

    private static void Hurt(string[] a)
    {
        Need(a, 1, "hurt <damage>");
        Mission();
        float damage = Num(a[0]), before = Content.Health.CurrentHealth;
        Content.Health.RemoveHealthOnOwner(damage, new EnemyDamageInfo { Damage = damage });
        Print($"player takes {F(damage)}: hp {F(before)} -> {F(Content.Health.CurrentHealth)}, shield {F(Shield("Value"))}/{F(Shield("Cap"))}");
    }

    private static void Autocast(string[] a)
    {
        Need(a, 1, "autocast <on|off>");
        Mission();
        Content.Caster.autoCast = a[0].Equals("on", StringComparison.OrdinalIgnoreCase);
        Print($"autocast {(Content.Caster.autoCast ? "on" : "off")}");
    }

    private static void Burn(string[] a)
    {
        Need(a, 3, "burn <enemy> <ticks> <perTick>");
        var fire = Handlers(a[0]).fireEffectHandler;
        int ticks = (int)Num(a[1]);
        float per = Num(a[2]);
        fire.Burn(ticks, per, null);
        Print($"{a[0]} burns: {fire.numberOfTicks} tick(s) of {F(fire.damagePerTick)}");
    }

    private static void Chill(string[] a)
    {
        Need(a, 1, "chill <enemy>");
        var ice = Handlers(a[0]).iceEffectHandler;
        ice.Chill(1);
        Print($"{a[0]} chilled{(ice.freezeStateHandler != null && ice.freezeStateHandler.IsFrozen ? " (frozen)" : "")}");
    }

    private static void Freeze(string[] a)
    {
        Need(a, 2, "freeze <enemy> <seconds>");
        var ice = Handlers(a[0]).iceEffectHandler;
        ice.Freeze(Num(a[1]));
        Print(ice.freezeStateHandler != null && ice.freezeStateHandler.IsFrozen
            ? $"{a[0]} frozen until {F(ice.endFreezeTime)}"
            : $"{a[0]} is immune to freezing");
    }

    private static void Corrupt(string[] a)
    {
        Need(a, 1, "corrupt <enemy>");
        var dark = Handlers(a[0]).darkEffectHandler;
        dark.Corrupt();
        Print($"{a[0]} corrupted until {F(dark.corruptedUntil)}");
    }

    // ------------------------------------------------------------------ shop and menu

    private static void Shop(string[] a)
    {
        Need(a, 1, "shop <Spell>");
        var stats = Mission();
        var spell = SpellOf(a[0]);
        var store = Store();
        if (store.IsShopPanelActive)
        {
            // the last shop is left without a pick
            store.IsShopPanelActive = false;
            if (store.shopPanel != null) store.shopPanel.SetActive(false);
        }
        store.storeInventoryGeneratorFactory.GetOrCreateInfusionStoreInventoryGenerator().SetSpell(spell);
        store.OfferStoreToAllPlayers(StoreType.Infusion);
        Print($"shop for {spell} ({ElementName(stats.GetElement(spell))}): {store.offeredItems.Count} card(s)");
        for (int i = 0; i < store.offeredItems.Count && i < store.cards.Count; i++)
        {
            var card = store.cards[i];
            Print($"card {i + 1}: {TextOf(card.localizedTitle)} | {TextOf(card.localizedDescription)}");
            Print($"  colours: lines {Colour(card.panelLines)} highlight {Colour(card.panelHighlight)} bottom {Colour(card.panelBottomHighlight)}"
                + $", fusion \"{card.fusionText?.text}\" {(card.fusionText == null ? "-" : F(card.fusionText.color))}, frame {FrameLook(card.spellFrameVisualizer)}");
        }
    }

    private static void Pick(string[] a)
    {
        Need(a, 1, "pick <n>");
        var stats = Mission();
        var store = Store();
        int n = (int)Num(a[0]);
        if (!store.IsShopPanelActive) throw new Usage("no shop is open");
        if (n < 1 || n > store.offeredItems.Count) throw new Usage($"the shop has cards 1 to {store.offeredItems.Count}");
        var spell = store.storeInventoryGeneratorFactory.GetOrCreateInfusionStoreInventoryGenerator().GetSpellType();
        string title = n <= store.cards.Count ? TextOf(store.cards[n - 1].localizedTitle) : "?";
        store.lastStoreEvent = null;
        store.ChooseItem(n - 1);
        Print($"picked card {n} ({title}): {spell} is now {ElementName(stats.GetElement(spell))}");
        Print($"sound {store.soundPlayer?.lastPlayed ?? "-"}, store event {store.lastStoreEvent ?? "-"}");
        PrintSlot(spell);
    }

    private static void Menu(string[] a)
    {
        Need(a, 1, "menu <Spell>");
        Mission();
        var spell = SpellOf(a[0]);
        var pause = Singleton<PauseMenuManager>.Instance ?? throw new Usage("no pause menu");
        var spells = Mission().GetEquippedSpells();
        pause.Open();
        for (int i = 0; i < spells.Count && i < pause.spellEntries.Count; i++)
            if (spells[i] == spell) Print($"menu list {spell}: {TextOf(pause.spellEntries[i].elementLabel)}");
        pause.ShowSpell(spell);
        var panel = pause.spellDetails;
        Print($"menu {spell}: {TextOf(panel.elementName)} | {panel.combinedElements?.text}");
        pause.ForceClose();
    }

    // ------------------------------------------------------------------ keys, sessions, other plugins

    private static void Key(string[] a)
    {
        Need(a, 1, "key <ctrl+e|ctrl+q|ctrl+shift+e|ctrl+shift+f>");
        var kb = Keyboard.current;
        KeyControl[] keys = a[0].ToLowerInvariant() switch
        {
            "ctrl+e" => new[] { kb.leftCtrlKey, kb.eKey },
            "ctrl+q" => new[] { kb.leftCtrlKey, kb.qKey },
            "ctrl+shift+e" => new[] { kb.leftCtrlKey, kb.leftShiftKey, kb.eKey },
            "ctrl+shift+f" => new[] { kb.leftCtrlKey, kb.leftShiftKey, kb.fKey },
            _ => throw new Usage("key <ctrl+e|ctrl+q|ctrl+shift+e|ctrl+shift+f>"),
        };
        kb.Hold(keys);
        Frame();
        kb.Hold();
    }

    private static void Coop(string[] a)
    {
        Need(a, 1, "coop host <client>... | coop client <id> | coop leave");
        LeaveBodies();
        var local = Content.Player == null ? null : Content.Player.GetComponent<GameplayPlayerIdentity>();
        switch (a[0].ToLowerInvariant())
        {
            case "host":
                var ids = a.Skip(1).Select(Id).ToList();
                NetworkManager.StartSession(true, 0);
                if (local != null) local.OwnerClientId = 0;
                foreach (var id in ids) Bodies.Add(Content.Body(id));
                Print($"coop: hosting as client 0; player(s) {string.Join(", ", ids)} joined");
                break;
            case "client":
                Need(a, 2, "coop client <id>");
                ulong me = Id(a[1]);
                NetworkManager.StartSession(false, me);
                if (local != null) local.OwnerClientId = me;
                Bodies.Add(Content.Body(0));
                Print($"coop: client {me} of host 0");
                break;
            case "leave":
                NetworkManager.LeaveSession();
                if (local != null) local.OwnerClientId = 0;
                Print("coop: left the session; playing alone");
                break;
            default:
                throw new Usage("coop host <client>... | coop client <id> | coop leave");
        }
    }

    private static void LeaveBodies()
    {
        foreach (var body in Bodies)
            if (body != null) Object.Destroy(body.gameObject);
        Bodies.Clear();
    }

    private static void Msg(string[] a)
    {
        Need(a, 2, "msg <from> <payload>");
        var nm = NetworkManager.Singleton ?? throw new Usage("no network session");
        ulong from = Id(a[0]);
        string payload = string.Join(" ", a.Skip(1));
        Print($"msg from {from}: {payload}");
        if (nm.CustomMessagingManager.Deliver(from, payload) == 0) Print("(no handler registered)");
    }

    private static void Api(string[] a)
    {
        const string usage = "api earth <enemy> <radius> | api earth-at <x> <z> <radius> | api air <enemy> <strength> | api scope <strength> <noLanding> | api end | api reset";
        Need(a, 1, usage);
        switch (a[0].ToLowerInvariant())
        {
            case "earth":
                Need(a, 3, usage);
                Print($"ShowEarth({a[1]}, {F(Num(a[2]))}): {Bool(ElementsVisuals.ShowEarth(EnemyObject(a[1]), Num(a[2])))}");
                break;
            case "earth-at":
                Need(a, 4, usage);
                var at = new Vector3(Num(a[1]), 0f, Num(a[2]));
                Print($"ShowEarthAt(({F(at.x)}, {F(at.z)}), {F(Num(a[3]))}): {Bool(ElementsVisuals.ShowEarthAt(at, Num(a[3])))}");
                break;
            case "air":
                Need(a, 3, usage);
                Print($"ShowAir({a[1]}, {F(Num(a[2]))}): {Bool(ElementsVisuals.ShowAir(EnemyObject(a[1]), Num(a[2])))}");
                break;
            case "scope":
                Need(a, 3, usage);
                if (!bool.TryParse(a[2], out var noLanding)) throw new Usage(usage);
                Scopes.Push(ElementScale.Scope(Num(a[1]), noLanding));
                PrintScale();
                break;
            case "end":
                if (Scopes.Count == 0) throw new Usage("no scope is open");
                Scopes.Pop().Dispose();
                PrintScale();
                break;
            case "reset":
                ElementScale.Reset();
                PrintScale();
                break;
            default:
                throw new Usage(usage);
        }
    }

    private static void PrintScale() => Print($"ElementScale: strength {F(ElementScale.Strength)}, no landing {Bool(ElementScale.NoLanding)}");

    private static void Kit()
    {
        SelfTestApi.Start();
        int frames = 0, most = (int)(300f / FrameSeconds);
        while (SelfTestApi.Busy && frames++ < most) Frame();
        if (SelfTestApi.Busy) Print("kit: still running after 300 s; it goes on with the next frames");
    }

    // ------------------------------------------------------------------ status

    private static void Status()
    {
        foreach (var (name, enemy) in Enemies)
        {
            if (enemy == null) { Print($"enemy {name} hp 0 height 0"); continue; }
            var health = enemy.hitbox == null ? null : enemy.hitbox.HealthContainer;
            float height = enemy.visualsRoot == null ? 0f : enemy.visualsRoot.localPosition.y;
            Print($"enemy {name} hp {F(health == null ? 0f : health.CurrentHealth)} height {F(height)}");
        }
        if (Content.Player == null) Print("player none");
        else Print($"player hp {F(Content.Health.CurrentHealth)} shield {F(Shield("Value"))}/{F(Shield("Cap"))} bar {(BarShown() ? "shown" : "hidden")}");
        int cracks = 0, bursts = 0, spikes = 0, boulders = 0, decals = 0, whirlwinds = 0;
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (!go.activeInHierarchy) continue;
            var n = go.name;
            if (n.StartsWith("earthcrack", StringComparison.Ordinal)) cracks++;
            else if (n.StartsWith("earthburst", StringComparison.Ordinal)) bursts++;
            else if (n == "EarthSpike") spikes++;
            else if (n == "EarthBoulder") boulders++;
            else if (n == "EarthCrack" || n == "EarthBurst") decals++;
            else if (n == "AirSwirl") whirlwinds++;
        }
        Print($"effects cracks {cracks} bursts {bursts} spikes {spikes} boulders {boulders} decals {decals} whirlwinds {whirlwinds}");
    }

    /// <summary>The Stoneskin shield's value or cap (internal to the plugin, read by reflection).</summary>
    private static float Shield(string property)
    {
        var type = typeof(DamageSource).Assembly.GetType("SpellBrigadeElements.Game.Stoneskin");
        var p = type?.GetProperty(property, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        return p?.GetValue(null) is float v ? v : 0f;
    }

    private static bool BarShown()
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.name == "Elements_StoneskinBar" && go.activeInHierarchy) return true;
        return false;
    }

    // ------------------------------------------------------------------ printing

    /// <summary>The spell's slot on the HUD: which frame, its panel art and colour, its ring, the icons.</summary>
    private static void PrintSlot(SpellType spell)
    {
        if (Content.Slots.TryGetValue(spell, out var slot)) Print($"slot {spell}: {FrameLook(slot)}");
    }

    private static string FrameLook(SpellFrameVisualizer frame)
    {
        if (frame == null) return "-";
        var current = frame.GetCurrent();
        if (current == null) return "no frame";
        var panel = current.GetComponent<Image>();
        var parts = new List<string> { current.name, $"panel {SpriteName(panel)} {Colour(panel)}" };
        foreach (var image in current.GetComponentsInChildren<Image>(true))
            if (image != panel) parts.Add($"{image.name} {SpriteName(image)} {Colour(image)}");
        if (frame.icon != null) parts.Add("icon " + SpriteName(frame.icon));
        if (frame.elementIcon != null && frame.elementIcon.gameObject.activeSelf) parts.Add("element icon " + SpriteName(frame.elementIcon));
        return string.Join(", ", parts);
    }

    private static readonly string[] ColourNames = { "_Color", "_BaseColor", "_TintColor", "_EmissionColor" };

    /// <summary>Every colour of an object tree: its materials, particles, trails, lines, sprites, lights and dice.</summary>
    private static void PrintColours(GameObject root)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                var colours = ColourNames.Where(m.HasProperty).Select(n => $"{n} {F(m.GetColor(n))}");
                Print($"  {r.name} material {m.name}: {string.Join(" ", colours)}");
            }
            if (r is TrailRenderer trail) Print($"  {r.name} trail {F(trail.startColor)} -> {F(trail.endColor)}");
            if (r is LineRenderer line) Print($"  {r.name} line {F(line.startColor)} -> {F(line.endColor)}");
            if (r is SpriteRenderer sprite) Print($"  {r.name} sprite {F(sprite.color)}");
        }
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var life = ps.colorOverLifetime;
            Print($"  {ps.name} particles start {Gradient(ps.main.startColor)}{(life.enabled ? " over life " + Gradient(life.color) : "")}");
        }
        foreach (var light in root.GetComponentsInChildren<Light>(true)) Print($"  {light.name} light {F(light.color)}");
        foreach (var sound in root.GetComponentsInChildren<TornadoSoundPlayer>(true))
            Print($"  {sound.name} tornado sound element {(ElementType)(int)sound.elementParameter}");
        foreach (var vfx in root.GetComponentsInChildren<VisualEffect>(true))
        {
            int life = Shader.IdOf("ColorOverLifeTime"), colour = Shader.IdOf("Color");
            var v = vfx.GetVector4(colour);
            Print($"  {vfx.name} vfx {vfx.visualEffectAsset?.name} colour over life {(vfx.HasGradient(life) ? Keys(vfx.GetGradient(life)) : "-")}, colour {F(new Color(v.x, v.y, v.z))}");
        }
        foreach (var dice in root.GetComponentsInChildren<Dice>(true))
            Print($"  {dice.name} dice emission {F(dice.emissionColor)}, indicator {dice.dangerIndicator?.name}, explosion {dice.explosionVfx?.name}, charge {dice.chargeVfx?.name}");
    }

    private static string Gradient(ParticleSystem.MinMaxGradient g) => g.mode switch
    {
        ParticleSystemGradientMode.Color => F(g.color),
        ParticleSystemGradientMode.TwoColors => $"{F(g.colorMin)} / {F(g.colorMax)}",
        ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => Keys(g.gradient),
        _ => $"{Keys(g.gradientMin)} / {Keys(g.gradientMax)}",
    };

    private static string Keys(Gradient g)
        => g == null ? "-" : string.Join(" -> ", g.colorKeys.Select(k => F(k.color)));

    /// <summary>The damage numbers shown now.</summary>
    private static HashSet<SimpleDamagePopup> ShownNumbers()
    {
        var shown = new HashSet<SimpleDamagePopup>();
        foreach (var popup in Object.FindObjectsOfType<SimpleDamagePopup>()) shown.Add(popup);
        return shown;
    }

    /// <summary>The damage numbers that came up since: each with its text and colour.</summary>
    private static void PrintNewNumbers(HashSet<SimpleDamagePopup> before)
    {
        foreach (var popup in Object.FindObjectsOfType<SimpleDamagePopup>())
        {
            if (before.Contains(popup) || popup.damageText == null) continue;
            Print($"number {popup.damageText.text} {F(popup.damageText.color)}");
        }
    }

    private static string TextOf(LocalizeStringEvent ev)
    {
        if (ev == null) return "";
        var text = ev.GetComponent<TMP_Text>() ?? ev.GetComponentInChildren<TMP_Text>(true);
        return text == null ? "" : text.text;
    }

    private static string SpriteName(Image image) => image == null || image.sprite == null ? "-" : image.sprite.name;

    private static string Colour(Graphic g) => g == null ? "-" : F(g.color);

    private static string Bool(bool b) => b ? "true" : "false";

    // ------------------------------------------------------------------ reading arguments

    private static void Need(string[] a, int count, string usage)
    {
        if (a.Length < count) throw new Usage(usage);
    }

    private static float Num(string s)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : throw new Usage($"'{s}' is not a number");

    private static ulong Id(string s)
        => ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new Usage($"'{s}' is not a client id");

    private static SpellType SpellOf(string s)
        => Enum.TryParse(s, true, out SpellType spell) && Enum.IsDefined(spell) ? spell : throw new Usage($"no spell '{s}' ({string.Join(", ", Enum.GetNames<SpellType>())})");

    /// <summary>An element by the game's name (Fire, FireLightning...), the plugin's (Earth, Air, Magma,
    /// "EarthDouble" or "Earth+Earth"...) or its id.</summary>
    private static ElementType ElementOf(string s)
    {
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return (ElementType)id;
        string squashed = Squash(s);
        if (squashed == "air") return (ElementType)103;
        if (squashed == "airdouble") return (ElementType)104;
        if (squashed == "earthdouble") return (ElementType)102;
        for (int n = 101; n <= 115; n++)
            if (Squash(SpellBrigadeElements.Core.NewElements.DisplayName(n)) == squashed) return (ElementType)n;
        if (Enum.TryParse(s, true, out ElementType e) && Enum.IsDefined(e)) return e;
        throw new Usage($"no element '{s}'");
    }

    private static string Squash(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static PlayerStats Mission()
        => Content.Stats != null ? Content.Stats : throw new Usage("no mission: start <Spell>... first");

    private static StoreManager Store() => NetworkSingleton<StoreManager>.Instance ?? throw new Usage("no StoreManager");

    /// <summary>The enemy of that name while it lives.</summary>
    private static Enemy Living(string name)
    {
        int i = Enemies.FindIndex(e => e.Name == name);
        if (i < 0) throw new Usage($"no enemy '{name}'");
        if (Enemies[i].Enemy == null) throw new Usage($"enemy '{name}' is dead");
        return Enemies[i].Enemy;
    }

    /// <summary>The enemy's object for another plugin's call: null when there is none, the destroyed one when dead.</summary>
    private static GameObject EnemyObject(string name)
    {
        int i = Enemies.FindIndex(e => e.Name == name);
        if (i < 0) return null;
        var enemy = Enemies[i].Enemy;
        return ReferenceEquals(enemy, null) ? null : enemy.gameObject;
    }

    private static ElementEffectHandlers Handlers(string name)
        => Living(name).GetComponent<ElementEffectHandlers>() ?? throw new Usage($"enemy '{name}' has no element effects");
}
