using System;

namespace SpellBrigadeElements.Core;

/// <summary>
/// The Earth and Air colour maps: any colour becomes a shade of brown (Earth) or sage (Air) of
/// its own brightness, and the tests that tell a colour the map gives.
/// </summary>
public static class ElementPalette
{
    // The base hues: Earth #B07A3D, Air #9EBF8A.
    private const float Er = 0.69f, Eg = 0.48f, Eb = 0.24f;
    private const float Ar = 0.62f, Ag = 0.75f, Ab = 0.54f;

    // Shades run from Low to Low + Span times the hue, by the source's brightness (clamped to 0..1),
    // so a black stays a dark brown and HDR colours top out at the lightest shade.
    private const float EarthLow = 0.25f, EarthSpan = 1.2f, AirLow = 0.3f, AirSpan = 1.0f;

    public static (float r, float g, float b) Earth(float r, float g, float b) => Shade(r, g, b, Er, Eg, Eb, EarthLow, EarthSpan);

    public static (float r, float g, float b) Air(float r, float g, float b) => Shade(r, g, b, Ar, Ag, Ab, AirLow, AirSpan);

    public static bool IsEarth(float r, float g, float b) => OnRamp(r, g, b, Er, Eg, Eb, EarthLow, EarthSpan);

    public static bool IsAir(float r, float g, float b) => OnRamp(r, g, b, Ar, Ag, Ab, AirLow, AirSpan);

    private static (float, float, float) Shade(float r, float g, float b, float hr, float hg, float hb, float low, float span)
    {
        float level = Math.Clamp(0.299f * r + 0.587f * g + 0.114f * b, 0f, 1f);
        if (float.IsNaN(level)) level = 0f;
        float k = low + span * level;
        return (hr * k, hg * k, hb * k);
    }

    /// <summary>True for a colour that is the hue scaled by a factor the map can give.</summary>
    private static bool OnRamp(float r, float g, float b, float hr, float hg, float hb, float low, float span)
    {
        const float Slack = 0.01f;
        float k = r / hr;
        if (float.IsNaN(k) || k < low - Slack || k > low + span + Slack) return false;
        return Math.Abs(g - hg * k) <= Slack && Math.Abs(b - hb * k) <= Slack;
    }
}
