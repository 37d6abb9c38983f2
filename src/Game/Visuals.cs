using System;
using System.Collections.Generic;
using SpellBrigadeElements.Core;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>Earth's ground decals: a crack that grows up to the burst, and a ring for each burst.</summary>
/// <remarks>
/// Earth's bundle is used when it's loaded; otherwise pooled sprites are drawn, from the animated
/// flipbooks or, failing those, from placeholder textures built at runtime.
/// </remarks>
internal static class Visuals
{
    private const int TexSize = 128;
    private const float BurstSeconds = 0.55f;
    private const float CrackFadeSeconds = 0.3f;
    private const float GrowShare = 0.3f;
    private const int GrowFrames = 6;
    private const int LoopFrom = 12;
    private const float CrackFrameScale = 2.1f;
    private const float BurstFrameScale = 2.25f;

    private static GameObject? _root;
    private static Flipbook? _crackAnim;
    private static Flipbook? _burstAnim;
    private static Sprite? _crack;
    private static Sprite? _ring;
    private static bool _broken;
    private static bool _animsTried;
    private static float _lastUpdate;

    public static Transform? Root => _root == null ? null : _root.transform;

    private static bool Animated => _crackAnim != null && _burstAnim != null;

    /// <summary>
    /// Starts a strike target's crack decal.
    /// </summary>
    /// <param name="at">World position of the strike.</param>
    /// <param name="delay">How long the crack grows before the burst.</param>
    public static Decal? StartCrack(Vector3 at, float radius, float delay)
    {
        if (EnsureRoot() && EarthBundle.Ready)
        {
            var go = EarthBundle.Crack(at, radius, delay);
            // The bundle's decal carries only Effect. It is never pooled, so Update never draws or
            // releases it.
            if (go != null)
                return new Decal { Effect = go, Position = at, Active = true };
        }

        var d = Take(false);
        if (d == null) return null;

        d.Position = at;
        // Flipbook frames are drawn larger: radius 2 gives 4.2 units across, against 2.8 for
        // placeholders.
        d.Size = Animated ? radius * CrackFrameScale : radius * 1.4f;
        d.Start = Time.time;
        d.End = Time.time + delay;
        d.Fading = false;

        Spin(d);
        Draw(d, Time.time);
        return d;
    }

    /// <summary>Starts the orange ring over the crack and, on the final burst, fades the crack out.</summary>
    /// <param name="lastBurst">Only on the final burst does the crack start fading.</param>
    public static void Burst(Vector3 at, float radius, Decal? crack, bool lastBurst)
    {
        // When the bundle plays the burst, this returns early, and the dust and crack fade below
        // happen only on the sprite path.
        if (EnsureRoot() && EarthBundle.Ready && EarthBundle.Burst(at, radius) != null)
            return;

        var ring = Take(true);
        if (ring != null)
        {
            ring.Position = at;
            ring.Size = Animated ? radius * BurstFrameScale : radius * 2f;
            ring.Start = Time.time;
            // A placeholder ring lasts 0.35 s, a flipbook ring 0.55 s.
            ring.End = Time.time + (Animated ? BurstSeconds : 0.35f);

            Spin(ring);
            Draw(ring, Time.time);
        }

        if (Root != null && ModConfig.LiveDust.Value)
            Dust.Burst(Root, at, radius);

        // Until the last burst the crack keeps looping, so repeated bursts share one crack.
        if (crack is { Active: true } && lastBurst)
        {
            crack.Fading = true;
            crack.Start = Time.time;
            crack.End = Time.time + CrackFadeSeconds;
        }
    }

    public static void Update(float now)
    {
        // Clamped to 0 to 0.1 s, so the first call (_lastUpdate starts at 0) or a long pause
        // doesn't move the dust in one big step.
        var dt = Mathf.Clamp(now - _lastUpdate, 0f, 0.1f);
        _lastUpdate = now;

        foreach (var d in Pool)
        {
            if (!d.Active) continue;

            // A destroyed object compares equal to null. Its decal is dropped, not drawn.
            if (d.Root == null)
            {
                d.Active = false;
                continue;
            }

            Draw(d, now);
        }

        Dust.Update(now, dt);
    }

