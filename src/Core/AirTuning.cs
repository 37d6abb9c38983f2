/*
 * Mutable settings with defaults for the Air element's lifts, juggles, slams and landings;
 * Airborne takes them as an argument on each call and keeps no copy, so a change applies from the
 * next hit or landing.
 */
namespace SpellBrigadeElements.Core;

/// <summary>Tuning for the Air element's lifts, juggles, slams and landings.</summary>
public sealed class AirTuning
{
    public float LiftSeconds { get; set; } = 0.8f;
    public float LiftHeight { get; set; } = 1.6f;
    public float DamageTakenBonus { get; set; } = 0.2f;
    public float ThudRadius { get; set; } = 1.8f;
    /// <summary>
    /// Multiplier on the lifting hit's damage for an ordinary landing, also scaled by the lift's
    /// scale.
    /// </summary>
    public float ThudDamage { get; set; } = 0.35f;
    /// <summary>
    /// Seconds after landing before the target can be freshly lifted, multiplied by the lift's
    /// scale.
    /// </summary>
    public float RelandImmunity { get; set; } = 2f;
    public float JuggleExtraSeconds { get; set; } = 0.45f;
    public float JuggleExtraHeight { get; set; } = 0.5f;
    /// <summary>
    /// Hit count at which a juggle turns into a slam; values below 2 are treated as 2.
    /// </summary>
    public int JugglesForSlam { get; set; } = 3;
    public float SlamFallSeconds { get; set; } = 0.18f;
    public float SlamRadius { get; set; } = 3.2f;
    public float SlamDamage { get; set; } = 1.5f;
    public float LandingHitCooldown { get; set; } = 0.5f;
    public int ThudMaxTargets { get; set; } = 6;
    public int SlamMaxTargets { get; set; } = 8;
    public float ThermalHeight { get; set; } = 2f;
    public float ThermalAirtime { get; set; } = 1.3f;
    public float RodStrikeDamage { get; set; } = 0.6f;
    public float AcidRainSeconds { get; set; } = 3f;
    public float HailExtraSeconds { get; set; } = 0.4f;
    public float HailThudFactor { get; set; } = 1.5f;
    public float DropZoneThudFactor { get; set; } = 2f;
    public float EliteHeightFactor { get; set; } = 0.5f;
    /// <summary>
    /// Cap on targets in the air at once; values below 1 are treated as 1.
    /// </summary>
    public int MaxAirborne { get; set; } = 60;
}
