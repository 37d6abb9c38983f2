using System;

namespace SpellBrigadeElements.Core;

/// <summary>The alpha of the placeholder ground decals, per pixel of a square texture.</summary>
public static class DecalTextures
{
    /// <summary>
    /// Seven jagged lines running out from the centre, thinning towards their ends, inside the
    /// texture's circle.
    /// </summary>
    public static float CrackAlpha(int x, int y, int size)
    {
        float half = size / 2f;
        float dx = (x + 0.5f - half) / half, dy = (y + 0.5f - half) / half;
        float r = MathF.Sqrt(dx * dx + dy * dy);
        if (r > 0.95f) return 0f;
        float th = MathF.Atan2(dy, dx);
        const int Lines = 7;
        float best = 0f;
        for (int i = 0; i < Lines; i++)
        {
            // Each line wanders a little as it goes out, and is thinner the further out it gets.
            float a = i * MathF.PI * 2f / Lines + 0.35f * MathF.Sin(i * 2.3f) + 0.12f * MathF.Sin(r * 9f + i);
            float off = MathF.Abs(MathF.IEEERemainder(th - a, MathF.PI * 2f)) * r;
            float width = 0.05f * (1f - r) + 0.01f;
            best = MathF.Max(best, Math.Clamp(1f - off / width, 0f, 1f));
        }
        // A small broken patch at the centre where the hit landed.
        return MathF.Max(best, Math.Clamp(1f - r / 0.12f, 0f, 1f));
    }

    /// <summary>A soft ring at 0.8 of the radius, with a faint fill inside it.</summary>
    public static float RingAlpha(int x, int y, int size)
    {
        float half = size / 2f;
        float dx = (x + 0.5f - half) / half, dy = (y + 0.5f - half) / half;
        float r = MathF.Sqrt(dx * dx + dy * dy);
        float ring = Math.Clamp(1f - MathF.Abs(r - 0.8f) / 0.12f, 0f, 1f);
        float fill = r < 0.8f ? 0.2f * r / 0.8f : 0f;
        return MathF.Max(ring, fill);
    }
}
