/*
 * Spawns and animates the dust puffs and pebbles of an Earth burst, drawn as pooled sprite objects
 * that face the camera. Burst fills up to nine puff slots and eight pebble slots through Take,
 * which reuses an idle slot of the same kind or makes a new GameObject until the pool holds Cap
 * entries. Update must run every frame and takes a time from the Time.time clock, since Init
 * stamps Born from it; it moves, fades and releases each active particle. Clear hides every slot
 * but keeps it for reuse. Any exception in Burst sets a flag that turns Burst and Update off for
 * the rest of the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The dust and pebbles of an Earth burst. There is a dome of dust puffs that drift out, grow and fade. There are also pebbles
/// thrown up and out that fall, bounce once and then stop, spinning as they go. They use a few small pooled sprite GameObjects
/// that face the camera, capped so a shower of bursts stays cheap.
/// </summary>
internal static class Dust
{
    /// <summary>
    /// One pooled slot. Puff picks the motion model, Active marks it in use, Born and Life give its
    /// age as a fraction, Size0 and Size1 are the start and end scale, and Ground is the height a
    /// pebble lands on.
    /// </summary>
    private sealed class Particle
    {
        public GameObject Go;
        public SpriteRenderer Renderer;
        public bool Puff, Active;
        public Vector3 Pos, Vel;
        public float Born, Life, Size0, Size1, Alpha, Spin, Angle;
        public Color Color;
        public bool Bounced;
        public float Ground;
    }
    /// <summary>
    /// Counts slots of both kinds together; past it Take returns null and Burst stops filling that
    /// kind.
    /// </summary>
    private const int Cap = 220;
    private const float Gravity = 18f;
    private static readonly Color Sand = new(0.80f, 0.68f, 0.48f, 1f), Pebble = new(0.36f, 0.23f, 0.11f, 1f), PebbleLight = new(0.62f, 0.44f, 0.22f, 1f);
    private static readonly List<Particle> Pool = new();
    private static readonly System.Random Rnd = new();
    private static Transform _root;
    private static Sprite _puff, _pebble;
    /// <summary>
    /// Set on the first exception in Burst; from then on Burst and Update return at once.
    /// </summary>
    private static bool _broken;

    public static void Burst(Transform root, Vector3 at, float radius)
    {
        if (_broken) return;
        try
        {
            _root = root;
            // The dust dome: a ring of puffs right at the ground that drift outwards and slightly up.
            for (int i = 0; i < 9; i++)
            {
                // Nine angles 40° apart, each pushed on by up to 0.6 rad, so the ring is even but
                // not regular.
                float a = (float)(i / 9.0 * Math.PI * 2.0 + Rnd.NextDouble() * 0.6);
                Vector3 dir = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Particle p = Take(true);
                if (p == null) break;
                // For radius 2 a puff starts 0.3 to 0.7 out and leaves at 3.2 to 4.8 units per
                // second.
                p.Pos = at + dir * radius * Between(0.15f, 0.35f) + Vector3.up * 0.15f;
                p.Vel = dir * radius * Between(1.6f, 2.4f) + Vector3.up * Between(0.6f, 1.3f);
                p.Life = Between(0.55f, 0.85f);
                p.Size0 = radius * 0.25f;
                p.Size1 = radius * Between(0.55f, 0.8f);
                p.Alpha = Between(0.45f, 0.65f);
                p.Color = Sand;
            }
            // The pebbles: thrown out and up in random directions; a third light, the rest dark.
            for (int i = 0; i < 8; i++)
            {
                float a = (float)(Rnd.NextDouble() * Math.PI * 2.0);
                Vector3 dir = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Particle p = Take(false);
                if (p == null) break;
                p.Pos = at + dir * radius * 0.15f + Vector3.up * 0.2f;
                p.Vel = dir * radius * Between(1.2f, 2.6f) + Vector3.up * Between(4f, 7f);
                p.Life = 1.2f;
                // Pebbles grow only for radii above 2.5: radius 5 gives 0.2 to 0.4, and radius 2
                // keeps 0.1 to 0.2.
                p.Size0 = p.Size1 = Between(0.10f, 0.20f) * Mathf.Max(1f, radius / 2.5f);
                p.Alpha = 1f;
                p.Color = Rnd.Next(3) == 0 ? PebbleLight : Pebble;
                p.Spin = Between(-720f, 720f);
                p.Bounced = false;
                // The landing height is the burst's own height, so pebbles stop there whatever the
                // ground below.
                p.Ground = at.y;
            }
        }
        catch (Exception ex) { _broken = true; ModLog.Warn($"Dust: live particles failed ({ex.GetType().Name}: {ex.Message}); bursts show without them."); }
    }

    public static void Update(float now, float dt)
    {
        if (_broken || Pool.Count == 0) return;
        // The sprites face the camera.
        Camera cam = Camera.main;
        // Without a main camera, a fixed 60° downward tilt is used instead.
        Quaternion face = cam != null ? cam.transform.rotation : Quaternion.Euler(60f, 0f, 0f);
        foreach (Particle p in Pool)
        {
            if (!p.Active) continue;
            // The slot stays in the pool until Take drops it.
            if (p.Go == null) { p.Active = false; continue; } // destroyed with the scene
            float t = (now - p.Born) / p.Life;
            if (t >= 1f) { Release(p); continue; }
            if (p.Puff)
            {
                // Exponential drag that does not depend on frame rate: speed falls to about 1%
                // after one second.
                p.Vel *= Mathf.Exp(-4.5f * dt);
                p.Pos += p.Vel * dt;
                // Ease-out growth: at t = 0.5 the size is 75% of the way from Size0 to Size1.
                float s = Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - t) * (1f - t));
                Color c = p.Color;
                // Alpha rises over the first 15% of life, then falls linearly to zero; at t =
                // 0.575 it is half of Alpha.
                c.a = p.Alpha * (t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f);
                Set(p, s, c, face);
            }
            else
            {
                p.Vel += Vector3.down * Gravity * dt;
                p.Pos += p.Vel * dt;
                // Checked only while falling, so the upward bounce is not caught again at once.
                if (p.Pos.y < p.Ground + 0.05f && p.Vel.y < 0f)
                {
                    // One damped bounce, then it lies still.
                    p.Pos.y = p.Ground + 0.05f;
                    if (!p.Bounced)
                    {
                        // The first landing keeps 40% of the sideways speed and sends back 30% of
                        // the fall; landing at -8 gives +2.4 upward.
                        p.Vel = new Vector3(p.Vel.x * 0.4f, -p.Vel.y * 0.3f, p.Vel.z * 0.4f);
                        p.Bounced = true;
                    }
                    else p.Vel = Vector3.zero;
                }
                // The spin goes on even after the pebble has stopped.
                p.Angle += p.Spin * dt;
                Color c = p.Color;
                // Full alpha until 70% of life, then a linear fade; at t = 0.85 alpha is 0.5.
                c.a = t > 0.7f ? (1f - t) / 0.3f : 1f;
                // Rolls the camera-facing rotation about its own forward axis, so the pebble spins
                // in the screen plane.
                Set(p, p.Size0, c, face * Quaternion.Euler(0f, 0f, p.Angle));
            }
        }
    }

    public static void Clear()
    {
        foreach (Particle p in Pool) Release(p);
    }

    private static void Set(Particle p, float size, Color c, Quaternion rot)
    {
        Transform tr = p.Go.transform;
        tr.position = p.Pos;
        tr.rotation = rot;
        tr.localScale = new Vector3(size, size, size);
        p.Renderer.color = c;
    }

    private static void Release(Particle p)
    {
        p.Active = false;
        if (p.Go != null) p.Go.SetActive(false);
    }

    /// <summary>
    /// Builds both sprites on first use, then hands out a free slot of the requested kind, or a new
    /// one while under Cap.
    /// </summary>
    private static Particle Take(bool puff)
    {
        // Soft disc whose edge wobbles between about 0.68 and 1.02 with a smoothstep fade toward
        // it.
        if (_puff is null) _puff = Build("Puff", 64, (x, y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y), a = Mathf.Atan2(y, x);
            float edge = 0.85f + 0.12f * Mathf.Sin(a * 5f) + 0.05f * Mathf.Sin(a * 11f + 1f), h = Mathf.Clamp01(1f - d / edge);
            return h * h * (3f - 2f * h);
        });
        // Hard-edged three-lobed lump, radius 0.5 to 0.9.
        if (_pebble is null) _pebble = Build("Pebble", 16, (x, y) =>
        {
            float a = Mathf.Atan2(y, x), lump = 0.7f + 0.2f * Mathf.Sin(a * 3f + 0.5f);
            return Mathf.Sqrt(x * x + y * y) < lump ? 1f : 0f;
        });
        foreach (Particle q in Pool)
        {
            // A slot is reusable only if it is idle, of the same kind and still has its object.
            if (q.Active || q.Puff != puff || q.Go == null) continue;
            return Init(q);
        }
        // Slots whose object is gone are dropped here, so they don't count toward the cap.
        Pool.RemoveAll(q => q.Go == null);
        if (Pool.Count >= Cap) return null;
        GameObject go = new(puff ? "EarthDust" : "EarthPebble");
        if (_root != null) go.transform.SetParent(_root, false);
        SpriteRenderer r = go.AddComponent<SpriteRenderer>();
        r.sprite = puff ? _puff : _pebble;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Pebbles sort above the dust.
        r.sortingOrder = puff ? 4 : 5;
        Particle p = new() { Go = go, Renderer = r, Puff = puff };
        Pool.Add(p);
        return Init(p);
    }

    /// <summary>
    /// Sets only the start time, a random start angle and visibility; the caller fills in motion,
    /// life, size and colour.
    /// </summary>
    private static Particle Init(Particle p)
    {
        p.Active = true;
        p.Born = Time.time;
        p.Angle = Between(0f, 360f);
        p.Go.SetActive(true);
        return p;
    }

    private static float Between(float a, float b) => a + (float)Rnd.NextDouble() * (b - a);

    /// <summary>
    /// Paints a size × size texture pixel by pixel, with alpha taken from the callback on
    /// coordinates -1 to 1. Pixels per unit equals size, so the sprite is one unit wide and the
    /// local scale is its world size.
    /// </summary>
    private static Sprite Build(string name, int size, Func<float, float, float> alpha)
    {
        Texture2D tex = new(size, size, TextureFormat.RGBA32, false) { name = "SpellBrigadeElements." + name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        for (int iy = 0; iy < size; iy++)
            for (int ix = 0; ix < size; ix++)
            {
                float x = (ix + 0.5f) / size * 2f - 1f, y = (iy + 0.5f) / size * 2f - 1f; // -1..1, y up
                // Pebble pixels go from 1.15 at the top left to 0.7 at the bottom right, a
                // lit-from-above look.
                float shade = name == "Pebble" ? Mathf.Lerp(1.15f, 0.7f, (y * -0.5f + x * 0.5f + 1f) / 2f) : 1f;
                tex.SetPixel(ix, iy, new Color(shade, shade, shade, alpha(x, y)));
            }
        // Uploads without mipmaps and makes the texture no longer readable.
        tex.Apply(false, true);
        tex.hideFlags = HideFlags.DontSaveInEditor;
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        s.name = tex.name;
        s.hideFlags = HideFlags.DontSaveInEditor;
        return s;
    }
}
