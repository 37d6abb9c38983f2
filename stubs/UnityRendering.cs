// Stand-in for Unity's rendering side (UnityEngine.CoreModule, ImageConversionModule, AssetBundleModule):
// textures that hold their pixels, render textures and Graphics.Blit to copy them, PNG decoding,
// sprites, renderers, meshes, materials with named colour and texture properties, shaders that list
// theirs, lights, gradients, curves and asset bundles in the stand-in's own format. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Bindings;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Texture = 4,
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1,
        sRGB = 2,
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
    }

    public enum ColorSpace
    {
        Linear = 1,
    }

    public static class QualitySettings
    {
        /// <summary>The project renders in linear colour space.</summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    /// <summary>A texture: its size and its pixels, rows bottom-up.</summary>
    public class Texture : Object
    {
        internal Color32[] _pixels = Array.Empty<Color32>();
        internal int _width, _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            _width = w;
            _height = h;
            _pixels = new Color32[w * h];
        }

        /// <summary>The colour at a point of the texture (0..1 each way), blended between the four
        /// nearest pixels and clamped at the edges.</summary>
        internal Color Sample(float u, float v)
        {
            if (_width == 0 || _height == 0) return Color.clear;
            float x = u * _width - 0.5f, y = v * _height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            var c00 = At(x0, y0); var c10 = At(x0 + 1, y0); var c01 = At(x0, y0 + 1); var c11 = At(x0 + 1, y0 + 1);
            float Mix(byte a, byte b, byte c, byte d) => ((a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy) / 255f;
            return new Color(Mix(c00.r, c10.r, c01.r, c11.r), Mix(c00.g, c10.g, c01.g, c11.g),
                Mix(c00.b, c10.b, c01.b, c11.b), Mix(c00.a, c10.a, c01.a, c11.a));
        }

        private Color32 At(int x, int y) => _pixels[Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1)];

        internal static Color32 ToColor32(Color c) => new(
            (byte)MathF.Round(Mathf.Clamp01(c.r) * 255f), (byte)MathF.Round(Mathf.Clamp01(c.g) * 255f),
            (byte)MathF.Round(Mathf.Clamp01(c.b) * 255f), (byte)MathF.Round(Mathf.Clamp01(c.a) * 255f));
    }

    public sealed class Texture2D : Texture
    {
        private bool _readable = true;

        /// <summary>
        /// The format and mipChain arguments are ignored here, whereas Unity creates the texture in
        /// the given format and adds mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        private void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // A point outside the texture is dropped here, unlike Unity, which clamps or repeats
            // it according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = ToColor32(color);
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            CheckReadable();
            return new Il2CppStructArray<Color32>(_pixels);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            CheckReadable();
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: the array is not the texture's size.");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this throws, unlike Unity, which then reads from the
            // screen.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture (there is no screen).");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from._width || fy >= from._height) continue;
                    if (tx < 0 || ty < 0 || tx >= _width || ty >= _height) continue;
                    _pixels[ty * _width + tx] = from._pixels[fy * from._width + fx];
                }
        }

        /// <summary>Uploads the pixels; made no longer readable, the texture keeps them only for drawing.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        internal void Load(int w, int h, Color32[] pixels, bool markNonReadable)
        {
            _width = w;
            _height = h;
            _pixels = pixels;
            _readable = !markNonReadable;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) => Resize(width, height);

        /// <summary>The render target ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores the depth buffer, format and read/write mode,
        /// unlike Unity, which keeps a pool of temporary textures and reuses a free one with
        /// matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new(width, height) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // The texture is destroyed here, whereas Unity returns it to the pool for later
            // GetTemporary calls.
            if (temp is not null) Destroy(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));

        /// <summary>Fills the target with the source, each target point reading the source at
        /// point * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // The source is always sampled bilinearly and clamped at its edges, unlike Unity,
            // which uses the source texture's filter and wrap modes; a null dest, which Unity
            // takes as the screen, throws here.
            for (int y = 0; y < dest._height; y++)
                for (int x = 0; x < dest._width; x++)
                {
                    float u = (x + 0.5f) / dest._width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest._height * scale.y + offset.y;
                    dest._pixels[y * dest._width + x] = Texture.ToColor32(source.Sample(u, v));
                }
        }
    }

    /// <summary>Reads PNG images (8 bits a channel: grey, grey with alpha, RGB, RGBA and palette; not interlaced).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        /// <summary>Replaces the texture's size and pixels with the image; false if it isn't one this reads.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            // Only PNG is read here, so a JPEG, which Unity also loads, gives false, as do PNGs
            // with 16 bits a channel or interlacing, which Unity reads too.
            byte[] bytes = data;
            try
            {
                var (w, h, pixels) = DecodePng(bytes);
                tex.Load(w, h, pixels, markNonReadable);
                return true;
            }
            catch (InvalidDataException) { return false; }
            catch (EndOfStreamException) { return false; }
        }

        private static (int, int, Color32[]) DecodePng(byte[] png)
        {
            ReadOnlySpan<byte> sig = stackalloc byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(sig)) throw new InvalidDataException("not a PNG");
            int w = 0, h = 0, colorType = 0;
            byte[] palette = Array.Empty<byte>(), paletteAlpha = Array.Empty<byte>();
            var idat = new MemoryStream();
            for (int at = 8; ;)
            {
                if (at + 8 > png.Length) throw new EndOfStreamException();
                int len = BigEndian(png, at);
                string kind = Encoding.ASCII.GetString(png, at + 4, 4);
                if (len < 0 || at + 12 + len > png.Length) throw new EndOfStreamException();
                var body = png.AsSpan(at + 8, len);
                at += 12 + len;
                if (kind == "IHDR")
                {
                    w = BigEndian(png, at - 4 - len);
                    h = BigEndian(png, at - len);
                    if (body[8] != 8 || body[12] != 0) throw new InvalidDataException("only 8-bit, non-interlaced PNGs");
                    colorType = body[9];
                }
                else if (kind == "PLTE") palette = body.ToArray();
                else if (kind == "tRNS") paletteAlpha = body.ToArray();
                else if (kind == "IDAT") idat.Write(body);
                else if (kind == "IEND") break;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("unknown colour type") };
            if (w <= 0 || h <= 0) throw new InvalidDataException("no image size");

            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            int stride = w * channels;
            var raw = new byte[h * (stride + 1)];
            z.ReadExactly(raw);

            var rows = new byte[h * stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[y * (stride + 1) + 1 + i];
                    int a = i >= channels ? rows[y * stride + i - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int c = i >= channels && y > 0 ? rows[(y - 1) * stride + i - channels] : 0;
                    rows[y * stride + i] = (byte)(filter switch
                    {
                        0 => x,
                        1 => x + a,
                        2 => x + b,
                        3 => x + (a + b) / 2,
                        4 => x + Paeth(a, b, c),
                        _ => throw new InvalidDataException("unknown row filter"),
                    });
                }
            }

            // PNG rows run top-down, a texture's bottom-up.
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = y * stride + x * channels;
                    pixels[(h - 1 - y) * w + x] = colorType switch
                    {
                        0 => new Color32(rows[s], rows[s], rows[s], 255),
                        2 => new Color32(rows[s], rows[s + 1], rows[s + 2], 255),
                        3 => FromPalette(rows[s]),
                        4 => new Color32(rows[s], rows[s], rows[s], rows[s + 1]),
                        _ => new Color32(rows[s], rows[s + 1], rows[s + 2], rows[s + 3]),
                    };
                }
            return (w, h, pixels);

            Color32 FromPalette(int i)
            {
                if (i * 3 + 2 >= palette.Length) throw new InvalidDataException("palette index out of range");
                return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], i < paletteAlpha.Length ? paletteAlpha[i] : (byte)255);
            }
        }

        private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D _texture = null!;
        private Rect _rect;
        private Vector2 _pivot;
        private float _pixelsPerUnit;
        private Vector4 _border;

        private Sprite() { }

        public Texture2D texture => _texture;
        public Rect rect => _rect;
        public Rect textureRect => _rect;
        /// <summary>The pivot in pixels from the rectangle's corner.</summary>
        public Vector2 pivot => _pivot;
        public float pixelsPerUnit => _pixelsPerUnit;
        public Vector4 border => _border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(0f, 0f, 0f, 0f));

        /// <summary>A sprite over a rectangle of the texture; the pivot is given as a share of the rectangle.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // extrude and meshType are ignored here, whereas Unity uses them to build the sprite's
            // mesh.
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                _texture = texture,
                _rect = rect,
                _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                _pixelsPerUnit = pixelsPerUnit,
                _border = border,
            };
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> _colors = new();

        public bool HasColor(int nameID) => _colors.ContainsKey(nameID);

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : Color.clear;
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        /// <summary>A copy of the renderer's material list; assign the edited copy back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value is null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null!;
            set
            {
                var list = (Material[])_materials.Clone();
                if (list.Length == 0) list = new Material[1];
                list[0] = value;
                _materials = list;
            }
        }

        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>The world box around what the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                Vector3 lo = local.min, hi = local.max;
                var t = transform;
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    var p = t.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    min = new Vector3(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z));
                    max = new Vector3(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The drawn box in the renderer's own space; empty unless it draws a mesh or sprite.</summary>
        internal virtual Bounds LocalBounds() => default;

        /// <summary>
        /// This is always false here, and GetPropertyBlock only empties the block it is given,
        /// whereas Unity reports and copies a block set on the renderer by SetPropertyBlock.
        /// </summary>
        public bool HasPropertyBlock() => false;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties._colors.Clear();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override Bounds LocalBounds()
        {
            var s = sprite;
            if (s is null || s.pixelsPerUnit <= 0f) return default;
            float w = s.rect.width / s.pixelsPerUnit, h = s.rect.height / s.pixelsPerUnit;
            var centre = new Vector3(w * 0.5f - s.pivot.x / s.pixelsPerUnit, h * 0.5f - s.pivot.y / s.pixelsPerUnit, 0f);
            return new Bounds(centre, new Vector3(w, h, 0f));
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>Drops the trail's points; the stand-in keeps none, as it draws nothing.</summary>
        public void Clear() { }
    }

    public sealed class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A shader: its name and the properties it declares, each with a stable id.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private readonly (int Id, ShaderPropertyType Type)[] _properties;

        /// <summary>Made by the game's content (there is no shader compiler here).</summary>
        internal Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = Array.ConvertAll(properties, p => (IdOf(p.Name), p.Type));
        }

        /// <summary>
        /// This is always true here, whereas Unity reports whether the shader can run on the
        /// current platform and graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public int GetPropertyCount() => _properties.Length;

        public int GetPropertyNameId(int propertyIndex) => _properties[propertyIndex].Id;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Type;

        internal bool Declares(int id)
        {
            foreach (var p in _properties)
                if (p.Id == id) return true;
            return false;
        }

        internal IEnumerable<int> Properties(ShaderPropertyType type)
        {
            foreach (var p in _properties)
                if (p.Type == type) yield return p.Id;
        }

        /// <summary>The id of a property name, read from the span's characters.</summary>
        public static unsafe int PropertyToID_Injected(ref ManagedSpanWrapper name)
            => IdOf(new string((char*)name.begin, 0, name.length));

        internal static int IdOf(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = 1000 + Ids.Count;
                return id;
            }
        }
    }

    /// <summary>A material: a shader and the colour and texture values set on it.</summary>
    public class Material : Object
    {
        private Shader _shader;
        private Dictionary<int, Color> _colors = new();
        private Dictionary<int, Texture> _textures = new();

        /// <summary>A material on the shader, its colours at white.</summary>
        public Material(Shader shader)
        {
            _shader = shader;
            // Every colour property starts at white and every texture unset here, whereas Unity
            // takes each property's starting value from the shader's declared default.
            if (shader is not null)
                foreach (var id in shader.Properties(ShaderPropertyType.Color)) _colors[id] = Color.white;
        }

        /// <summary>A copy of the source material: its shader, name and values.</summary>
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public Shader shader { get => _shader; set => _shader = value; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.IdOf(name));

        public bool HasProperty(int nameID)
            => _shader is not null ? _shader.Declares(nameID) : _colors.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public Color GetColor(string name) => GetColor(Shader.IdOf(name));

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : Color.clear;

        public void SetColor(string name, Color value) => SetColor(Shader.IdOf(name), value);

        // Values are replaced, never edited in place, so copies made by Instantiate stay apart.
        public void SetColor(int nameID, Color value) => _colors = new Dictionary<int, Color>(_colors) { [nameID] = value };

        public Texture GetTexture(string name) => GetTexture(Shader.IdOf(name));

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out var t) && t ? t : null!;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.IdOf(name), value);

        public void SetTexture(int nameID, Texture value) => _textures = new Dictionary<int, Texture>(_textures) { [nameID] = value };
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys over 0..1; a new gradient is white and opaque throughout.</summary>
    public sealed class Gradient : Il2CppSystem.Object
    {
        private GradientColorKey[] _colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new(1f, 0f), new(1f, 1f) };

        public GradientMode mode { get; set; }

        public Il2CppStructArray<GradientColorKey> colorKeys
        {
            get => new(_colorKeys);
            set => _colorKeys = Sorted(value, k => k.time);
        }

        public Il2CppStructArray<GradientAlphaKey> alphaKeys
        {
            get => new(_alphaKeys);
            set => _alphaKeys = Sorted(value, k => k.time);
        }

        public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>The colour at a time: blended between the keys around it, or the next key's in Fixed mode.</summary>
        public Color Evaluate(float time)
        {
            var c = new Color(1f, 1f, 1f, 1f);
            if (_colorKeys.Length > 0)
            {
                var (i, t) = Between(Array.ConvertAll(_colorKeys, k => k.time), time);
                Color a = _colorKeys[i].color, b = _colorKeys[Math.Min(i + 1, _colorKeys.Length - 1)].color;
                c = Color.Lerp(a, b, t);
            }
            if (_alphaKeys.Length > 0)
            {
                var (i, t) = Between(Array.ConvertAll(_alphaKeys, k => k.time), time);
                c.a = Mathf.Lerp(_alphaKeys[i].alpha, _alphaKeys[Math.Min(i + 1, _alphaKeys.Length - 1)].alpha, t);
            }
            return c;
        }

        // The key at or before the time and how far towards the next one it is (Fixed mode: all the way).
        private (int, float) Between(float[] times, float time)
        {
            if (time <= times[0]) return (0, 0f);
            for (int i = 0; i < times.Length - 1; i++)
                if (time <= times[i + 1])
                {
                    if (mode == GradientMode.Fixed) return (i, 1f);
                    float span = times[i + 1] - times[i];
                    return (i, span <= 0f ? 1f : (time - times[i]) / span);
                }
            return (times.Length - 1, 0f);
        }

        private static T[] Sorted<T>(Il2CppStructArray<T> keys, Func<T, float> time) where T : struct
        {
            T[] copy = keys ?? throw new ArgumentNullException(nameof(keys));
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>Keys kept in time order.</summary>
    public sealed class AnimationCurve : Il2CppSystem.Object
    {
        private readonly List<Keyframe> _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = new List<Keyframe>(keys);
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public int length => _keys.Count;

        public Keyframe this[int index] => _keys[index];

        /// <summary>Replaces a key and returns its index once the keys are back in time order.</summary>
        public int MoveKey(int index, Keyframe key)
        {
            _keys.RemoveAt(index);
            int at = 0;
            while (at < _keys.Count && _keys[at].time <= key.time) at++;
            _keys.Insert(at, key);
            return at;
        }
    }

    /// <summary>
    /// A bundle in the stand-in's format: a UTF-8 text file listing its asset paths, one per line.
    /// Loading an asset gives a blank effect prefab named after it (a particle system with two child
    /// systems), made once per asset. A file in any other format (such as a real engine bundle) doesn't load.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private string[] _paths = Array.Empty<string>();
        private readonly Dictionary<string, GameObject> _loaded = new(StringComparer.OrdinalIgnoreCase);
        private static Shader? _placeholderShader;

        private AssetBundle() { }

        public Il2CppStringArray GetAllAssetNames() => (string[])_paths.Clone();

        public static unsafe IntPtr LoadFromFile_Internal_Injected(ref ManagedSpanWrapper path, uint crc, ulong offset)
        {
            // crc is ignored here, whereas Unity checks a nonzero crc against the file's contents
            // and fails the load on a mismatch.
            var file = new string((char*)path.begin, 0, path.length);
            if (!File.Exists(file)) return IntPtr.Zero;
            var bytes = File.ReadAllBytes(file);
            if (offset > (ulong)bytes.Length) return IntPtr.Zero;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes, (int)offset, bytes.Length - (int)offset); }
            catch (DecoderFallbackException) { return IntPtr.Zero; }
            foreach (var ch in text)
                if (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t') return IntPtr.Zero;
            var paths = new List<string>();
            foreach (var line in text.Split('\n'))
                if (line.Trim().Length > 0) paths.Add(line.Trim());
            var bundle = new AssetBundle { _paths = paths.ToArray(), name = Path.GetFileName(file) };
            return bundle.Pointer;
        }

        /// <summary>The asset by its path or its file name, if it is a GameObject the type accepts; zero otherwise.</summary>
        public static unsafe IntPtr LoadAsset_Internal_Injected(IntPtr bundle, ref ManagedSpanWrapper name, Il2CppSystem.Type type)
        {
            if (Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.FromPointer(bundle) is not AssetBundle self) return IntPtr.Zero;
            var wanted = new string((char*)name.begin, 0, name.length);
            if (type is not null && !EngineLoop.SystemType(type).IsAssignableFrom(typeof(GameObject))) return IntPtr.Zero;
            var path = Array.Find(self._paths, p => string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(p), wanted, StringComparison.OrdinalIgnoreCase));
            if (path is null) return IntPtr.Zero;
            if (!self._loaded.TryGetValue(path, out var prefab) || prefab == null)
                self._loaded[path] = prefab = BlankEffect(Path.GetFileNameWithoutExtension(path));
            return prefab.Pointer;
        }

        private static GameObject BlankEffect(string name)
        {
            _placeholderShader ??= new Shader("Particles/Standard Unlit", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
            var root = new GameObject(name);
            EngineLoop.MarkAsset(root);
            AddSystem(root);
            foreach (var part in new[] { "Dust", "Debris" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(root.transform, false);
                AddSystem(child);
            }
            return root;

            static void AddSystem(GameObject go)
            {
                go.AddComponent<ParticleSystem>();
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(_placeholderShader) { name = go.name };
            }
        }
    }
}
