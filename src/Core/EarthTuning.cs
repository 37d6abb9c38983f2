namespace SpellBrigadeElements.Core;

/// <summary>Tuning for the Earth element's cracks and bursts, its Stoneskin shield and its pairs.</summary>
public sealed class EarthTuning
{
    public float CrackDelay { get; set; } = 1.0f;
    public float BurstRadius { get; set; } = 2.0f;
    /// <summary>The first burst's damage as a share of the hit that made the crack.</summary>
    public float BurstDamageFactor { get; set; } = 0.3f;
    public float SecondBurstDelay { get; set; } = 0.5f;
    /// <summary>Earth + Earth: the second burst's damage as a share of the first.</summary>
    public float SecondBurstFactor { get; set; } = 0.6f;
    public float PerEnemyCooldown { get; set; } = 0.5f;
    public float BurstShield { get; set; } = 1.5f;
    /// <summary>
    /// Zero or less turns the cap off.
    /// </summary>
    public float BurstHitCooldown { get; set; } = 0.45f;
    public int MaxPendingCracks { get; set; } = 40;
    /// <summary>
    /// Zero or less means no limit.
    /// </summary>
    public int BurstMaxTargets { get; set; } = 4;
    public float ShieldPerBurst { get; set; } = 40f;
    public float MaxShield { get; set; } = 200f;
    public float MaxShieldDouble { get; set; } = 320f;
    public float ShieldHoldSeconds { get; set; } = 5f;
    public float ShieldFadeSeconds { get; set; } = 1.5f;
    /// <summary>Earth + Lightning: most other enemies that get a crack of their own.</summary>
    public int FaultCracks { get; set; } = 2;
    public float FaultRadius { get; set; } = 4f;
    public float FaultDamageShare { get; set; } = 0.5f;
    /// <summary>Magma: the share of the remaining burn the burst cashes in.</summary>
    public float MagmaBurnShare { get; set; } = 0.5f;
    public float ShatterFrozen { get; set; } = 2f;
    public float ShatterChilled { get; set; } = 1.5f;
    /// <summary>Sinkhole: seconds the mud stays (0 = none).</summary>
    public float SinkholeSeconds { get; set; } = 3f;
}
