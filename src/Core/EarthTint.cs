using System;

namespace SpellBrigadeElements.Core;

/// <summary>Turns a pixel brown, keeping its brightness: the tint of the Earth sprite copies.</summary>
public static class EarthTint
{
    private const float Br = 0.69f, Bg = 0.48f, Bb = 0.24f;

    /// <summary>
    /// Weighted brightness over 0.55, capped at 1.6, times the brown: a grey of 140 gives about
    /// the brown itself (176, 122, 61), white the capped light brown, black stays black.
    /// </summary>
    public static (byte r, byte g, byte b) Apply(byte r, byte g, byte b)
    {
        float level = Math.Clamp((0.299f * r + 0.587f * g + 0.114f * b) / 255f / 0.55f, 0f, 1.6f);
        return (Channel(Br, level), Channel(Bg, level), Channel(Bb, level));
    }

    private static byte Channel(float hue, float level) => (byte)Math.Clamp(MathF.Round(hue * level * 255f), 0f, 255f);
}
