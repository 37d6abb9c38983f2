// Stand-in for the game's combat: damage infos, hitboxes and health containers, enemies, and the
// element effects a hit applies (burn, chill and freeze, acid, lightning strikes, corruption) with their
// handlers and visualizers.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;
using Object = UnityEngine.Object;

/// <summary>One hit: how much, of which element, and its chance to crit.</summary>
public class DamageInfo : Il2CppSystem.Object
{
    public float Damage;
    public ElementType Element;
    public float CriticalChance;

    public bool IsFromEnemy() => TryCast<EnemyDamageInfo>() != null;

    /// <summary>A copy of this hit, of the same kind, with the same values.</summary>
    public virtual DamageInfo ShallowClone() => CopyTo(new DamageInfo());

    protected DamageInfo CopyTo(DamageInfo copy)
    {
        copy.Damage = Damage;
        copy.Element = Element;
        copy.CriticalChance = CriticalChance;
        return copy;
    }
}

/// <summary>A hit of a player's spell.</summary>
public class PlayerSpellDamageInfo : DamageInfo
{
    public ulong OwnerClientId;
    public SpellType Spell;
    public IPlayerStats PlayerStats;

    public PlayerSpellDamageInfo(ulong ownerClientId, SpellType spell, IPlayerStats playerStats)
    {
        OwnerClientId = ownerClientId;
        Spell = spell;
        PlayerStats = playerStats;
    }

    public override DamageInfo ShallowClone() => CopyTo(new PlayerSpellDamageInfo(OwnerClientId, Spell, PlayerStats));
}

/// <summary>A hit an enemy deals.</summary>
public class EnemyDamageInfo : DamageInfo
{
    public override DamageInfo ShallowClone() => CopyTo(new EnemyDamageInfo());
}

/// <summary>The player-stats interface, as interop hands it out: a view of the object behind a pointer.</summary>
public class IPlayerStats : Il2CppSystem.Object
{
    /// <summary>The stats behind the pointer; null when that object is gone.</summary>
    public readonly PlayerStats Stats;

    public IPlayerStats(System.IntPtr pointer) => Stats = FromPointer(pointer)?.TryCast<PlayerStats>();
}

/// <summary>Where a body can be hit.</summary>
public class Hitbox : MonoBehaviour
{
    public HealthContainer HealthContainer;

    /// <summary>A hit: crit roll, the damage off the health (recorded and shown for an enemy), then the element's effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(DamageInfo damageInfo)
    {
        var container = HealthContainer;
        if (damageInfo == null || container == null || container.IsDead) return;
        float amount = damageInfo.Damage;
        bool critical = damageInfo.CriticalChance > 0f && Random.Range(0f, 1f) < damageInfo.CriticalChance;
        if (critical) amount *= damageInfo.TryCast<PlayerSpellDamageInfo>()?.PlayerStats?.Stats?.criticalDamage ?? 2f;
        var enemy = container.TryCast<EnemyHealthContainer>();
        float dealt = enemy != null ? enemy.TakeDamage(amount, damageInfo, critical) : container.RemoveHealth(amount, damageInfo);
        var executor = Singleton<ElementEffectExecutor>.Instance;
        if (executor != null) executor.Execute(dealt, damageInfo, container);
    }
}

/// <summary>How a hit of an element works on corruption.</summary>
public enum CorruptionElementBehaviour
{
    None = 0,
    Corrupts = 1,
}

/// <summary>A body's health.</summary>
public class HealthContainer : MonoBehaviour
{
    public float MaxHealth = 100f;
    public float CurrentHealth = 100f;
    public DamageInfo LastDamageInfo;

    // The game's corruption tables: Dark and its double and pairs corrupt, by this share of their damage.
    private static readonly Il2CppGeneric.Dictionary<ElementType, CorruptionElementBehaviour> Behaviours = new();
    private static readonly Il2CppGeneric.Dictionary<ElementType, float> Factors = new();

