using System;
using System.IO;
using System.IO.Compression;

namespace SpellBrigadeElements.Core;

/// <summary>Writes RGBA pixels as a PNG file (8-bit colour with alpha, no filtering).</summary>
public static class PngWriter
{
    /// <summary>
    /// The pixels come four bytes each, rows bottom first as Unity reads textures; the PNG has
    /// them top first, so the picture stands the right way up.
    /// </summary>
    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            throw new ArgumentException("the pixels don't fill a " + width + "x" + height + " picture");

        var raw = new byte[(width * 4 + 1) * height];
        for (int y = 0; y < height; y++)
        {
            int row = y * (width * 4 + 1);
            // Each row starts with filter type 0 (none).
            raw[row] = 0;
            Buffer.BlockCopy(rgba, (height - 1 - y) * width * 4, raw, row + 1, width * 4);
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        WriteInt(header, 0, width);
        WriteInt(header, 4, height);
        header[8] = 8;   // bits per channel
        header[9] = 6;   // colour type: RGBA
        Chunk(png, "IHDR", header);
        using (var packed = new MemoryStream())
        {
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            Chunk(png, "IDAT", packed.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteInt(head, 0, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(data);
        var crcBytes = new byte[4];
        WriteInt(crcBytes, 0, (int)Crc(head, 4, 4, data));
        s.Write(crcBytes);
    }

    private static uint Crc(byte[] head, int offset, int count, byte[] data)
    {
        uint c = 0xFFFFFFFF;
        for (int i = offset; i < offset + count; i++) c = Step(c, head[i]);
        foreach (var b in data) c = Step(c, b);
        return c ^ 0xFFFFFFFF;
    }

    private static uint Step(uint c, byte b)
    {
        c ^= b;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }

    private static void WriteInt(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }
}
