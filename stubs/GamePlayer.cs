// Stand-in for the game's players and managers: the scene singletons, the player identities and their
// manager, a player's stats (each spell's element and infusions), the player's health and health bar,
// and the manager that applies infusions.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;
using Object = UnityEngine.Object;

/// <summary>A scene's one object of a kind, found when first asked for.</summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = Object.FindObjectOfType<T>();
            return _instance;
        }
    }
}

/// <summary>The networked kind of scene singleton.</summary>
public class NetworkSingleton<T> : Singleton<T> where T : MonoBehaviour
{
}

/// <summary>Every player in the session.</summary>
public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    public Il2CppGeneric.List<GameplayPlayerIdentity> Identities = new();

    /// <summary>The player this copy of the game controls, or null.</summary>
    public GameplayPlayerIdentity LocalIdentity
    {
        get
        {
            foreach (var identity in Identities)
                if (identity != null && identity.IsOwner) return identity;
            return null;
        }
    }
}

/// <summary>A player's body: whose it is, and its stats. It joins the manager's list while enabled.</summary>
public class GameplayPlayerIdentity : MonoBehaviour
{
    public ulong OwnerClientId;
    public bool IsOwner;
    public PlayerStats stats;

    private void OnEnable()
    {
        var manager = GameplayPlayerManager.Instance;
        if (manager != null && !manager.Identities.Contains(this)) manager.Identities.Add(this);
    }

    private void OnDisable()
    {
        var manager = GameplayPlayerManager.Instance;
        if (manager != null) manager.Identities.Remove(this);
    }
}

/// <summary>One equipped spell's attributes.</summary>
public class SpellAttributes : Il2CppSystem.Object
{
    public ElementType Element { get; private set; }
    public int Level = 1;

    public void SetElement(ElementType element) => Element = element;
}

/// <summary>A player's spells with their attributes; the cached copy of their elements feeds the HUD and the popups.</summary>
public class PlayerStats : MonoBehaviour
{
    public Il2CppGeneric.List<SpellType> equippedSpells = new();
    public Il2CppGeneric.Dictionary<SpellType, SpellAttributes> attributeForSpells = new();
    public Il2CppGeneric.Dictionary<SpellType, ElementType> cachedElements = new();
    public float criticalChance;
    public float criticalDamage = 2f;

    public void EquipSpell(SpellType spell)
    {
        if (attributeForSpells.ContainsKey(spell)) return;
        equippedSpells.Add(spell);
        attributeForSpells.Add(spell, new SpellAttributes());
        CreateCachedSpellStats();
    }

    public Il2CppGeneric.List<SpellType> GetEquippedSpells() => equippedSpells;

    public ElementType GetElement(SpellType spellType)
        => attributeForSpells.TryGetValue(spellType, out var attributes) && attributes != null ? attributes.Element : ElementType.None;

    /// <summary>The element a spell of currentElement gets when newElement is added, by the game's table;
    /// an addition the table doesn't have keeps the element (or, on a spell with none, takes the new one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ElementType GetInfusedElement(ElementType currentElement, ElementType newElement)
    {
        var combined = currentElement == ElementType.None
            ? ElementCombiner.Combine(newElement)
            : ElementCombiner.Combine(currentElement, newElement);
        if (combined.HasValue) return combined.Value;
        return currentElement == ElementType.None ? newElement : currentElement;
    }

    /// <summary>Rebuilds the cached elements from the attributes, then refreshes what shows them.</summary>
    public void CreateCachedSpellStats()
    {
        var cache = new Il2CppGeneric.Dictionary<SpellType, ElementType>();
        foreach (var spell in equippedSpells) cache.Add(spell, GetElement(spell));
        cachedElements = cache;
        foreach (var frame in Object.FindObjectsOfType<SpellFrameVisualizer>())
            if (frame.playerStats == this) frame.Refresh();
        var popups = Singleton<DamagePopupFactory>.Instance;
        if (popups != null) popups.RefreshPools();
    }
}

/// <summary>Adds infusions to the local player's spells.</summary>
public class ImprovementsManager : NetworkSingleton<ImprovementsManager>
{
    public void AddSpellInfusion(SpellType spellType, ElementType element)
    {
        var manager = GameplayPlayerManager.Instance;
        var stats = manager == null ? null : manager.LocalIdentity?.stats;
        if (stats == null || !stats.attributeForSpells.TryGetValue(spellType, out var attributes) || attributes == null) return;
        attributes.SetElement(stats.GetInfusedElement(attributes.Element, element));
        stats.CreateCachedSpellStats();
    }
}

/// <summary>A player's health. Damage is taken where the player is owned.</summary>
public class PlayerHealthContainer : HealthContainer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealthOnOwner(float amount, DamageInfo damageInfo)
    {
        if (!IsLocalPlayer()) return;
        RemoveHealth(amount, damageInfo);
    }

    public bool IsLocalPlayer()
    {
        var identity = GetComponentInParent<GameplayPlayerIdentity>();
        return identity != null && identity.IsOwner;
    }
}

/// <summary>The local player's health bar.</summary>
public class PlayerHealthDisplay : MonoBehaviour
{
    public Slider bar;
    public PlayerHealthContainer healthContainer;

    private void Update()
    {
        if (bar == null || healthContainer == null) return;
        bar.maxValue = healthContainer.MaxHealth;
        bar.value = healthContainer.CurrentHealth;
    }
}