    static HealthContainer()
    {
        foreach (var element in ElementCombiner.GameElements)
        {
            var parts = ElementCombiner.PartsOf(element);
            int dark = 0;
            if (parts != null) foreach (var part in parts) if (part == ElementType.Dark) dark++;
            Behaviours.Add(element, dark > 0 ? CorruptionElementBehaviour.Corrupts : CorruptionElementBehaviour.None);
            Factors.Add(element, dark == 0 ? 0f : parts.Count == dark ? dark : 0.5f);
        }
    }

    public bool IsDead => CurrentHealth <= 0f;

    /// <summary>Takes the damage off the health (not below zero); returns the damage dealt.</summary>
    public virtual float RemoveHealth(float amount, DamageInfo damageInfo)
    {
        if (amount < 0f) amount = 0f;
        CurrentHealth = Mathf.Max(0f, CurrentHealth - amount);
        LastDamageInfo = damageInfo;
        return amount;
    }

    /// <summary>How much corruption a hit of this element builds per point of damage; an enemy's hit builds none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetCorruptionFactorForElement(ElementType elementType, DamageInfo damageInfo)
    {
        if (damageInfo != null && damageInfo.IsFromEnemy()) return 0f;
        return Factors.TryGetValue(elementType, out var factor) ? factor : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CorruptionElementBehaviour GetCorruptionElementBehaviourForElement(ElementType elementType)
        => Behaviours.TryGetValue(elementType, out var behaviour) ? behaviour : CorruptionElementBehaviour.None;
}

/// <summary>An enemy's health: every damage it takes is recorded, reported and shown as a number.</summary>
public class EnemyHealthContainer : HealthContainer
{
    /// <summary>Every damage an enemy takes: the enemy, the amount and the hit.</summary>
    public static event System.Action<Enemy, float, DamageInfo> DamageTaken;

