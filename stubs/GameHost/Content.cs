// The host's game content, built on the stand-ins: what the game has loaded once it runs (its texts,
// theme, icons and frame art, spell prefabs and configurations, effect prefabs and settings, the art
// the plugin looks up by name, the managers and the menus), and what a mission adds (the local player
// with its health bar and spell slots, the map's tornado, enemies, other players' bodies). All of it is
// blank placeholder content: plain colours, small textures, no real art.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.VFX;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameHost;

internal static class Content
{
    private static readonly ElementType[] Singles = { ElementType.Fire, ElementType.Lightning, ElementType.Acid, ElementType.Ice, ElementType.Dark };

    public static ThemeResource Theme;
    public static ElementIconsResource Icons;
    public static Transform Canvas;

    // What the current mission is made of, so the next one can replace it.
    public static GameObject Player;
    public static PlayerStats Stats;
    public static PlayerHealthContainer Health;
    public static SpellCaster Caster;
    public static readonly Dictionary<SpellType, SpellFrameVisualizer> Slots = new();
    private static readonly List<GameObject> MissionObjects = new();

    private static readonly Dictionary<ElementType, Sprite> PanelSprites = new();
    private static Sprite _defaultPanel, _singleGlow, _doubleGlow;

    // ------------------------------------------------------------------ the game

