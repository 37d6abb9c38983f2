using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The windy swirl under each lifted thing. It is either a column of sage-to-cream
/// streaks whirling around the thing, or a clone of the game's tornado when that
/// style is on. It fades in with the lift and fades out once nothing reports it.
/// Pure presentation: if it fails once it switches itself off, and lifts show
/// without it.
/// </summary>
internal static class AirSwirl
{
    private static GameObject? _root;
    private static Sprite? _streak;
    private static bool _broken;
    private const int Rings = 8;

    // streak colours, bottom to top of the column
    private static readonly Color Sage = new(0.62f, 0.75f, 0.54f, 1f),
                                 Cream = new(0.95f, 0.92f, 0.82f, 1f);

    private static readonly List<Funnel> Pool = new();
    private static readonly System.Random Rnd = new();

    private const int Cap = 40;  // swirls alive at once

    /// <summary>
    /// Keeps the swirl for one lifted object (by key) alive at its ground point.
    /// A swirl that nothing reports any more fades out.
    /// </summary>
    public static void Track(long key, Vector3 ground, float height, bool big, float now)
    {
        // Once a failure has set _broken, both Track and Tick return at once, so the swirl stays
        // off from then on.
        if (_broken || !ModConfig.AirSwirl.Value) return;
        try
        {
            // Take returns null when Cap entries already exist and none can be reused; that lift
            // then shows without a swirl.
            var f = Find(key) ?? Take(key, now);
            if (f == null) return;
            f.Ground = ground;
            f.Height = height;
            f.LastSeen = now;
            f.Big = big;
        }
        catch (System.Exception ex) { Broke(ex); }
    }

    /// <summary>
    /// Poses every active swirl. Swirls that nothing reported lately are faded
    /// out and then released.
    /// </summary>
    public static void Tick(float now, float dt)
    {
        if (_broken || Pool.Count == 0) return;
        try
        {
            foreach (var f in Pool)
            {
                if (!f.Active) continue;
                // This entry stays in Pool and still counts towards Cap, but Find and Take both
                // skip entries with no Go.
                if (f.Go == null) { f.Active = false; continue; }
                float gone = now - f.LastSeen;
                // A swirl with no report for more than FadeOut (0.30 s) is hidden and can be
                // reused.
                if (gone > FadeOut) { Release(f); continue; }
                // Alpha is the fade-in ramp times the fade-out ramp. A 0.05 s grace keeps full
                // alpha through one missed report. At gone = 0.15 the fade-out factor is 1 -
                // 0.15/0.30 = 0.5.
                float a = Mathf.Clamp01((now - f.Born) / FadeIn)
                          * (gone > 0.05f ? 1f - gone / FadeOut : 1f);
                if (f.Tornado != null)
                {
                    // The height follows the lift and grows with the fade-in.
                    float tall = (ModConfig.AirLiftHeight.Value + 0.6f)
                                 * (f.Big ? 1.25f : 1f) * ModConfig.AirTornadoScale.Value
                                 / Mathf.Max(0.1f, TornadoArt.NaturalHeight)
                                 * (FadeOut + 0.7f * a);
                    var tt = f.Tornado.transform;
                    tt.position = f.Ground;
                    tt.localScale = new Vector3(tall, tall, tall);
                    continue;
                }
                // 720 degrees per second is two turns per second.
                f.Spin += dt * 720f;   // the streaks whirl
                // Keeps a column at least 0.35 tall even for a grounded or very low lift.
                float h = Mathf.Max(0.35f, f.Height + 0.25f);
                float scale = f.Big ? 1.35f : 1f;   // wreckage wind sweeps wider
                for (int i = 0; i < Rings; i++)
                {
                    var r = f.RingRenderers[i];
                    var t = r.transform;
                    // With 8 rings, u = i / 7.
                    float u = i / (Rings - 1f);     // 0 bottom … 1 top of the column
                    // Each streak drifts off the core a little, more so at the top.
                    var off = new Vector3(
                        Mathf.Sin(now * 7f + i * 0.9f), 0f,
                        Mathf.Cos(now * 6f + i * 1.3f));
                    // The drift is scaled by u, so the bottom ring sits on the core.
                    t.position = f.Ground + off * (0.06f * u)
                                 + Vector3.up * (0.05f + u * h);
                    // The 90 degree X tilt lays each sprite flat. Ring i turns at (1 + 0.15 i)
                    // times the base rate, so the top ring spins 2.05 times as fast as the bottom
                    // ring.
                    t.rotation = Quaternion.Euler(90f,
                        f.Spin * (1f + 0.15f * i) + i * 47f, 0f);
                    // Size runs from 0.5 at the bottom to 1.6 at the top, and to 2.16 at the top
                    // when big.
                    float s = (0.5f + 1.1f * u * u) * scale;
                    t.localScale = new Vector3(s, s, s);
                    Color c = Color.Lerp(Sage, Cream, u);
                    // Opacity runs from 0.7 at the bottom to 0.95 at the top, times the fade.
                    c.a = a * (0.7f + 0.25f * u);
                    r.color = c;
                }
            }
        }
        catch (System.Exception ex) { Broke(ex); }
    }

    /// <summary>Hides every pooled swirl.</summary>
    public static void Clear()
    {
        // Only hides; nothing is destroyed, and _broken is left as it is.
        foreach (var f in Pool) Release(f);
    }

