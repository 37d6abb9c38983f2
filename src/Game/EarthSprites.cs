/*
 * Makes recoloured Earth copies of sprites and recolours the images of a spell frame, then holds
 * those colours until they are put back. Brown reads a sprite's rectangle out of its texture
 * through a temporary render texture, runs each visible pixel through EarthTint and caches the
 * copy by the source's pointer. Paint walks a frame's images, moves keyword art onto neutral art
 * found by Neutral or Plain, multiplies colours by a tint and records every change per visualizer.
 * Tick rewrites any recorded colour that has drifted, Restore undoes one visualizer's changes, and
 * Clear destroys the copies and drops all records.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeElements.Core;
using UnityEngine;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// Brown Earth copies of the fire sprites, and the tinting of the spell frame art
    /// for the other elements, kept in place each frame until it is restored.
    /// </summary>
    internal static class EarthSprites
    {
        /// <summary>
        /// Maps a source sprite's native pointer to its brown copy, or to the source itself after a
        /// failed copy, so a failure is not retried on every call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<nint, Sprite> Cache =
            new System.Collections.Generic.Dictionary<nint, Sprite>();
        /// <summary>
        /// Pointers of the copies made here, so Brown hands a copy back unchanged and Clear can
        /// tell its own objects from the game's.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<nint> Made = new System.Collections.Generic.HashSet<nint>();

        /// <summary>
        /// _paintLogs counts Paint calls and limits the verbose frame logging to the first four;
        /// _airLogs limits the summary for non-Earth frames to two.
        /// </summary>
        private static int _paintLogs;
        private static int _airLogs;

        /// <summary>
        /// Returns the brown copy for src and makes it on first request. A null src comes straight
        /// back, and a sprite that is itself a copy is returned as is, so passing a result back in
        /// never tints twice. If Make throws, a warning is logged and src is cached as its own
        /// result.
        /// </summary>
        public static Sprite Brown(Sprite src)
        {
            if (src == null) { return src; }
            if (Made.Contains(src.Pointer)) { return src; } // already a copy
            if (Cache.TryGetValue(src.Pointer, out var cached) && cached != null) { return cached; }
            try { var brown = Make(src); Cache[src.Pointer] = brown; Made.Add(brown.Pointer); return brown; }
            catch (System.Exception e) { ModLog.Warn($"Couldn't make a brown copy of sprite '{src.name}': {e.Message}"); Cache[src.Pointer] = src; return src; }
        }

        /// <summary>
        /// Copies only the sprite's rectangle into a new texture by drawing it onto a temporary
        /// render texture and reading that back. It then tints the pixels and wraps them in a new
        /// sprite with the source's pivot, pixels per unit and border.
        /// </summary>
        private static Sprite Make(Sprite src)
        {
            var tex = src.texture;
            var rect = src.textureRect;
            // Sizes round to whole pixels and are at least 1, so a 0.4-pixel-wide rect still gives
            // a 1-pixel-wide texture.
            int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));

            // Linear read/write asks for no sRGB conversion on the staging texture, so the values
            // read back match the drawn ones.
            var staging = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // ReadPixels reads from whichever render texture is active, so the current one is
            // saved here; the finally block puts it back and releases the staging texture even if
            // the blit throws.
            var prevRT = RenderTexture.active;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                // uv rect inside the atlas
                var scale = new Vector2(rect.width / tex.width, rect.height / tex.height);
                // A 64x32 rect at (128, 0) in a 512x256 texture gives scale (0.125, 0.125) and
                // offset (0.25, 0), and Blit stretches just that region over the whole staging
                // texture.
                var offset = new Vector2(rect.x / tex.width, rect.y / tex.height);
                Graphics.Blit(tex, staging, scale, offset);

                RenderTexture.active = staging;
                // Copies the active staging texture into the CPU side of copy; the GPU side is
                // only updated by Apply further down.
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            }
            finally
            {
                RenderTexture.active = prevRT;
                RenderTexture.ReleaseTemporary(staging);
            }

            var pixels = copy.GetPixels32();
            int count = pixels.Length;

            // With dumps on, each sprite gets a before and after PNG pair.
            Dump(src.name + "_src", w, h, pixels);
            for (int i = 0; i < count; i++)
            {
                var p = pixels[i];
                // Fully transparent pixels are skipped; every other pixel keeps its alpha, and
                // only its RGB goes through EarthTint.
                if (p.a == 0) { continue; }
                var (nr, ng, nb) = EarthTint.Apply(p.r, p.g, p.b);
                pixels[i] = new Color32(nr, ng, nb, p.a);
            }
            copy.SetPixels32(pixels);
            Dump(src.name + "_earth", w, h, pixels);
            // The filter mode follows the source, so the copy looks as sharp or as soft as the
            // original.
            copy.wrapMode = TextureWrapMode.Clamp;
            copy.filterMode = tex.filterMode;
            // Uploads the pixels without rebuilding mipmaps and leaves the texture readable.
            copy.Apply(false, /*makeNoLongerReadable*/ false);
            // HideAndDontSave keeps the texture and sprite out of the hierarchy and stops them
            // being unloaded as unused assets, so they last until Clear destroys them.
            copy.hideFlags = HideFlags.HideAndDontSave;

            // Sprite.pivot is in pixels while Sprite.Create wants a 0–1 fraction: a pivot of (32,
            // 16) on a 64x32 rect becomes (0.5, 0.5).
            var pivot = new Vector2(src.pivot.x / rect.width, src.pivot.y / rect.height);
            // The new rect covers the whole copy, and the source border carries over so sliced
            // images keep their slicing.
            var sprite = Sprite.Create(copy, new Rect(0, 0, w, h), pivot, src.pixelsPerUnit, 0, SpriteMeshType.FullRect, src.border);
            sprite.name = src.name + "_Earth";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            if (ModConfig.VerboseLog.Value) { ModLog.Info($"Made brown Earth copy of sprite '{src.name}' ({w}x{h})."); }
            return sprite;
        }

        /// <summary>Writes the pixels as a PNG into the debug folder when sprite dumps are on.</summary>
        private static void Dump(string name, int w, int h, Il2CppStructArray<Color32> px)
        {
            if (!ModConfig.DumpSprites.Value) { return; }
            try
            {
                int count = px.Length;
                // Flattens the pixels into RGBA bytes, four per pixel, for PngWriter. The same
                // pass sums alpha and RGB and counts pixels above alpha 250 for the log line.
                var bytes = new byte[count * 4];
                long alpha = 0;
                long rgb = 0;
                int opaque = 0;
                for (int i = 0; i < count; i++)
                {
                    var p = px[i];
                    bytes[i * 4] = p.r;
                    bytes[i * 4 + 1] = p.g;
                    bytes[i * 4 + 2] = p.b;
                    bytes[i * 4 + 3] = p.a;
                    alpha += p.a;
                    rgb += p.r + p.g + p.b;
                    if (p.a > 250) { opaque++; }
                }
                var dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "SpellBrigadeElements-debug");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), PngWriter.Encode(w, h, bytes));
                // Means are taken over all pixels, with RGB over three channels each: 100 pixels
                // whose alphas sum to 12,800 log a mean alpha of 128.
                ModLog.Info($"Sprite dump '{name}': mean alpha {(float)alpha / count:0}, mean rgb {rgb / (3f * count):0}, opaque {100f * opaque / count:0}%.");
            }
            catch (System.Exception e)
            {
                // A failed dump is logged and swallowed, so it does not stop the copy being made.
                ModLog.Warn("Sprite dump '" + name + "' failed: " + e.Message);
            }
        }

        /// <summary>
        /// Name-to-sprite map built by the first Neutral call and kept from then on; sprites loaded
        /// after that are not in it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, Sprite> _neutral;

        /// <summary>
        /// The loaded sprite named like <paramref name="fireName"/> without its "_keyword" part,
        /// or null. The sprites are gathered once, leaving out every name with "_fire" in it.
        /// </summary>
        private static Sprite Neutral(string fireName, string keyword = "fire")
        {
            if (_neutral == null)
            {
                _neutral = new System.Collections.Generic.Dictionary<string, Sprite>();
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>()))
                {
                    if (o == null) { continue; }
                    var name = o.name;
                    // Names containing "_fire" are left out whatever keyword the caller passes,
                    // and the first sprite seen under a name wins.
                    if (string.IsNullOrEmpty(name) || name.IndexOf("_fire", System.StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                    if (_neutral.ContainsKey(name)) { continue; }
                    var sp = o.TryCast<Sprite>();
                    if (sp != null) { _neutral[name] = sp; }
                }
            }
            var k = fireName.IndexOf("_" + keyword, System.StringComparison.OrdinalIgnoreCase);
            if (k < 0) { return null; }
            // Only the first "_keyword" is removed, ignoring case: "ui_icon_fire_small" with
            // keyword fire looks up "ui_icon_small".
            var neutral = fireName.Remove(k, keyword.Length + 1);
            return _neutral.TryGetValue(neutral, out var plain) && plain != null ? plain : null;
        }

        /// <summary>
        /// Looks up a sprite by exact name in the same map; the Neutral call only builds the map,
        /// and its result is discarded.
        /// </summary>
        private static Sprite Plain(string name)
        {
            Neutral("_fire");
            return _neutral != null && _neutral.TryGetValue(name, out var s) && s != null ? s : null;
        }

        /// <summary>Put back what was changed since the frame opened.</summary>
        public static void Restore(SpellFrameVisualizer vis)
        {
            // Rings go back to their recorded RGB under their current alpha, and the entry is
            // removed so Tick stops holding the rim colour.
            if (Fixed.TryGetValue(vis.Pointer, out var fixes))
            {
                foreach (var f in fixes)
                {
                    var img = f.Image;
                    if (img != null)
                    {
                        img.color = new Color(f.Old.r, f.Old.g, f.Old.b, img.color.a);
                    }
                }
                Fixed.Remove(vis.Pointer);
            }
            // A sprite is put back only where Paint swapped one (OldSprite not null), and the
            // colour returns to its old RGB under the current alpha.
            if (!Tinted.TryGetValue(vis.Pointer, out var pair)) { return; }
            foreach (var i in pair.Images)
            {
                var img = i.Image;
                if (img == null) { continue; }
                if (i.OldSprite != null) { img.sprite = i.OldSprite; }
                img.color = new Color(i.Old.r, i.Old.g, i.Old.b, img.color.a);
            }
            Tinted.Remove(vis.Pointer);
        }

        /// <summary>
        /// Tint multiplies an image's own colour, so white (1, 1, 1) becomes (0.72, 0.5, 0.32). The
        /// rim colours replace a ring's RGB outright.
        /// </summary>
        private static readonly Color Tint = new Color(0.72f, 0.5f, 0.32f, 1);
        public static readonly Color AirTint = new Color(0.62f, 0.75f, 0.54f, 1);
        public static readonly Color EarthRim = new Color(0.80f, 0.52f, 0.22f, 1);
        public static readonly Color AirRim = new Color(0.66f, 0.86f, 0.52f, 1);

        // The recoloured rings of each frame, with their old colour and the rim colour
        // that Tick keeps them at.
        private static readonly System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Color Rim)>> Fixed
            = new System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Color Rim)>>();

        /// <summary>
        /// Earth frames match images on "fire" and use the Earth tint and rim.
        /// </summary>
        public static void Paint(SpellFrameVisualizer vis)
        {
            Paint(vis, Tint, new[] { "fire" }, "Earth", EarthRim);
        }

        /// <summary>
        /// For each visualizer: the tint used, and each tinted image with its old colour and, where
        /// its art was swapped, its old sprite. Tick and Restore read this.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<nint,
            (Color Tint, System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Sprite OldSprite)> Images)> Tinted
            = new System.Collections.Generic.Dictionary<nint,
                (Color Tint, System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Sprite OldSprite)> Images)>();

        /// <summary>
        /// Recolours the current frame's images and stores the changes under the visualizer's
        /// pointer, replacing any earlier entry. Does nothing when there is no current frame.
        /// </summary>
        public static void Paint(SpellFrameVisualizer vis, Color tint, string[] keywords, string label, Color rim)
        {
            var frame = vis.GetCurrent();
            if (frame == null) { return; }

            var changed = new System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Sprite OldSprite)>();
            var fixes = new System.Collections.Generic.List<(UnityEngine.UI.Image Image, Color Old, Color Rim)>();
            int swapped = 0;

            // The true argument includes inactive children, so images hidden right now are painted
            // too.
            foreach (var img in frame.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (img == null || img.sprite == null) { continue; }
                var n = img.sprite.name ?? "";
                if (n.StartsWith("ui_spell_slot_glow_single_infusion", System.StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("ui_spell_slot_glow_double_infusion", System.StringComparison.OrdinalIgnoreCase))
                {
                    // fire colour baked into the art, so recolour rather than swap
                    var old = img.color;
                    // Rings are recorded in fixes rather than changed, so Tick holds them at the
                    // rim colour instead of multiplying it.
                    fixes.Add((img, old, rim));
                    img.color = new Color(rim.r, rim.g, rim.b, old.a);
                    continue;
                }

                if (_paintLogs < 4 && ModConfig.VerboseLog.Value)
                {
                    var mat = img.material;
                    ModLog.Info($"Frame image '{img.gameObject.name}': sprite '{n}', type {img.type}, " +
                        $"material '{(mat == null ? "-" : mat.name)}' / shader '{(mat == null || mat.shader == null ? "-" : mat.shader.name)}', colour {img.color}.");
                }

                string keyword = null;
                // The first keyword in array order found anywhere in the name, ignoring case,
                // decides; an image whose name has none of them is left alone.
                foreach (var kw in keywords)
                {
                    if (n.IndexOf(kw, System.StringComparison.OrdinalIgnoreCase) >= 0) { keyword = kw; break; }
                }
                if (keyword == null) { continue; }

                // The base panel (ui_spell_slot_<keyword>*) is left alone for Earth; otherwise it
                // goes onto the default panel art. Other images go onto their art without the keyword.
                bool panel = n.StartsWith("ui_spell_slot_" + keyword, System.StringComparison.OrdinalIgnoreCase);
                if (panel && label == "Earth") { continue; }

                var oldColour = img.color;

                // Panels go onto ui_spell_slot_default and other images onto their name with
                // "_keyword" removed. Neutral gives null when the keyword has no underscore before
                // it or no such sprite is loaded.
                Sprite spare = panel ? Plain("ui_spell_slot_default") : Neutral(n, keyword);
                if (panel && spare == null) { continue; } // no default panel art: leave it

                Sprite prevSprite = null;
                // A non-panel image with no neutral art keeps its sprite but is still tinted;
                // prevSprite stays null, so Restore leaves its sprite alone.
                if (spare != null) { prevSprite = img.sprite; img.sprite = spare; swapped++; }

                changed.Add((img, oldColour, prevSprite));

                // Multiplies the image's existing RGB and keeps its alpha.
                img.color = new Color(oldColour.r * tint.r, oldColour.g * tint.g, oldColour.b * tint.b, oldColour.a);
            }

            // Entries are stored only when something changed; an empty pass leaves any earlier
            // entry for this visualizer in place.
            if (changed.Count > 0) { Tinted[vis.Pointer] = (tint, changed); }
            if (fixes.Count > 0) { Fixed[vis.Pointer] = fixes; }
            // _airLogs is only counted for non-Earth frames, so at most two such summaries are
            // logged.
            if (label != "Earth" && _airLogs++ < 2) { ModLog.Info($"Painted {label} frame: {changed.Count} image(s) tinted, {swapped} on the neutral art, {fixes.Count} ring(s) recoloured."); }
            if (_paintLogs < 4 && ModConfig.VerboseLog.Value)
            {
                ModLog.Info($"Painted {label} frame '{Path(vis.transform)}': {changed.Count} image(s) tinted, {swapped} on the neutral art. " +
                    $"Colour space {QualitySettings.activeColorSpace}.");
            }
            // _paintLogs rises on every call, so the verbose logs above cover only the first four
            // frames painted.
            _paintLogs++;
        }

        /// <summary>
        /// Puts back the recorded colours on images whose RGB has been changed since. A channel
        /// more than 0.01 off triggers a rewrite, and the image's current alpha is always kept.
        /// </summary>
        public static void Tick()
        {
            foreach (var list in Fixed.Values)
            {
                foreach (var f in list)
                {
                    var img = f.Image;
                    if (img == null) { continue; }
                    var c = img.color;
                    if (System.Math.Abs(c.r - f.Rim.r) > 0.01f || System.Math.Abs(c.g - f.Rim.g) > 0.01f || System.Math.Abs(c.b - f.Rim.b) > 0.01f)
                    {
                        img.color = new Color(f.Rim.r, f.Rim.g, f.Rim.b, c.a);
                    }
                }
            }
            if (Tinted.Count == 0) { return; }
            foreach (var pair in Tinted.Values)
            {
                var tint = pair.Tint;
                foreach (var ch in pair.Images)
                {
                    var img = ch.Image;
                    if (img == null) { continue; }
                    var c = img.color;
                    // The target comes from the stored old colour, not the current one, so
                    // repeated ticks never compound. Old (1, 1, 1) under the Earth tint stays
                    // (0.72, 0.5, 0.32), and a reset to r = 1, which is 0.28 off, is pulled back.
                    var want = new Color(ch.Old.r * tint.r, ch.Old.g * tint.g, ch.Old.b * tint.b, c.a);
                    if (System.Math.Abs(c.r - want.r) > 0.01f || System.Math.Abs(c.g - want.g) > 0.01f || System.Math.Abs(c.b - want.b) > 0.01f)
                    {
                        img.color = want;
                    }
                }
            }
        }

        /// <summary>
        /// Slash-separated names from the root down to t, for the log.
        /// </summary>
        private static string Path(UnityEngine.Transform t)
        {
            var s = t.name;
            for (var p = t.parent; p != null; p = p.parent)
            {
                s = p.name + "/" + s;
            }
            return s;
        }

        public static void Clear()
        {
            // Only copies made here are destroyed, with their textures. A source cached after a
            // failed copy belongs to the game.
            foreach (var s in Cache.Values)
            {
                if (s != null && Made.Contains(s.Pointer)) { Object.Destroy(s.texture); Object.Destroy(s); }
            }
            // Records are dropped without restoring images, and the _neutral map is kept.
            Cache.Clear();
            Made.Clear();
            Tinted.Clear();
            Fixed.Clear();
        }
    }
}