    /// <summary>Acid on the enemy makes it take more.</summary>
    public override float RemoveHealth(float amount, DamageInfo damageInfo)
    {
        var acid = GetComponentInChildren<AcidEffectHandler>();
        if (acid != null) amount *= acid.DamageFactor;
        return base.RemoveHealth(amount, damageInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecordDamageDealtToEnemy(float damage, DamageInfo damageSource)
        => DamageTaken?.Invoke(GetComponent<Enemy>(), damage, damageSource);

    /// <summary>Damage from a hit or an effect: off the health, recorded, shown; the enemy dies at zero.</summary>
    public float TakeDamage(float amount, DamageInfo damageInfo, bool isCritical)
    {
        if (IsDead) return 0f;
        float dealt = RemoveHealth(amount, damageInfo);
        RecordDamageDealtToEnemy(dealt, damageInfo);
        var popups = Singleton<DamagePopupFactory>.Instance;
        var popup = popups == null ? null : popups.CreateEnemyDamagePopup(damageInfo?.Element ?? ElementType.Normal, isCritical);
        if (popup != null) popup.Show(dealt, transform.position);
        if (IsDead) GetComponent<Enemy>()?.Die();
        return dealt;
    }
}

public enum EnemyType
{
    Minion = 0,
    Boss = 2,
}

/// <summary>An enemy. The living ones are listed in AllEnemies.</summary>
public class Enemy : MonoBehaviour
{
    public static Il2CppGeneric.List<Enemy> AllEnemies = new();

    public EnemyType EnemyType;
    public Hitbox hitbox;
    /// <summary>The model, moved on its own (lifted, shaken) without moving the enemy.</summary>
    public Transform visualsRoot;

    private void OnEnable()
    {
        if (!AllEnemies.Contains(this)) AllEnemies.Add(this);
    }

    private void OnDisable() => AllEnemies.Remove(this);

    public void Die()
    {
        AllEnemies.Remove(this);
        Object.Destroy(gameObject);
    }
}

/// <summary>Applies a hit's element to its target: each part of the element has its effect.</summary>
public class ElementEffectExecutor : Singleton<ElementEffectExecutor>
{
    public ElementEffectConfiguration configuration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Execute(float damage, DamageInfo damageInfo, HealthContainer targetHealthContainer)
    {
        if (damageInfo == null || targetHealthContainer == null || targetHealthContainer.IsDead) return;
        var handlers = targetHealthContainer.GetComponentInChildren<ElementEffectHandlers>();
        if (handlers == null) return;
        var element = damageInfo.Element;
        var parts = ElementCombiner.PartsOf(element);   // none for an element the game doesn't know: no effect
        if (parts != null)
        {
            int fire = 0, lightning = 0, acid = 0, ice = 0;
            foreach (var part in parts)
            {
                if (part == ElementType.Fire) fire++;
                else if (part == ElementType.Lightning) lightning++;
                else if (part == ElementType.Acid) acid++;
                else if (part == ElementType.Ice) ice++;
            }
            var burn = handlers.fireEffectHandler;
            if (fire > 0 && burn != null) burn.Burn(burn.burnTicks * fire, damage * burn.burnDamageShare, damageInfo);
            if (ice > 0 && handlers.iceEffectHandler != null) handlers.iceEffectHandler.Chill(ice);
            var acidSettings = configuration == null ? null : configuration.AcidEffectConfiguration;
            if (acid > 0 && handlers.acidEffectHandler != null && acidSettings != null)
                handlers.acidEffectHandler.Poison(acidSettings.AcidDuration * acid, acidSettings.ResistanceReduction);
            var strike = handlers.lightningEffectHandler;
            if (lightning > 0 && strike != null)
            {
                strike.Strike(damage, damageInfo);
                if (lightning > 1) strike.SpawnLightningDoubleStrike(damage * strike.doubleStrikeShare, damageInfo);
            }
        }
        if (handlers.darkEffectHandler != null
            && targetHealthContainer.GetCorruptionElementBehaviourForElement(element) == CorruptionElementBehaviour.Corrupts)
            handlers.darkEffectHandler.AddCorruption(damage * targetHealthContainer.GetCorruptionFactorForElement(element, damageInfo), element);
    }
}

/// <summary>The element effects' settings.</summary>
public class ElementEffectConfiguration : ScriptableObject
{
    public AcidEffectConfiguration AcidEffectConfiguration = new();
}

public class AcidEffectConfiguration : Il2CppSystem.Object
{
    /// <summary>The extra share of damage an enemy in acid takes.</summary>
    public float ResistanceReduction = 0.25f;
    public float AcidDuration = 3f;
}

/// <summary>An enemy's element effect handlers.</summary>
public class ElementEffectHandlers : MonoBehaviour
{
    public FireEffectHandler fireEffectHandler;
    public IceEffectHandler iceEffectHandler;
    public AcidEffectHandler acidEffectHandler;
    public LightningEffectHandler lightningEffectHandler;
    public DarkEffectHandler darkEffectHandler;
}

/// <summary>Burning: a number of ticks left, each dealing damagePerTick as Fire.</summary>
public class FireEffectHandler : MonoBehaviour
{
    public int burnTicks = 4;
    public float burnDamageShare = 0.25f;
    public float tickInterval = 0.5f;
    public int numberOfTicks;
    public float damagePerTick;
    private float _nextTick;
    private DamageInfo _source;

    /// <summary>Adds ticks; a burn already going keeps its pace and the stronger tick.</summary>
    public void Burn(int ticks, float perTick, DamageInfo source)
    {
        if (ticks <= 0) return;
        if (numberOfTicks <= 0) _nextTick = Time.time + tickInterval;
        numberOfTicks += ticks;
        damagePerTick = Mathf.Max(damagePerTick, perTick);
        _source = source;
    }

    public void StopBurning()
    {
        numberOfTicks = 0;
        damagePerTick = 0f;
        _source = null;
    }

    private void Update()
    {
        var health = GetComponentInParent<EnemyHealthContainer>();
        while (numberOfTicks > 0 && Time.time >= _nextTick && health != null && !health.IsDead)
        {
            _nextTick += tickInterval;
            numberOfTicks--;
            var tick = _source == null ? new DamageInfo() : _source.ShallowClone();
            tick.Damage = damagePerTick;
            tick.Element = ElementType.Fire;
            tick.CriticalChance = 0f;
            health.TakeDamage(damagePerTick, tick, false);
        }
        if (numberOfTicks <= 0) StopBurning();
    }
}

/// <summary>Chill slows; enough chills freeze (unless the enemy is immune) for a while.</summary>
public class IceEffectHandler : MonoBehaviour
{
    public FreezeStateHandler freezeStateHandler;
    public float chillSeconds = 2f;
    public int chillsToFreeze = 3;
    public float freezeSeconds = 1.5f;
    public bool isSlowedDown;
    public float endFreezeTime;
    private float _slowedUntil;
    private int _chills;
    private bool _frozen;

    public void Chill(int stacks)
    {
        isSlowedDown = true;
        _slowedUntil = Time.time + chillSeconds;
        _chills += stacks;
        if (_chills < chillsToFreeze) return;
        _chills = 0;
        Freeze(freezeSeconds);
    }

    public void Freeze(float seconds)
    {
        if (freezeStateHandler == null || freezeStateHandler.IsImmune) return;
        if (!_frozen) freezeStateHandler.AddFreezeStack(this);
        _frozen = true;
        endFreezeTime = Mathf.Max(endFreezeTime, Time.time + seconds);
    }

    public void StopFreeze()
    {
        endFreezeTime = 0f;
        if (!_frozen) return;
        _frozen = false;
        if (freezeStateHandler != null) freezeStateHandler.RemoveFreezeStack(this);
    }

    private void Update()
    {
        if (_frozen && Time.time >= endFreezeTime) StopFreeze();
        if (isSlowedDown && Time.time >= _slowedUntil) isSlowedDown = false;
    }
}

/// <summary>Acid: for a while the enemy's resistance is cut, so it takes more damage.</summary>
public class AcidEffectHandler : MonoBehaviour
{
    public float resistanceReduction;
    public float poisonedUntil;

    public void Poison(float duration, float resistanceReduction)
    {
        this.resistanceReduction = Time.time < poisonedUntil ? Mathf.Max(this.resistanceReduction, resistanceReduction) : resistanceReduction;
        poisonedUntil = Mathf.Max(poisonedUntil, Time.time + duration);
    }

    public float DamageFactor => Time.time < poisonedUntil ? 1f + resistanceReduction : 1f;
}

/// <summary>Lightning: a strike that jumps on to the nearest other enemy; a double strikes twice.</summary>
public class LightningEffectHandler : MonoBehaviour
{
    public float chainShare = 0.5f;
    public float doubleStrikeShare = 0.5f;
    public ElementalPrefabs hitEffects = new();
    public LightningStrikeVisualizer strikeVisualizer;

    public void Strike(float damage, DamageInfo damageInfo)
    {
        PlayHitEffect(damageInfo.Element);
        var distributor = Singleton<ElectricityDistributor>.Instance;
        if (distributor != null) distributor.Distribute(GetComponentInParent<Enemy>(), damage * chainShare, damageInfo);
    }

    /// <summary>A second bolt on this enemy.</summary>
    public void SpawnLightningDoubleStrike(float damage, DamageInfo damageInfo)
    {
        if (strikeVisualizer != null) strikeVisualizer.PlayEffect(damageInfo.Element);
        var health = GetComponentInParent<EnemyHealthContainer>();
        if (health == null || health.IsDead) return;
        var bolt = damageInfo.ShallowClone();
        bolt.Damage = damage;
        health.TakeDamage(damage, bolt, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHitEffect(ElementType element) => hitEffects.Play(element, transform, 0.5f);
}

/// <summary>Carries lightning from one enemy to the nearest other one in range.</summary>
public class ElectricityDistributor : Singleton<ElectricityDistributor>
{
    public float range = 4f;
    public ElementalPrefabs linePrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetLinePrefab(ElementType element) => linePrefabs.For(element);

    public void Distribute(Enemy from, float damage, DamageInfo damageInfo)
    {
        if (from == null || damage <= 0f) return;
        Enemy next = null;
        float best = range * range;
        var at = from.transform.position;
        for (int i = 0; i < Enemy.AllEnemies.Count; i++)
        {
            var other = Enemy.AllEnemies[i];
            if (other == null || other == from || other.hitbox == null || other.hitbox.HealthContainer == null || other.hitbox.HealthContainer.IsDead) continue;
            var p = other.transform.position;
            float d = (p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z);
            if (d <= best) { best = d; next = other; }
        }
        var health = next == null ? null : next.hitbox.HealthContainer.TryCast<EnemyHealthContainer>();
        if (health == null) return;
        var line = GetLinePrefab(damageInfo.Element);
        if (line != null) Object.Destroy(Object.Instantiate(line, from.transform), 0.3f);
        var jump = damageInfo.ShallowClone();
        jump.Damage = damage;
        health.TakeDamage(damage, jump, false);
    }
}

/// <summary>The flash of a lightning strike.</summary>
public class LightningStrikeVisualizer : MonoBehaviour
{
    public ElementalPrefabs effects = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEffect(ElementType element) => effects.Play(element, transform, 0.5f);
}

/// <summary>Corruption builds up with Dark hits; once it reaches the enemy's health the enemy turns for a while.</summary>
public class DarkEffectHandler : MonoBehaviour
{
    public float corruption;
    public float corruptSeconds = 6f;
    public float corruptedUntil;
    public CorruptionVisualizer corruptionVisualizer;

    public void AddCorruption(float amount, ElementType elementType)
    {
        if (corruptionVisualizer != null) corruptionVisualizer.PlayHitEffect(elementType);
        if (amount <= 0f || IsCorrupted()) return;
        corruption += amount;
        var health = GetComponentInParent<HealthContainer>();
        if (health != null && corruption >= health.CurrentHealth) Corrupt();
    }

    public void Corrupt()
    {
        corruption = 0f;
        corruptedUntil = Time.time + corruptSeconds;
    }

    public bool IsCorrupted() => Time.time < corruptedUntil;
}

public class CorruptionVisualizer : MonoBehaviour
{
    public ElementalPrefabs hitEffects = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHitEffect(ElementType elementType) => hitEffects.Play(elementType, transform, 0.5f);
}

/// <summary>Holds an enemy still: frozen while any source holds a stack; a thawed enemy is immune for a moment.</summary>
public class FreezeStateHandler : MonoBehaviour
{
    public bool alwaysImmune;
    public float immunitySeconds = 1f;
    private float _immuneUntil;
    private Il2CppGeneric.List<Il2CppSystem.Object> _stacks = new();

    private void Awake() => _stacks = new Il2CppGeneric.List<Il2CppSystem.Object>();   // a copy's own list

    public bool IsFrozen => _stacks.Count > 0;

    public bool IsImmune => alwaysImmune || Time.time < _immuneUntil;

    public void AddFreezeStack(Il2CppSystem.Object source)
    {
        if (source != null && !_stacks.Contains(source)) _stacks.Add(source);
    }

    public void RemoveFreezeStack(Il2CppSystem.Object source)
    {
        if (!_stacks.Remove(source) || _stacks.Count > 0) return;
        _immuneUntil = Time.time + immunitySeconds;
    }
}

/// <summary>An effect prefab for each element, or a fallback; playing one spawns it for a while.</summary>
public class ElementalPrefabs : Il2CppSystem.Object
{
    public Il2CppGeneric.Dictionary<ElementType, GameObject> prefabs = new();
    public GameObject fallback;

    public GameObject For(ElementType element)
        => prefabs.TryGetValue(element, out var prefab) && prefab != null ? prefab : fallback;

    public void Play(ElementType element, Transform at, float seconds)
    {
        var prefab = For(element);
        if (prefab != null && at != null) Object.Destroy(Object.Instantiate(prefab, at), seconds);
    }
}
