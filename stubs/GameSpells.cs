// Stand-in for the game's spells: the spell ids, each spell's configuration with its projectile prefabs
// and icons by element, casting (the element roll, the projectile pool and its reset, the hit, auto-cast),
// and the spell and map objects the plugin reads (fist, bomb, dice, the map tornado).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;
using Object = UnityEngine.Object;

public enum SpellType
{
    Clap = 0,
    Fireball = 1,
    Gust = 2,
    Dice = 3,
    Fist = 4,
    BombLauncher = 5,
    EnergyZone = 6,
    Bell = 7,
    Boomerang = 8,
    Beam = 9,
    Orb = 10,
    Meteor = 11,
}

/// <summary>A spell's data: its projectiles, its icons and its damage.</summary>
public class SpellConfiguration : ScriptableObject
{
    public SpellType SpellType;
    public SpellPrefabContainer PrefabContainer;
    public SpellIconContainer IconContainer;
    public float Damage = 10f;

    /// <summary>The loaded configuration of a spell, or null.</summary>
    public static SpellConfiguration Find(SpellType spell)
    {
        foreach (var config in Resources.FindObjectsOfTypeAll<SpellConfiguration>())
            if (config.SpellType == spell) return config;
        return null;
    }
}

/// <summary>A spell's projectile prefab for each element; the default one for the rest.</summary>
public class SpellPrefabContainer : ScriptableObject
{
    public GameObject DefaultPrefab;
    public Il2CppGeneric.Dictionary<ElementType, GameObject> elementalPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(ElementType element)
        => element != ElementType.None && elementalPrefabs.TryGetValue(element, out var prefab) && prefab != null ? prefab : DefaultPrefab;
}

/// <summary>A spell's icon for each element; the default one for the rest.</summary>
public class SpellIconContainer : ScriptableObject
{
    public Sprite defaultIcon;
    public Il2CppGeneric.Dictionary<ElementType, Sprite> icons = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetIcon(ElementType element)
        => icons.TryGetValue(element, out var icon) && icon != null ? icon : defaultIcon;
}

/// <summary>Rolls whether a cast carries its spell's element: each element the game has a chance for.</summary>
public class RandomElementDeterminer : MonoBehaviour
{
    public PlayerStats playerStats;
    public Il2CppGeneric.Dictionary<ElementType, float> elementChances = AllCertain();

    private static Il2CppGeneric.Dictionary<ElementType, float> AllCertain()
    {
        var chances = new Il2CppGeneric.Dictionary<ElementType, float>();
        foreach (var element in ElementCombiner.GameElements) chances.Add(element, 1f);
        return chances;
    }

    /// <summary>The cast's element: the spell's, or Normal when the roll misses. An element with no
    /// chance listed has no entry, and the lookup throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ElementType Determine(SpellType spellType)
    {
        var element = playerStats.GetElement(spellType);
        float chance = elementChances[element];
        return chance >= 1f || Random.Range(0f, 1f) < chance ? element : ElementType.Normal;
    }
}

/// <summary>Clears a pooled projectile's trail and particles before it flies again.</summary>
public class TrailAndParticleResetter : MonoBehaviour
{
    public TrailRenderer trailRenderer;
    public Il2CppGeneric.List<ParticleSystem> particleSystems;

    // Each projectile collects its own trail and particle systems when it wakes.
    private void Awake()
    {
        trailRenderer = GetComponentInChildren<TrailRenderer>(true);
        particleSystems = new Il2CppGeneric.List<ParticleSystem>();
        foreach (var system in GetComponentsInChildren<ParticleSystem>(true)) particleSystems.Add(system);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        trailRenderer.Clear();
        foreach (var system in particleSystems)
        {
            // The engine refuses a call on a destroyed object.
            if (system == null) throw new System.NullReferenceException("The object of type 'ParticleSystem' has been destroyed but you are still trying to access it.");
            system.Clear(true);
        }
    }
}

/// <summary>An effect that destroys its object once it has played.</summary>
public class DestroyAfterPlaying : MonoBehaviour
{
    public float lifetime = 0.5f;

    private void OnEnable() => Object.Destroy(gameObject, lifetime);
}

/// <summary>A player's casting: a cast rolls the element, flies a pooled projectile and lands the hit.
/// With auto-cast on, each equipped spell hits the nearest enemy once per interval.</summary>
public class SpellCaster : MonoBehaviour
{
    public PlayerStats playerStats;
    public RandomElementDeterminer elementDeterminer;
    public bool autoCast;
    public float castInterval = 1f;
    private float _nextCast;
    private readonly System.Collections.Generic.Dictionary<GameObject, System.Collections.Generic.List<GameObject>> _pools = new();

