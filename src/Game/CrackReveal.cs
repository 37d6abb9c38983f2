using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Earth's crack as it forms, drawn on its own 16-frame sheet. Each frame draws
/// the source crack's mask a little further out from the centre. There are six
/// variants, turned and mirrored, painted dark with an ochre edge. The reveal
/// frames finish at FormedAt of the crack's life. The sheet is 1024x1024,
/// four by four cells of 256.
/// </summary>
internal static class CrackReveal
{
    public readonly record struct Tip(float Angle, float Radius, float Arrive);

    public sealed class Variant
    {
        public Texture2D? Sheet;
        public Tip[] Tips = System.Array.Empty<Tip>();
    }

    /// <summary>Cells per side of the sheet.</summary>
    public const int Tiles = 4;
    /// <summary>
    /// 16 frames fill the 4×4 grid. Frames 0–11 spread the crack and frames 12–15 fade the ochre
    /// band. The source is read at 512, i.e. two source pixels per cell pixel.
    /// </summary>
    private const int Frames = 16, RevealFrames = 12, Cell = 256, Variants = 6, Src = 512;
    public const float FormedAt = 0.58f;
    private static Variant[]? _sheets;
    private static bool _failed;
    private static readonly System.Random Rnd = new();

    /// <summary>
    /// Returns the sheet of a random variant. It returns null if the build has
    /// failed once (the caller then keeps the plain game crack).
    /// </summary>
    public static Variant? Random(Texture src)
    {
        if (_failed) return null;
        if (_sheets == null)
        {
            // Build sets _sheets only at its end, so a failure leaves it null. _failed then stops
            // any retry.
            try { Build(src); }
            catch (System.Exception ex)
            {
                _failed = true;
                ModLog.Warn($"Crack reveal: couldn't build the forming crack ({ex.GetType().Name}: {ex.Message}); using the plain game crack.");
                return null;
            }
        }
        return _sheets![Rnd.Next(_sheets.Length)];
    }

    private static void Build(Texture src)
    {
        var alpha = ReadAlpha(src, Src);
        var built = new Variant[Variants];
        int tips = 0;
        for (int v = 0; v < Variants; v++)
        {
            // Grit is 0.7, 2.8, 4.9 and so on. It shifts the wobble's phase per variant, and
            // FindTips uses the same value so tip timing matches the drawn edge.
            float grit = (float)(v * 2.1 + 0.7);
            float turn = (float)(Rnd.NextDouble() * System.Math.PI * 2);
            bool mirror = v % 2 == 1;              // every other variant is mirrored
            var variant = Transform(alpha, turn, mirror);
            var pix = new Color32[Cell * Tiles * Cell * Tiles];
            for (int f = 0; f < Frames; f++) DrawFrame(variant, pix, f, grit);
            var sheet = new Texture2D(Cell * Tiles, Cell * Tiles, TextureFormat.RGBA32, true);
            sheet.SetPixels32(pix);                // copies — pix can go
            sheet.wrapMode = TextureWrapMode.Clamp;
            sheet.filterMode = FilterMode.Bilinear;
            // After this the sheet can't be read back; FindTips works on the byte mask instead.
            sheet.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            sheet.name = "EarthCrackReveal_" + v;
            sheet.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var found = FindTips(variant, grit);
            tips += found.Length;
            built[v] = new Variant { Sheet = sheet, Tips = found };
        }
        _sheets = built;
        ModLog.Info($"Crack reveal: built {Variants} forming-crack sheets from '{src.name}' ({tips} crack tips in all).");
    }

