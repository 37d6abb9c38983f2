using System;
using System.IO;
using UnityEngine;

namespace SpellBrigadeElements.Game;

/// <summary>
/// A rendered animation, from an embedded sheet of frames: <c>Assets/&lt;name&gt;.png</c>, five
/// columns by four rows of square frames, the top-left first.
/// </summary>
internal sealed class Flipbook
{
    private const int Columns = 5, Rows = 4;

    private Flipbook(Sprite[] frames) => Frames = frames;

    public Sprite[] Frames { get; }

    public int Count => Frames.Length;

    /// <summary>The frame at a share of the animation, 0 the first and 1 the last.</summary>
    public Sprite At(float t) => Frames[Math.Clamp((int)(t * Count), 0, Count - 1)];

    /// <summary>Reads and cuts the sheet; throws if it isn't in the build or can't be read.</summary>
    public static Flipbook Load(string name)
    {
        using Stream? s = typeof(Flipbook).Assembly.GetManifestResourceStream("SpellBrigadeElements.Assets." + name + ".png");
        if (s == null) throw new FileNotFoundException("no " + name + " sheet in this build");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var sheet = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SpellBrigadeElements." + name };
        if (!ImageConversion.LoadImage(sheet, ms.ToArray())) throw new InvalidDataException("the " + name + " sheet is not a readable image");
        sheet.wrapMode = TextureWrapMode.Clamp;
        sheet.hideFlags = HideFlags.DontUnloadUnusedAsset;
        int w = sheet.width / Columns, h = sheet.height / Rows;
        var frames = new Sprite[Columns * Rows];
        for (int i = 0; i < frames.Length; i++)
        {
            // Texture rows run bottom-up, so the first row of frames is the top one.
            var rect = new Rect(i % Columns * w, (Rows - 1 - i / Columns) * h, w, h);
            // Pixels per unit equal to the frame's width make each frame one world unit across.
            frames[i] = Sprite.Create(sheet, rect, new Vector2(0.5f, 0.5f), w);
            frames[i].name = $"{sheet.name}_{i}";
            frames[i].hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        return new Flipbook(frames);
    }
}