    public void Cast(SpellType spell, Enemy target, float damage)
    {
        if (playerStats == null || target == null || target.hitbox == null) return;
        var element = elementDeterminer != null ? elementDeterminer.Determine(spell) : playerStats.GetElement(spell);
        var config = SpellConfiguration.Find(spell);
        var container = config == null ? null : config.PrefabContainer;
        var projectile = Spawn(container == null ? null : container.GetPrefab(element), target.transform.position);
        // A wind spell's projectile sounds like its element.
        var sound = projectile == null ? null : projectile.GetComponent<TornadoSoundPlayer>();
        if (sound != null) sound.SetElementParameter(element);
        var identity = GetComponent<GameplayPlayerIdentity>();
        var hit = new PlayerSpellDamageInfo(identity == null ? 0UL : identity.OwnerClientId, spell, new IPlayerStats(playerStats.Pointer))
        {
            Damage = damage,
            Element = element,
            CriticalChance = playerStats.criticalChance,
        };
        target.hitbox.Hit(hit);
        if (projectile != null) projectile.SetActive(false);   // landed: back to the pool
    }

    /// <summary>An idle projectile of this prefab, reset, or a new one.</summary>
    private GameObject Spawn(GameObject prefab, Vector3 at)
    {
        if (prefab == null) return null;
        if (!_pools.TryGetValue(prefab, out var pool)) _pools[prefab] = pool = new System.Collections.Generic.List<GameObject>();
        pool.RemoveAll(p => p == null);
        foreach (var pooled in pool)
        {
            if (pooled.activeSelf) continue;
            pooled.transform.position = at;
            pooled.SetActive(true);
            var resetter = pooled.GetComponent<TrailAndParticleResetter>();
            if (resetter != null) resetter.Reset();
            return pooled;
        }
        var made = Object.Instantiate(prefab);
        made.transform.position = at;
        pool.Add(made);
        return made;
    }

    private void Update()
    {
        if (!autoCast || playerStats == null || Time.time < _nextCast) return;
        _nextCast = Time.time + castInterval;
        foreach (var spell in playerStats.GetEquippedSpells())
        {
            var target = Nearest();
            if (target == null) return;
            var config = SpellConfiguration.Find(spell);
            Cast(spell, target, config == null ? 10f : config.Damage);
        }
    }

    private Enemy Nearest()
    {
        Enemy nearest = null;
        float best = float.MaxValue;
        var at = transform.position;
        for (int i = 0; i < Enemy.AllEnemies.Count; i++)
        {
            var enemy = Enemy.AllEnemies[i];
            if (enemy == null || enemy.hitbox == null || enemy.hitbox.HealthContainer == null || enemy.hitbox.HealthContainer.IsDead) continue;
            var p = enemy.transform.position;
            float d = (p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z);
            if (d < best) { best = d; nearest = enemy; }
        }
        return nearest;
    }
}

/// <summary>The fist spell's controller and its data.</summary>
public class FistController : MonoBehaviour
{
    public FistConfiguration configuration;
}

public class FistConfiguration : ScriptableObject
{
    public SpellPrefabContainer VisualsPrefabContainer;
}

/// <summary>A bomb launcher's bomb and its data.</summary>
public class BombLauncherBomb : MonoBehaviour
{
    public BombConfiguration configuration;
}

public class BombConfiguration : ScriptableObject
{
    public SpellPrefabContainer PrefabContainer;
}

/// <summary>The dice spell's die: its glow and the effects it shows.</summary>
public class Dice : MonoBehaviour
{
    public Color emissionColor = Color.white;
    public GameObject dangerIndicator;
    public GameObject explosionVfx;
    public GameObject chargeVfx;
}

/// <summary>The elements the map's tornado can carry.</summary>
public enum Element
{
    Normal = 0,
    Fire = 1,
    Air = 6,
}

/// <summary>The map's tornado, with a look for each element it can carry.</summary>
public class Tornado : MonoBehaviour
{
    public Il2CppGeneric.List<ElementalTornadoVisual> elementalTornadoVisuals = new();
}

public class ElementalTornadoVisual : Il2CppSystem.Object
{
    public Element ElementType;
    public GameObject TornadoVisual;
}

/// <summary>The tornado's sound, whose element parameter picks the element's layer.</summary>
public class TornadoSoundPlayer : MonoBehaviour
{
    public float elementParameter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetElementParameter(ElementType elementType) => elementParameter = (float)(int)elementType;
}