    /// <summary>
    /// Makes one variant of the source alpha: mirrored if asked, turned, and
    /// scaled down to one cell.
    /// </summary>
    private static byte[] Transform(byte[] src, float turn, bool mirror)
    {
        var b = new byte[Cell * Cell];
        float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn), k = (float)Src / Cell;
        for (int y = 0; y < Cell; y++) for (int x = 0; x < Cell; x++)
        {
            float dx = x + 0.5f - Cell / 2, dy = y + 0.5f - Cell / 2;
            if (mirror) dx = -dx;
            // Inverse rotation from the output cell into the source, scaled by k = 2. The -0.5
            // moves to pixel-centre coordinates.
            float u = (dx * cos - dy * sin + Cell / 2) * k - 0.5f;
            float v = (dx * sin + dy * cos + Cell / 2) * k - 0.5f;
            b[y * Cell + x] = Sample(src, Src, u, v);
        }
        return b;
    }

    private static byte Sample(byte[] a, int n, float x, float y)
    {
        // Samples outside the source read as transparent, so corners swept in by the turn stay
        // empty.
        if (x < 0 || y < 0 || x > n - 1 || y > n - 1) return 0;
        int x0 = (int)x, y0 = (int)y, x1 = System.Math.Min(n - 1, x0 + 1), y1 = System.Math.Min(n - 1, y0 + 1);
        float fx = x - x0, fy = y - y0;
        return (byte)Mathf.Clamp(a[y0 * n + x0] * (1 - fx) * (1 - fy) + a[y0 * n + x1] * fx * (1 - fy)
            + a[y1 * n + x0] * (1 - fx) * fy + a[y1 * n + x1] * fx * fy, 0, 255);
    }

    /// <summary>The ground's own break-up — used by both the crack's outline
    /// and, via <see cref="FindTips"/>, the order the lines reach the ground in.</summary>
    private static float Wobble(float th, float grit)
        => 1f + 0.18f * Mathf.Sin(th * 3 + grit) + 0.10f * Mathf.Sin(th * 7 + grit * 2);

    /// <summary>
    /// Finds the crack's loose ends. For each angle it takes the outermost ink.
    /// Local maxima far enough out, and far enough apart, become tips. Each tip
    /// records the point in the reveal where the spreading edge reaches it.
    /// </summary>
    private static Tip[] FindTips(byte[] alpha, float grit)
    {
        // 72 angles is one every 5 degrees. Ink inside r = 0.35 is ignored, and an angle with no
        // ink keeps far = 0.
        const int N = 72;
        var far = new float[N];
        for (int i = 0; i < N; i++)
        {
            float th = i * Mathf.PI * 2f / N;
            for (float r = 0.35f; r < 0.97f; r += 0.01f)
            {
                int x = (int)(Cell / 2 + Mathf.Cos(th) * r * Cell / 2);
                int y = (int)(Cell / 2 + Mathf.Sin(th) * r * Cell / 2);
                if (alpha[y * Cell + x] > 90) far[i] = r;
            }
        }
        var tips = new List<Tip>();
        for (int i = 0; i < N; i++)
        {
            float f = far[i];
            // Ink ending inside 0.6 is not a tip.
            if (f < 0.6f) continue;
            bool max = true;
            // A peak must not be beaten within ±15 degrees. Ties pass here and are thinned by the
            // 20 degree rule below.
            for (int k = -3; k <= 3 && max; k++)
                if (k != 0 && far[(i + k + N) % N] > f) max = false;
            if (!max) continue;
            // Only the last tip added is compared.
            if (tips.Count > 0 && Mathf.Abs(Mathf.DeltaAngle(tips[^1].Angle * Mathf.Rad2Deg,
                                                   i * 360f / N)) < 20) continue;
            float th = i * Mathf.PI * 2f / N;
            float n = Mathf.Clamp01(f / (1.15f * Wobble(th, grit)));
            // This inverts Ease: the edge is Ease(t) × 1.15 × Wobble, so it reaches radius f at t
            // = 1 - (1 - n)^(1/2.2). For n = 0.5, arrive ≈ 0.27 of the reveal.
            float arrive = 1f - Mathf.Pow(1f - n, 1f / 2.2f);
            tips.Add(new Tip(th, f, Mathf.Clamp01(arrive)));
        }
        return tips.ToArray();
    }

    private static byte[] ReadAlpha(Texture src, int size)
    {
        // Blitting into a render target lets any texture, readable or not, be read back at
        // 512×512.
        var rt = RenderTexture.GetTemporary(size, size, 0,
                     RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        var readBack = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            readBack.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        var px = readBack.GetPixels32();
        UnityEngine.Object.Destroy(readBack);
        var a = new byte[size * size];
        for (int i = 0; i < a.Length; i++) a[i] = px[i].a;
        return a;
    }

    private static float Ease(float x)
    {
        x = Mathf.Clamp01(x);
        return 1f - Mathf.Pow(1 - x, 2.2f);
    }

    private static readonly Color32 Dark = new(46, 27, 14, 255),
                                    Rim = new(226, 196, 140, 255),
                                    Ochre = new(255, 178, 74, 255);

    /// <summary>
    /// Draws one frame of the forming crack. The mask is drawn out to a
    /// wobbling edge that spreads with each frame. The ink is dark with an
    /// ochre band at the edge, over a light rim, and the band goes once the
    /// crack has formed.
    /// </summary>
    private static void DrawFrame(byte[] alpha, Color32[] sheet, int f, float grit)
    {
        // Texture rows run bottom-up, so frame 0 is the top-left cell. Frame 5 sits at ox = 256,
        // oy = 512.
        int ox = (f % Tiles) * Cell, oy = (Tiles - 1 - f / Tiles) * Cell;
        const int W = Cell * Tiles;
        // Frame 0 gives spread ≈ 0.174 × 1.15 ≈ 0.20. Frame 11 gives the full 1.15.
        float spread = Ease((f + 1) / (float)RevealFrames) * 1.15f;  // the full wobble fits by RevealFrames
        // Zero through frame 11, then 1/3 and 2/3, with the band gone from frame 14 on.
        float formed = Mathf.Clamp01((f - RevealFrames + 1) / 3f);
        for (int y = 0; y < Cell; y++) for (int x = 0; x < Cell; x++)
        {
            float dx = x - Cell / 2f, dy = y - Cell / 2f;
            float r = Mathf.Sqrt(dx * dx + dy * dy) / (Cell / 2f);
            float th = Mathf.Atan2(dy, dx);
            float edge = spread * Wobble(th, grit);
            // A soft edge 0.06 wide.
            float frac = Mathf.Clamp01((edge - r) / 0.06f);              // inside the edge
            // The ochre band spans ±0.08 around the edge and fades out as the crack forms.
            float rim = Mathf.Clamp01(1f - Mathf.Abs(edge - r) / 0.08f) * (1 - formed);
            float paint = (alpha[y * Cell + x] / 255f) * frac;
            // the neighbouring pixel counts too, so the line reads outlined
            int xr = System.Math.Min(Cell - 1, x + 1), yr = System.Math.Max(0, y - 1);
            float rimAt = (alpha[yr * Cell + xr] / 255f) * frac * 0.75f;
            float outR = Rim.r, outG = Rim.g, outB = Rim.b, outA = rimAt;
            float inkR = Mathf.Lerp(Dark.r, Ochre.r, rim), inkG = Mathf.Lerp(Dark.g, Ochre.g, rim), inkB = Mathf.Lerp(Dark.b, Ochre.b, rim);
            outR = outR * (1 - paint) + inkR * paint; outG = outG * (1 - paint) + inkG * paint; outB = outB * (1 - paint) + inkB * paint;
            outA = Mathf.Max(outA, paint);
            sheet[(oy + y) * W + ox + x] =
                new Color32((byte)outR, (byte)outG, (byte)outB, (byte)(outA * 255f));
        }
    }

    /// <summary>
    /// Gives the sheet position over the crack's life. It reaches the last
    /// reveal frame at FormedAt and then runs on towards the final frame, with
    /// straight-line tangents between the keys.
    /// </summary>
    public static AnimationCurve FrameCurve()
    {
        var curve = new AnimationCurve(new Keyframe[]
        {
            new Keyframe(0f, 0f), new Keyframe(FormedAt, 0.71875f),
            new Keyframe(0.73f, 0.96875f), new Keyframe(1f, 0.99375f),
        });
        for (int i = 0; i < curve.length; i++)
        {
            var key = curve[i];
            var prev = i > 0 ? curve[i - 1] : key;
            var next = i < curve.length - 1 ? curve[i + 1] : key;
            // Each side's tangent is the straight slope to its neighbour key; the two ends get
            // zero.
            key.inTangent = i > 0 ? (key.value - prev.value) / (key.time - prev.time) : 0f;
            key.outTangent = i < curve.length - 1 ? (next.value - key.value) / (next.time - key.time) : 0f;
            // Keyframe is a struct, so the edited copy must be written back.
            curve.MoveKey(i, key);
        }
        return curve;
    }
}