    private static void Draw(Decal d, float now)
    {
        // The 0.01 floor avoids dividing by zero for a zero delay; t then goes straight to 1.
        var span = Math.Max(0.01f, d.End - d.Start);
        var t = Math.Clamp((now - d.Start) / span, 0f, 1f);

        if (Animated)
        {
            if (d.Ring)
            {
                d.Renderer.sprite = _burstAnim!.At(t);
                Place(d, 1f, Color.white);

                if (t >= 1f) Release(d);
            }
            else if (d.Fading)
            {
                var last = _crackAnim!.Frames[_crackAnim.Count - 1];
                d.Renderer.sprite = last;
                Place(d, 1f, new Color(1f, 1f, 1f, 1f - t));

                if (t >= 1f) Release(d);
            }
            else
            {
                var anim = _crackAnim!;

                int frame;
                // Loops at 16 frames a second over frames LoopFrom and up. With 20 frames, 0.5 s
                // past the delay gives 12 + 8 % 8 = frame 12. The flipbook must have more than
                // LoopFrom frames.
                if (now > d.End)
                {
                    // Past the delay the crack keeps looping its later frames.
                    frame = LoopFrom + (int)((now - d.End) * 16f) % (anim.Count - LoopFrom);
                }
                else if (t < GrowShare)
                {
                    // The first part of the delay plays only the first few frames.
                    frame = (int)(t / GrowShare * GrowFrames);
                }
                else
                {
                    // With 20 frames, t = 0.65 gives 6 + 0.5 × 14 = frame 13. At t = 1 this
                    // reaches Count, which the clamp below pulls back to the last frame.
                    frame = GrowFrames + (int)((t - GrowShare) / (1f - GrowShare) * (anim.Count - GrowFrames));
                }

                d.Renderer.sprite = anim.Frames[Math.Clamp(frame, 0, anim.Count - 1)];

                // A slight shake just before the burst.
                var shake = t > 0.8f ? 0.02f * Mathf.Sin(now * 70f) : 0f;
                Place(d, 1f + shake, Color.white);
            }

            return;
        }

        if (d.Ring)
        {
            var fade = PlaceholderRing;
            fade.a *= 1f - t;
            // The placeholder ring grows from 30% to full size while it fades out.
            Place(d, 0.3f + 0.7f * t, fade);
            if (t >= 1f) Release(d);
        }
        else if (d.Fading)
        {
            var fade = PlaceholderCrack;
            fade.a *= 1f - t;
            Place(d, 1f, fade);
            if (t >= 1f) Release(d);
        }
        else
        {
            var shake = t > 0.75f ? 0.04f * Mathf.Sin(now * 60f) : 0f;
            // The placeholder crack grows from 35% to full size over the delay and shakes in the
            // last quarter. Past the end t stays at 1, so it holds full size.
            Place(d, 0.35f + 0.65f * t + shake, PlaceholderCrack);
        }
    }

    public static void Clear()
    {
        foreach (var d in Pool) Release(d);
        Dust.Clear();
    }

    private static void Spin(Decal d)
    {
        // The 90° X turn lays the sprite flat. The random Y turn keeps decals from all looking
        // alike.
        d.Root.transform.rotation = Quaternion.Euler(90f, (float)(Rnd.NextDouble() * 360d), 0f);
    }

    private static void Place(Decal d, float scale, Color color)
    {
        // Raised a little off the ground, ring above crack, so neither shares a plane with the
        // ground or the other.
        d.Root.transform.position = d.Position + new Vector3(0f, d.Ring ? 0.06f : 0.04f, 0f);

        // A unit quad, scaled to `Size * scale` world units across.
        var s = d.Size * scale;
        d.Root.transform.localScale = new Vector3(s, s, s);

        d.Renderer.color = color;
    }

    private static void Release(Decal d)
    {
        d.Active = false;
        // Hidden, not destroyed, so the pooled object can be used again.
        if (d.Root != null) d.Root.SetActive(false);
    }

    /// <summary>Loads the flipbooks once, falling back to the placeholder sprites if they can't be.</summary>
    private static void LoadArt()
    {
        if (_animsTried) return;
        // Tried once a run, even after a failure. Take calls this on every use.
        _animsTried = true;

        if (!ModConfig.AnimatedArt.Value)
        {
            ModLog.Info("Visuals: animated art is off in the config; using the simple decals.");
        }
        else
        {
            try
            {
                _crackAnim = Flipbook.Load("crack");
                _burstAnim = Flipbook.Load("burst");
            }
            catch (Exception ex)
            {
                // Both are cleared so that a crack loaded before the burst failed isn't left set
                // on its own.
                _burstAnim = null;
                _crackAnim = null;
                ModLog.Warn($"Visuals: couldn't load the animated art ({ex.GetType().Name}: {ex.Message}); using the simple decals.");
            }
        }

        if (!Animated)
        {
            // Placeholders are built only when the flipbooks are missing or turned off.
            _crack = BuildSprite("Crack", DecalTextures.CrackAlpha);
            _ring = BuildSprite("Ring", DecalTextures.RingAlpha);
        }
    }