    private static Funnel? Find(long key)
    {
        foreach (var f in Pool)
            if (f.Active && f.Key == key && f.Go != null) return f;
        return null;
    }

    /// <summary>
    /// Returns a recycled or fresh funnel in the current style, or null when the
    /// pool is full.
    /// </summary>
    private static Funnel? Take(long key, float now)
    {
        // Pixels per unit equals the size, so the streak is one world unit across.
        _streak ??= BuildStreak(128);
        Funnel? slot = null;
        if (_root == null)
        {
            _root = new GameObject("SpellBrigadeElements.Air");
            // DontDestroyOnLoad keeps the root, and every pooled swirl under it, across scene
            // loads.
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        // the game's tornado to clone, when that style is on
        var template = ModConfig.AirGameTornado.Value
            ? TornadoArt.Template(_root.transform, now) : null;
        // A swirl built as streaks is never reused as a tornado, or the other way round. Switching
        // styles therefore adds new entries towards Cap.
        foreach (var f in Pool)   // a recycled swirl keeps the style it was built in
            if (!f.Active && f.Go != null && (f.Tornado != null) == (template != null)) { slot = f; break; }
        if (slot == null)
        {
            // Cap counts every pooled entry, active or not.
            if (Pool.Count >= Cap) return null;
            slot = new Funnel { Go = new("AirSwirl") };
            slot.Go.transform.SetParent(_root.transform, false);
            if (template != null)
            {
                slot.Tornado = UnityEngine.Object.Instantiate(template, slot.Go.transform, false);
                slot.Tornado.SetActive(true);
            }
            else
            {
                for (int i = 0; i < Rings; i++)
                {
                    var go = new GameObject("AirSwirlRing");
                    go.transform.SetParent(slot.Go.transform, false);
                    var r = go.AddComponent<SpriteRenderer>();
                    r.sprite = _streak;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    r.sortingOrder = 6;
                    slot.RingRenderers[i] = r;
                }
            }
            Pool.Add(slot);
        }
        slot.Key = key;
        slot.Active = true;
        slot.Born = now;
        slot.LastSeen = now;
        // A random start angle keeps swirls that appear together from whirling in step.
        slot.Spin = (float)(Rnd.NextDouble() * 360d);
        slot.Go.SetActive(true);
        if (slot.Tornado != null)
        {
            // Zero scale hides the template's own size until Tick sizes it.
            slot.Tornado.transform.localScale = Vector3.zero;   // Tick sizes it from frame 1
            TornadoArt.Play(slot.Tornado);
        }
        return slot;
    }

    private static void Release(Funnel f)
    {
        f.Active = false;
        if (f.Go != null) f.Go.SetActive(false);
    }

    private const float FadeIn = 0.12f, FadeOut = 0.30f;

    private static void Broke(System.Exception ex)
    {
        _broken = true;
        ModLog.Warn($"Air: whirlwind effect failed ({ex.GetType().Name}: {ex.Message}); lifts show without it.");
    }

    /// <summary>
    /// Builds the streak sprite: two white arcs that taper, an outer one and a
    /// fainter inner one on the opposite side.
    /// </summary>
    private static Sprite BuildStreak(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped to -1..1.
                float dx = (x + 0.5f) / size * 2f - 1f;
                float dy = (y + 0.5f) / size * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx);
                // The inner arc starts on the opposite side (ang + π), at a smaller radius and at
                // 75% strength.
                float v = Streak(r, ang, 0.76f, 0.15f) + 0.75f * Streak(r, ang + Mathf.PI, 0.58f, 0.11f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(v)));
            }
        // Making the texture unreadable drops its CPU copy. The pixels are never read back.
        tex.Apply(false, true);
        // The sprite is held only by a static field, so the flag keeps it through unused-asset
        // unloads.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    /// <summary>
    /// One arc, seen from its start angle. It runs 252° around the centre,
    /// narrows and drifts inward as it goes, and fades in at its head and out at
    /// its tail.
    /// </summary>
    private static float Streak(float r, float ang, float radius, float thickness)
    {
        // 4.3982296 is 1.4π, i.e. 252 degrees, so along runs from 0 to 1 over the arc.
        float along = Mathf.Repeat(ang, Mathf.PI * 2f) / 4.3982296f;
        if (along > 1f) return 0f;
        float mid = radius - 0.08f * along;
        // The width tapers to a quarter at the tail. The Max below guards a zero width.
        float half = thickness * (1f - 0.75f * along);
        float d = Mathf.Abs(r - mid) / Mathf.Max(0.001f, half);
        if (d >= 1f) return 0f;
        float body = 1f - d * d;
        // The head fades in over the first 8% of the arc. The 1.3 overshoot is clamped by the
        // caller.
        float head = Mathf.Clamp01(along / 0.08f);
        return body * head * (1f - along) * 1.3f;
    }

    private sealed class Funnel
    {
        public GameObject? Go;
        public GameObject? Tornado;
        public long Key;
        public bool Active;
        public float Born, LastSeen, Height, Spin;
        public Vector3 Ground;
        public bool Big;
        public readonly SpriteRenderer[] RingRenderers = new SpriteRenderer[Rings];
    }
}
