using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// The Earth shot's two risen things: spikes erupting out of the ground at the crack's
/// tips, and boulders for Shatter's burst.
/// </summary>
internal static class EarthSpikes
{
    private sealed class Spike
    {
        public GameObject Go;
        public Vector3 Base;
        public float Height;
        public float Scale;
        public float Rise;       // game time: breaks the ground
        public float Sink;       // starts settling back
        public float Gone;       // destroyed
        public bool Dusted;
    }

    private static readonly List<Spike> Live = new List<Spike>();
    /// <summary>
    /// System.Random picks tips, meshes and timing jitter. UnityEngine.Random picks sizes and
    /// angles.
    /// </summary>
    private static readonly System.Random Rnd = new System.Random();

    // The per-crack limit and the overall cap keep the live count bounded.
    private const int MaxSpikesPerCrack = 6;
    /// <summary>
    /// 60 holds ten full cracks of six spikes.
    /// </summary>
    private const int MaxLive = 60;

    public static int LiveCount => Live.Count;

    /// <summary>
    /// One spike per crack tip, at that tip's place on the ground, tilted along the fracture
    /// and rising when the crack reaches that tip.
    /// </summary>
    public static void Spawn(Transform parent, Vector3 center, float half, CrackReveal.Variant v, float formSeconds, float burstAt, Mesh[] meshes, Material mat)
    {
        if (meshes.Length == 0 || v.Tips.Length == 0) return;
        // Fisher-Yates on a copy: every run picks a different set of tips, so no
            // two cracks pour the same pattern.

        var tips = (CrackReveal.Tip[])v.Tips.Clone();
            // Shuffling a clone leaves v.Tips in its original order for other users.
            for (int i = tips.Length - 1; i > 0; i--) { int j = Rnd.Next(i + 1); var tmp = tips[i]; tips[i] = tips[j]; tips[j] = tmp; }

        int n = Math.Min(tips.Length, MaxSpikesPerCrack);
        float now = Time.time;
        // Once 60 are live, the remaining tips get no spike.
        for (int i = 0; i < n && Live.Count < MaxLive; i++)
        {
            var tip = tips[i];
            // Just inside the measured tip.
            var dir = new Vector3(Mathf.Cos(tip.Angle), 0f, Mathf.Sin(tip.Angle));
            // Example: tip.Radius 1 and half 2 put the spike 1.76 from the centre.
            var o = center + dir * (tip.Radius * half * 0.88f);

            var go = new GameObject("EarthSpike");
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = meshes[Rnd.Next(meshes.Length)];
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            // Scale is 0.16–0.24 of half, and Height is 2.2 times that scale.
            float s = half * UnityEngine.Random.Range(0.16f, 0.24f);

            // It heaves out along the fracture (tilted away from centre, down the crack's
            // own line, not a vertical hatch).
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Atan2(x, z) is the yaw that faces dir. The pitch then leans the spike along dir, and
            // the last spin is about its own axis.
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f)
                * Quaternion.Euler(UnityEngine.Random.Range(12f, 26f), 0f, 0f)
                * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            // The tips reveal along the crack's own timeline (tip.Arrive), so the
            // spikes follow the same order the lines drew.
            float rise = now + tip.Arrive * formSeconds;
            // Sink comes 0.45–0.6 s after burstAt, whenever the tip rose, and Gone is 0.35 s
            // later.
            float sink = now + burstAt + 0.45f + (float)Rnd.NextDouble() * 0.15f;
            var sp = new Spike
            {
                Go = go,
                Base = o,
                Height = s * 2.2f,
                Scale = s,
                Rise = rise,
                Sink = sink,
                Gone = sink + 0.35f,
            };
            // Placing at once keeps the new object from showing at its unplaced origin until the
            // first Tick.
            Place(sp, now);
            Live.Add(sp);
        }
    }

    /// <summary>
    /// Shatter's boulders: two to four chunks around the centre, rising at the burst.
    /// </summary>
    public static void SpawnBoulders(Transform parent, Vector3 center, float half, float burstAt, Mesh[] meshes, Material mat)
    {
        if (meshes.Length == 0) return;
        float now = Time.time;
        // Next(2, 5) yields 2, 3 or 4.
        int count = Rnd.Next(2, 5);
        float a0 = (float)(Rnd.NextDouble() * Math.PI * 2);
        for (int i = 0; i < count && Live.Count < MaxLive; i++)
        {
            // The boulders are evenly spaced around a random start, each jittered by up to ±0.5
            // rad.
            float a = a0 + i * Mathf.PI * 2f / count + UnityEngine.Random.Range(-0.5f, 0.5f);
            float r = half * UnityEngine.Random.Range(0.2f, 0.55f);
            var o = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            var go = new GameObject("EarthBoulder");
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = meshes[Rnd.Next(meshes.Length)];
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            float s = half * UnityEngine.Random.Range(0.5f, 0.75f);
            // Upright-ish (canted), not tumbling like the crack spikes.
            go.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-14f, 14f));
            // Rise lands within 0.08 s after the burst. Sink follows 0.6–0.8 s later.
            float rise = now + burstAt + (float)Rnd.NextDouble() * 0.08f;
            float sink = rise + 0.6f + (float)Rnd.NextDouble() * 0.2f;
            var sp = new Spike
            {
                Go = go,
                Base = o,
                Height = s * 0.5f,
                Scale = s,
                Rise = rise,
                Sink = sink,
                Gone = sink + 0.35f,
            };
            Place(sp, now);
            Live.Add(sp);
        }
    }

    public static void Tick(Transform dustRoot)
    {
        if (Live.Count == 0) return;
        float now = Time.time;
        // Walking backwards keeps RemoveAt from skipping entries.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            var sp = Live[i];
            // Unity's null check also catches objects destroyed elsewhere, such as by their
            // parent.
            if (sp.Go == null || now > sp.Gone)
            {
                if (sp.Go != null) UnityEngine.Object.Destroy(sp.Go);
                Live.RemoveAt(i);
                continue;
            }
            // Dust puffs once per spike, on the first Tick at or after Rise.
            if (!sp.Dusted && now >= sp.Rise)
            {
                sp.Dusted = true;
                if (dustRoot != null && ModConfig.LiveDust.Value) Dust.Burst(dustRoot, sp.Base, sp.Height * 0.6f);
            }
            Place(sp, now);
        }
    }

    private static void Place(Spike s, float now)
    {
        // Drive and grow: starts sunk and small, overshoots up, settles, then sinks away and shrinks.
        float drive, grow;
        // Before rising, it sits 1.1 heights below the base at 0.6 scale.
        if (now < s.Rise) { drive = -1.1f; grow = 0.6f; }
        else if (now < s.Rise + 0.08f)
        {
            // Over 0.08 s it overshoots to 0.08 heights above the base at 1.12 scale, then settles
            // back over the next 0.08 s.
            float k = (now - s.Rise) / 0.08f;
            drive = Mathf.Lerp(-1.1f, 0.08f, k);
            grow = Mathf.Lerp(0.6f, 1.12f, k);
        }
        else if (now < s.Rise + 0.16f)
        {
            float k = (now - s.Rise - 0.08f) / 0.08f;
            drive = Mathf.Lerp(0.08f, 0f, k);
            grow = Mathf.Lerp(1.12f, 1f, k);
        }
        else if (now < s.Sink) { drive = 0f; grow = 1f; }
        else { float f = Mathf.Clamp01((now - s.Sink) / (s.Gone - s.Sink)); drive = -1.2f * f * f; grow = 1f - 0.2f * f; }

        s.Go.transform.position = s.Base + new Vector3(0f, drive * s.Height, 0f);
        float scale = s.Scale * grow;
        s.Go.transform.localScale = new Vector3(scale, scale, scale);
    }

    public static void Clear()
    {
        foreach (var s in Live)
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
        Live.Clear();
    }
}