    /// <summary>What the game has once it runs: texts, theme, icons, content, managers and menus.</summary>
    public static void Game()
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ElementCombiner).TypeHandle);
        Texts();
        Ui();
        Art();
        var popupPrefab = PopupPrefab();
        var effects = new ElementEffectConfiguration { name = "ElementEffectConfiguration" };
        var popupColours = new DamagePopupConfiguration { name = "DamagePopupConfiguration" };
        foreach (var e in GameElementIds()) popupColours.colors.Add(e, ColourOf(e));
        foreach (SpellType spell in Enum.GetValues(typeof(SpellType))) Spell(spell);

        var managers = new GameObject("GameManagers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameplayPlayerManager>();
        managers.AddComponent<ImprovementsManager>();
        var executor = managers.AddComponent<ElementEffectExecutor>();
        executor.configuration = effects;
        var popups = managers.AddComponent<DamagePopupFactory>();
        popups.configuration = popupColours;
        popups.popupPrefab = popupPrefab;
        var distributor = managers.AddComponent<ElectricityDistributor>();
        distributor.linePrefabs.fallback = Effect("Lightning_Line", ColourOf(ElementType.Lightning), line: true);

        var store = managers.AddComponent<StoreManager>();
        store.storeInventoryGeneratorFactory.infusionItemConfiguration = new StoreItemConfiguration { name = "InfusionItem" };
        store.cardPrefab = CardPrefab();
        store.soundPlayer = managers.AddComponent<StoreCardSoundPlayer>();
        var shop = Node("ShopPanel", Canvas, ui: true);
        shop.SetActive(false);
        store.shopPanel = shop;

        PauseMenu(managers.AddComponent<PauseMenuManager>());
    }

    /// <summary>The game's string tables: element names and the infusion cards' descriptions.</summary>
    private static void Texts()
    {
        var names = LocalizationSettings.StringDatabase.GetTable("Elements");
        foreach (var e in GameElementIds()) names.AddEntry("Element_" + (int)e, NameOf(e));
        var store = LocalizationSettings.StringDatabase.GetTable("Store");
        var currents = new List<ElementType> { ElementType.None };
        currents.AddRange(Singles);
        foreach (var current in currents)
            foreach (var added in Singles)
            {
                var result = current == ElementType.None ? ElementCombiner.Combine(added) : ElementCombiner.Combine(current, added);
                if (!result.HasValue) continue;
                var text = current == ElementType.None
                    ? $"Infuse this Spell with {Bold(added)}."
                    : $"Infuse this {Bold(current)} Spell with {(current == added ? "more " : "")}{Bold(added)} to make {Bold(result.Value)}.";
                store.AddEntry("Infusion_" + (int)current + "_" + (int)added, text);
            }
    }

    /// <summary>The UI's resources (theme, element icons, frame art) and the canvas.</summary>
    private static void Ui()
    {
        Theme = new ThemeResource { name = "Theme" };
        Icons = new ElementIconsResource { name = "ElementIcons" };
        foreach (var e in GameElementIds())
        {
            Theme.elementColors.Add(e, ColourOf(e));
            Icons.icons.Add(e, SpriteOf("ui_element_icon_" + Snake(e), ColourOf(e)));
            PanelSprites[e] = SpriteOf("ui_spell_slot_" + Snake(e), ColourOf(e));
        }
        _defaultPanel = SpriteOf("ui_spell_slot_default", new Color(0.5f, 0.5f, 0.5f));
        _singleGlow = SpriteOf("ui_spell_slot_glow_single_infusion", new Color(1f, 0.6f, 0.2f));
        _doubleGlow = SpriteOf("ui_spell_slot_glow_double_infusion", new Color(1f, 0.5f, 0.1f));
        var canvas = new GameObject("Canvas");
        canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
        Object.DontDestroyOnLoad(canvas);
        Canvas = canvas.transform;
    }

    /// <summary>The art the plugin looks up by name: a crack and a smoke texture, rock meshes and a rock material.</summary>
    private static void Art()
    {
        // A cross of two lines on a clear ground: a crack with four tips.
        Tex("GroundCrack_Decal", 64, 64, (x, y) => Math.Abs(x - y) <= 1 || Math.Abs(x + y - 63) <= 1
            ? new Color(0.2f, 0.15f, 0.1f, 1f) : new Color(0f, 0f, 0f, 0f));
        Tex("Smoke_Puff", 32, 32, (x, y) =>
        {
            float d = MathF.Sqrt((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f)) / 16f;
            return new Color(0.8f, 0.8f, 0.8f, Math.Clamp(1f - d, 0f, 1f));
        });
        new Mesh { name = "Rock_01", bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f)) };
        new Mesh { name = "Rock_02", bounds = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, 0.8f, 1f)) };
        Mat("Rock", new Color(0.45f, 0.4f, 0.35f));
    }

    /// <summary>A spell's content: its plain prefab, one per game single, its icons and its configuration.</summary>
    private static void Spell(SpellType spell)
    {
        var container = new SpellPrefabContainer { name = spell + "_Prefabs" };
        container.DefaultPrefab = Projectile(spell + "_Default", new Color(1f, 0.9f, 0.6f));
        var icons = new SpellIconContainer { name = spell + "_Icons" };
        icons.defaultIcon = SpriteOf("icon_" + spell.ToString().ToLowerInvariant(), new Color(0.9f, 0.9f, 0.9f));
        foreach (var e in Singles)
        {
            container.elementalPrefabs.Add(e, Projectile(spell + "_" + e, ColourOf(e)));
            icons.icons.Add(e, SpriteOf("icon_" + spell.ToString().ToLowerInvariant() + "_" + Snake(e), ColourOf(e)));
        }
        if (spell == SpellType.Dice)
        {
            var dice = container.DefaultPrefab.AddComponent<Dice>();
            dice.emissionColor = new Color(1f, 0.8f, 0.4f);
            dice.dangerIndicator = Effect("Dice_DangerIndicator", new Color(1f, 0.3f, 0.2f));
            dice.explosionVfx = Effect("Dice_Explosion", new Color(1f, 0.7f, 0.3f));
            dice.chargeVfx = Effect("Dice_Charge", new Color(1f, 0.9f, 0.5f));
        }
        new SpellConfiguration { name = spell + "_Configuration", SpellType = spell, PrefabContainer = container, IconContainer = icons };
    }

    /// <summary>A projectile prefab: a body, sparks with a colour over their life, a trail, a light and an
    /// impact flash, in the colour given.</summary>
    private static GameObject Projectile(string name, Color colour)
    {
        var root = AssetRoot(name);
        root.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_Mesh", bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f)) };
        var body = Mat(name + "_Body", colour);
        body.SetColor("_EmissionColor", new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f));
        root.AddComponent<MeshRenderer>().sharedMaterial = body;

        var sparks = Node("Sparks", root.transform).AddComponent<ParticleSystem>();
        var main = sparks.main;
        main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(colour, Color.white, 0.3f));
        var life = sparks.colorOverLifetime;
        life.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(colour, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        life.color = new ParticleSystem.MinMaxGradient(colour) { gradient = gradient, mode = ParticleSystemGradientMode.Gradient };
        sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name + "_Sparks", colour);

        var trail = Node("Trail", root.transform).AddComponent<TrailRenderer>();
        trail.startColor = colour;
        trail.endColor = Color.Lerp(colour, Color.white, 0.5f);
        trail.sharedMaterial = Mat(name + "_Trail", colour);

        Node("Glow", root.transform).AddComponent<Light>().color = colour;

        // The hit's flash: a sub-effect that destroys itself once it has played.
        var impact = Node("Impact", root.transform);
        var flash = impact.AddComponent<ParticleSystem>();
        var flashMain = flash.main;
        flashMain.startColor = new ParticleSystem.MinMaxGradient(colour);
        flash.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name + "_Impact", colour);
        impact.AddComponent<DestroyAfterPlaying>();
        root.AddComponent<TrailAndParticleResetter>();
        if (name.StartsWith("Clap_")) Graph(root, colour);
        if (name.StartsWith("Gust_")) root.AddComponent<TornadoSoundPlayer>();
        return root;
    }

    /// <summary>The clap's VFX graph: a colour over its life and a colour, in the colour given.</summary>
    private static void Graph(GameObject root, Color colour)
    {
        var asset = new VisualEffectAsset { name = "ClapGraph" };
        var life = new Gradient();
        life.SetKeys(new[] { new GradientColorKey(colour, 0f), new GradientColorKey(Color.white, 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        asset._gradients[Shader.IdOf("ColorOverLifeTime")] = life;
        asset._vectors[Shader.IdOf("Color")] = new Vector4(colour.r, colour.g, colour.b, 1f);
        var vfx = Node("Vfx", root.transform);
        vfx.AddComponent<VFXRenderer>();
        vfx.AddComponent<VisualEffect>().visualEffectAsset = asset;
    }

    /// <summary>A small effect prefab: a particle system (or a line) in one colour.</summary>
    private static GameObject Effect(string name, Color colour, bool line = false)
    {
        var root = AssetRoot(name);
        if (line)
        {
            var l = root.AddComponent<LineRenderer>();
            l.startColor = l.endColor = colour;
            l.sharedMaterial = Mat(name, colour);
            return root;
        }
        var ps = root.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(colour);
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name, colour);
        return root;
    }

    /// <summary>The damage number: a text with its own font material and a vertex gradient.</summary>
    private static SimpleDamagePopup PopupPrefab()
    {
        var root = AssetRoot("DamagePopup");
        var popup = root.AddComponent<SimpleDamagePopup>();
        var text = Node("Text", root.transform, ui: true).AddComponent<TextMeshProUGUI>();
        text.fontSharedMaterial = Mat("DamageFont", Color.white);
        text.enableVertexGradient = true;
        popup.damageText = text;
        return popup;
    }

    /// <summary>The infusion card: title, description, fusion line, three panel lines, the spell's frame and the tooltips.</summary>
    private static SpellInfusionCard CardPrefab()
    {
        var root = AssetRoot("InfusionCard");
        root.AddComponent<RectTransform>();
        var card = root.AddComponent<SpellInfusionCard>();
        card.theme = Theme;
        card.localizedTitle = Label("Title", root.transform);
        card.localizedDescription = Label("Description", root.transform);
        card.fusionText = Node("Fusion", root.transform, ui: true).AddComponent<TextMeshProUGUI>();
        card.panelLines = Node("PanelLines", root.transform, ui: true).AddComponent<Image>();
        card.panelHighlight = Node("PanelHighlight", root.transform, ui: true).AddComponent<Image>();
        card.panelBottomHighlight = Node("PanelBottomHighlight", root.transform, ui: true).AddComponent<Image>();
        card.spellFrameVisualizer = Frame("Frame", root.transform);
        var tips = Node("Tooltips", root.transform, ui: true);
        var tooltips = tips.AddComponent<StoreCardTooltipsPanel>();
        tooltips.text = tips.AddComponent<TextMeshProUGUI>();
        card.tooltipsPanel = tooltips;
        return card;
    }

    /// <summary>The pause menu: its panel with the spell list and the spell's details.</summary>
    private static void PauseMenu(PauseMenuManager pause)
    {
        var menu = Node("PauseMenu", Canvas, ui: true);
        menu.SetActive(false);
        pause.menuPanel = menu;
        var list = Node("SpellList", menu.transform, ui: true);
        for (int i = 0; i < 4; i++)
        {
            var entry = Node("SpellEntry_" + i, list.transform, ui: true);
            var stats = entry.AddComponent<SpellStatsEntry>();
            stats.frame = entry.AddComponent<Image>();
            stats.theme = Theme;
            stats.elementLabel = Label("Element", entry.transform);
            pause.spellEntries.Add(stats);
        }
        var details = Node("SpellDetails", menu.transform, ui: true);
        details.SetActive(false);
        var panel = details.AddComponent<SpellStatDetailsPanel>();
        panel.elementName = Label("ElementName", details.transform);
        panel.combinedElements = Node("CombinedElements", details.transform, ui: true).AddComponent<TextMeshProUGUI>();
        pause.spellDetails = panel;
    }

    // ------------------------------------------------------------------ a mission

    /// <summary>The mission's objects go: the player, its HUD, the enemies, the other bodies, the tornado.</summary>
    public static void EndMission()
    {
        foreach (var go in MissionObjects)
            if (go != null) Object.Destroy(go);
        MissionObjects.Clear();
        Slots.Clear();
    }

    /// <summary>A mission: the local player (client 0) with these spells, no element and 100 health, its
    /// health bar and spell slots, and the map's tornado.</summary>
    public static void Mission(IList<SpellType> spells)
    {
        Player = Keep(new GameObject("Player"));
        var identity = Player.AddComponent<GameplayPlayerIdentity>();
        Stats = Player.AddComponent<PlayerStats>();
        identity.OwnerClientId = 0;
        identity.IsOwner = true;
        identity.stats = Stats;
        Health = Player.AddComponent<PlayerHealthContainer>();
        Health.MaxHealth = Health.CurrentHealth = 100f;
        var determiner = Player.AddComponent<RandomElementDeterminer>();
        determiner.playerStats = Stats;
        Caster = Player.AddComponent<SpellCaster>();
        Caster.playerStats = Stats;
        Caster.elementDeterminer = determiner;
        foreach (var spell in spells) Stats.EquipSpell(spell);

        var hud = Keep(Node("HUD", Canvas, ui: true));
        HealthBar(hud.transform);
        var row = Node("SpellSlots", hud.transform, ui: true);
        foreach (var spell in spells)
        {
            if (Slots.ContainsKey(spell)) continue;
            var slot = Frame("Slot_" + spell, row.transform);
            slot.playerStats = Stats;
            slot.spell = spell;
            Slots[spell] = slot;
        }

        var map = Keep(new GameObject("MapTornado"));
        var tornado = map.AddComponent<Tornado>();
        tornado.elementalTornadoVisuals.Add(new ElementalTornadoVisual { ElementType = Element.Normal, TornadoVisual = TornadoVisual("Tornado_Default", new Color(0.85f, 0.85f, 0.8f)) });
        tornado.elementalTornadoVisuals.Add(new ElementalTornadoVisual { ElementType = Element.Fire, TornadoVisual = TornadoVisual("Tornado_Fire", ColourOf(ElementType.Fire)) });
        tornado.elementalTornadoVisuals.Add(new ElementalTornadoVisual { ElementType = Element.Air, TornadoVisual = TornadoVisual("Tornado_Air", new Color(0.75f, 0.9f, 0.85f)) });

        Stats.CreateCachedSpellStats();   // the slots and the damage numbers follow the spells
    }

    /// <summary>The local player's health bar: a slider whose fill is an image with a sprite, and its text.</summary>
    private static void HealthBar(Transform hud)
    {
        var bar = Node("HealthBar", hud, ui: true);
        var rt = bar.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(300f, 24f);
        rt.anchoredPosition = new Vector2(-500f, -480f);
        var slider = bar.AddComponent<Slider>();
        var area = Node("Fill Area", bar.transform, ui: true);
        var fill = Node("Fill", area.transform, ui: true);
        var image = fill.AddComponent<Image>();
        image.sprite = SpriteOf("ui_health_fill", new Color(0.55f, 0.55f, 0.55f));
        image.color = new Color(0.85f, 0.2f, 0.2f);
        slider.fillRect = fill.GetComponent<RectTransform>();
        slider.maxValue = 100f;
        slider.value = 100f;
        Node("Text", bar.transform, ui: true).AddComponent<TextMeshProUGUI>().text = "100/100";
        var display = Node("PlayerHealth", hud, ui: true).AddComponent<PlayerHealthDisplay>();
        display.bar = slider;
        display.healthContainer = Health;
    }

    /// <summary>A spell frame: a plain, a single and a double frame (each a panel image, the last two with
    /// their glow ring), the spell icon, the element icon and the level.</summary>
    private static SpellFrameVisualizer Frame(string name, Transform parent)
    {
        var go = Node(name, parent, ui: true);
        var frame = go.AddComponent<SpellFrameVisualizer>();
        frame.theme = Theme;
        frame.elementIcons = Icons;
        foreach (var pair in PanelSprites) frame.panelSprites.Add(pair.Key, pair.Value);
        frame.defaultFrame = FramePart("DefaultFrame", go.transform, null);
        frame.singleFrame = FramePart("SingleFrame", go.transform, _singleGlow);
        frame.doubleFrame = FramePart("DoubleFrame", go.transform, _doubleGlow);
        frame.icon = Node("Icon", go.transform, ui: true).AddComponent<Image>();
        frame.elementIcon = Node("ElementIcon", go.transform, ui: true).AddComponent<Image>();
        frame.levelText = Node("Level", go.transform, ui: true).AddComponent<TextMeshProUGUI>();
        return frame;
    }

    private static GameObject FramePart(string name, Transform parent, Sprite glow)
    {
        var part = Node(name, parent, ui: true);
        part.AddComponent<Image>().sprite = _defaultPanel;
        if (glow != null) Node("Glow", part.transform, ui: true).AddComponent<Image>().sprite = glow;
        return part;
    }

    /// <summary>One look of the map's tornado: a column with its dust.</summary>
    private static GameObject TornadoVisual(string name, Color colour)
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.name == name && go.transform.parent == null) return go;   // loaded already
        var root = AssetRoot(name);
        var column = Node("Column", root.transform);
        column.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_Column", bounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(1f, 4f, 1f)) };
        column.AddComponent<MeshRenderer>().sharedMaterial = Mat(name, colour);
        var dust = Node("Dust", root.transform).AddComponent<ParticleSystem>();
        var main = dust.main;
        main.startColor = new ParticleSystem.MinMaxGradient(colour);
        dust.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name + "_Dust", colour);
        return root;
    }

    /// <summary>An enemy at (x, 0, z): its hitbox and health, its model under a visuals root, its element
    /// effect handlers and its freeze state (a boss is immune to freezing).</summary>
    public static Enemy Enemy(string name, float x, float z, float hp, bool boss)
    {
        var go = Keep(new GameObject(name));
        go.transform.position = new Vector3(x, 0f, z);
        var health = go.AddComponent<EnemyHealthContainer>();
        health.MaxHealth = health.CurrentHealth = hp;
        var hitbox = go.AddComponent<Hitbox>();
        hitbox.HealthContainer = health;
        var visuals = Node("Visuals", go.transform);
        visuals.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_Body", bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f)) };
        visuals.AddComponent<MeshRenderer>().sharedMaterial = Mat(name + "_Skin", new Color(0.4f, 0.6f, 0.3f));

        var freeze = go.AddComponent<FreezeStateHandler>();
        freeze.alwaysImmune = boss;
        var handlers = go.AddComponent<ElementEffectHandlers>();
        handlers.fireEffectHandler = go.AddComponent<FireEffectHandler>();
        handlers.iceEffectHandler = go.AddComponent<IceEffectHandler>();
        handlers.iceEffectHandler.freezeStateHandler = freeze;
        handlers.acidEffectHandler = go.AddComponent<AcidEffectHandler>();
        handlers.lightningEffectHandler = go.AddComponent<LightningEffectHandler>();
        handlers.lightningEffectHandler.hitEffects.fallback = Shared("Hit_Lightning", ColourOf(ElementType.Lightning));
        var strike = go.AddComponent<LightningStrikeVisualizer>();
        strike.effects.fallback = Shared("Strike_Lightning", ColourOf(ElementType.LightningDouble));
        handlers.lightningEffectHandler.strikeVisualizer = strike;
        handlers.darkEffectHandler = go.AddComponent<DarkEffectHandler>();
        var corruption = go.AddComponent<CorruptionVisualizer>();
        corruption.hitEffects.fallback = Shared("Hit_Dark", ColourOf(ElementType.Dark));
        handlers.darkEffectHandler.corruptionVisualizer = corruption;

        var enemy = go.AddComponent<Enemy>();
        enemy.EnemyType = boss ? EnemyType.Boss : EnemyType.Minion;
        enemy.hitbox = hitbox;
        enemy.visualsRoot = visuals.transform;
        return enemy;
    }

    /// <summary>Another player's body in a session: whose it is and its stats.</summary>
    public static GameplayPlayerIdentity Body(ulong client)
    {
        var go = Keep(new GameObject("Player_" + client));
        var identity = go.AddComponent<GameplayPlayerIdentity>();
        identity.OwnerClientId = client;
        identity.IsOwner = false;
        identity.stats = go.AddComponent<PlayerStats>();
        var health = go.AddComponent<PlayerHealthContainer>();
        health.MaxHealth = health.CurrentHealth = 100f;
        return identity;
    }

    private static GameObject Keep(GameObject go)
    {
        MissionObjects.Add(go);
        return go;
    }

    // An effect prefab the enemies share, made once.
    private static readonly Dictionary<string, GameObject> SharedEffects = new();

    private static GameObject Shared(string name, Color colour)
    {
        if (!SharedEffects.TryGetValue(name, out var go) || go == null) SharedEffects[name] = go = Effect(name, colour);
        return go;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The game's elements: its singles, doubles and pairs (not None).</summary>
    private static IEnumerable<ElementType> GameElementIds()
    {
        for (int id = 1; id <= 20; id++) yield return (ElementType)id;
    }

    private static readonly Dictionary<ElementType, Color> SingleColours = new()
    {
        [ElementType.Fire] = new Color(1f, 0.45f, 0.1f),
        [ElementType.Lightning] = new Color(0.45f, 0.75f, 1f),
        [ElementType.Acid] = new Color(0.55f, 0.9f, 0.2f),
        [ElementType.Ice] = new Color(0.6f, 0.9f, 1f),
        [ElementType.Dark] = new Color(0.55f, 0.2f, 0.8f),
    };

    /// <summary>A game element's colour: a single's own, a double's a shade deeper, a pair's the mix of its parts.</summary>
    public static Color ColourOf(ElementType e)
    {
        var parts = ElementCombiner.PartsOf(e);
        if (parts == null || parts.Count == 0) return Color.white;
        float r = 0f, g = 0f, b = 0f;
        foreach (var part in parts)
        {
            var c = SingleColours.TryGetValue(part, out var known) ? known : Color.white;
            r += c.r; g += c.g; b += c.b;
        }
        float k = parts.Count == 2 && parts[0] == parts[1] ? 0.85f : 1f;
        return new Color(r / parts.Count * k, g / parts.Count * k, b / parts.Count * k);
    }

    /// <summary>A game element's name: a single's own, "Double Fire", or "Fire Lightning" for a pair.</summary>
    private static string NameOf(ElementType e)
    {
        var parts = ElementCombiner.PartsOf(e);
        if (parts == null || parts.Count < 2) return e.ToString();
        return parts[0] == parts[1] ? "Double " + parts[0] : parts[0] + " " + parts[1];
    }

    private static string Bold(ElementType e)
    {
        var c = ColourOf(e);
        return $"<b><color=#{Channel(c.r)}{Channel(c.g)}{Channel(c.b)}>{NameOf(e)}</color></b>";
    }

    private static string Channel(float v) => ((int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2");

    /// <summary>"FireLightning" as "fire_lightning".</summary>
    private static string Snake(ElementType e)
    {
        var sb = new StringBuilder();
        foreach (var ch in e.ToString())
        {
            if (char.IsUpper(ch) && sb.Length > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    private static GameObject Node(string name, Transform parent, bool ui = false)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        if (ui) go.AddComponent<RectTransform>();
        return go;
    }

    private static LocalizeStringEvent Label(string name, Transform parent)
    {
        var go = Node(name, parent, ui: true);
        go.AddComponent<TextMeshProUGUI>();
        return go.AddComponent<LocalizeStringEvent>();
    }

    private static Material Mat(string name, Color colour)
    {
        var m = new Material((Shader)null) { name = name };
        m.SetColor("_Color", colour);
        return m;
    }

    private static Texture2D Tex(string name, int w, int h, Func<int, int, Color> pixel)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                t.SetPixel(x, y, pixel(x, y));
        t.Apply(false, false);
        return t;
    }

    private static Sprite SpriteOf(string name, Color colour)
    {
        var s = Sprite.Create(Tex(name, 16, 16, (x, y) => colour), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    /// <summary>A prefab's root, out of every scene; its parts are added after, so nothing in it wakes.</summary>
    private static GameObject AssetRoot(string name)
    {
        var go = new GameObject(name);
        // The stand-in's way to take a GameObject tree out of the scenes, as a prefab asset is.
        EngineLoop.MarkAsset(go);
        return go;
    }
}