    /// <summary>Whether <see cref="EarthBundle"/> is carrying its art now.</summary>
    public static bool SelfTestLoad()
        => EnsureRoot() && EarthBundle.Ready;

    // Placeholder look: dark brown cracks and an amber ring.
    private static readonly Color PlaceholderCrack = new(0.42f, 0.27f, 0.12f, 0.9f);
    private static readonly Color PlaceholderRing = new(0.85f, 0.66f, 0.36f, 0.85f);

    internal sealed class Decal
    {
        public GameObject Root = null!;
        public SpriteRenderer Renderer = null!;
        public Vector3 Position;
        public float Size;
        public float Start;
        public float End;
        public bool Ring;
        public bool Fading;
        public bool Active;
        public GameObject? Effect;
    }

    private static readonly List<Decal> Pool = new();
    private static readonly System.Random Rnd = new();

    /// <summary>Builds the root and tries Earth's bundle; falls back to the sprite decals otherwise.</summary>
    /// <returns>False once Earth's art has given up for this run.</returns>
    /// <remarks>
    /// Created here rather than when the mod starts up, so nothing exists on a run where Earth
    /// never happens.
    /// </remarks>
    private static bool EnsureRoot()
    {
        // Once set, Earth's art stays off for the rest of the run.
        if (_broken) return false;
        if (_root != null) return true;

        try
        {
            ModLog.Step("Visuals: loading Earth art");
            _root = new GameObject("SpellBrigadeElements.Visuals");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // A new root drops any pooled decals that pointed at objects under an earlier one.
            Pool.Clear();

            EarthBundle.TryLoad(_root.transform);
            if (!EarthBundle.Ready) LoadArt();

            return true;
        }
        catch (Exception ex)
        {
            _broken = true;
            ModLog.Warn($"Visuals: Earth art failed ({ex.GetType().Name}: {ex.Message}); Earth works on without it.");
            return false;
        }
    }

    private static Decal? Take(bool ring)
    {
        if (_broken) return null;

        try
        {
            if (!EnsureRoot()) return null;

            LoadArt();

            foreach (var d in Pool)
            {
                // Only an idle decal of the same kind is reused. Ring and crack objects are never
                // swapped.
                if (d.Active || d.Ring != ring || d.Root == null) continue;

                d.Active = true;
                d.Root.SetActive(true);
                return d;
            }

            // Never more than 150 pooled decals. Past that the effect is simply not drawn.
            if (Pool.Count >= 150) return null;

            var go = new GameObject(ring ? "EarthBurst" : "EarthCrack");
            go.transform.SetParent(_root!.transform, false);
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = Animated
                ? ring ? _burstAnim!.Frames[0] : _crackAnim!.Frames[0]
                : ring ? _ring! : _crack!;
            // Ground decals: no shadows cast or received.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Where they overlap, the burst draws over the crack.
            renderer.sortingOrder = ring ? 2 : 1;

            var decal = new Decal { Root = go, Renderer = renderer, Ring = ring, Active = true };
            Pool.Add(decal);
            return decal;
        }
        catch (Exception ex)
        {
            _broken = true;
            ModLog.Warn($"Visuals: Earth art failed ({ex.GetType().Name}: {ex.Message}); Earth works on without it.");
            return null;
        }
    }

    private static Sprite BuildSprite(string name, Func<int, int, int, float> alpha)
    {
        var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
        {
            name = "SpellBrigadeElements." + name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };

        for (var y = 0; y < TexSize; y++)
            for (var x = 0; x < TexSize; x++)
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x, y, TexSize)));

        // Read-only, uploaded once; keep the CPU copy released.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Pixels per unit equal to the size make the sprite one world unit across, which Place
        // relies on.
        var sprite = Sprite.Create(tex, new Rect(0f, 0f, TexSize, TexSize), new Vector2(0.5f, 0.5f), TexSize);
        sprite.name = tex.name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
