using System;
using SpellBrigadeElements.Game;
using UnityEngine;
using Xunit;

namespace SpellBrigadeElements.Tests;

/// <summary>The forming crack: the tips it finds on the game's crack art and the curve its sheet plays along; the burst's dust.</summary>
[Collection("Engine")]
public class CrackRevealTests
{
    [Fact]
    public void TheFrameCurveReachesTheLastRevealFrameAtFormedAtWithStraightTangents()
    {
        var curve = CrackReveal.FrameCurve();
        Assert.Equal(4, curve.length);
        Assert.Equal(CrackReveal.FormedAt, curve[1].time);
        // Frame 11.5 of 16: the middle of the last reveal frame.
        Assert.Equal(11.5f / 16f, curve[1].value, 5);
        Assert.Equal(0f, curve[0].inTangent);
        Assert.Equal(0f, curve[3].outTangent);
        for (int i = 0; i < 3; i++)
        {
            float slope = (curve[i + 1].value - curve[i].value) / (curve[i + 1].time - curve[i].time);
            Assert.Equal(slope, curve[i].outTangent, 4);
            Assert.Equal(slope, curve[i + 1].inTangent, 4);
        }
    }

    [Fact]
    public void ACrossOfFourLinesGivesFourTipsFarOutThatTheEdgeReachesInOrder()
    {
        // Four thick lines from the centre to the edges, as the game's crack art would be.
        var art = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "TestCrack" };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                pixels[y * 64 + x] = Math.Abs(x - 31.5f) < 3.5f || Math.Abs(y - 31.5f) < 3.5f ? new Color32(40, 30, 20, 255) : new Color32(0, 0, 0, 0);
        art.SetPixels32(pixels);
        art.Apply(false, false);

        var variant = CrackReveal.Random(art);
        Assert.NotNull(variant);
        Assert.Equal(1024, variant!.Sheet!.width);
        Assert.InRange(variant.Tips.Length, 4, 5);
        float lastAngle = -1f;
        foreach (var tip in variant.Tips)
        {
            Assert.True(tip.Angle > lastAngle);
            lastAngle = tip.Angle;
            Assert.InRange(tip.Radius, 0.6f, 0.97f);
            Assert.InRange(tip.Arrive, 0.2f, 1f);
        }
        // Four arms a quarter turn apart: no two distinct tips closer than the 20 degree rule allows.
        for (int i = 1; i < variant.Tips.Length; i++)
            Assert.True(variant.Tips[i].Angle - variant.Tips[i - 1].Angle >= 20f * MathF.PI / 180f - 1e-4f);
    }

    [Fact]
    public void DustDropsSlotsWhoseSpritesWereDestroyedSoLaterBurstsStillShow()
    {
        // Thirteen bursts fill the pool to its cap of 220; then their root goes, as with a scene.
        var old = new GameObject("OldDustRoot");
        for (int i = 0; i < 13; i++) Dust.Burst(old.transform, Vector3.zero, 2f);
        UnityEngine.Object.Destroy(old);

        var root = new GameObject("DustRoot");
        Dust.Burst(root.transform, Vector3.zero, 2f);
        // Nine puffs and eight pebbles.
        Assert.Equal(17, root.GetComponentsInChildren<SpriteRenderer>(true).Length);
    }
}
