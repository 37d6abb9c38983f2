using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpellBrigadeElements.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeElements.Game;

// Earth's stone shield: what it holds, what it takes off hits, and a brown bar copied from the
// wizard's health bar and placed beside it.
internal static partial class Stoneskin
{
    /// <summary>
    /// One shield for the local wizard; every call below first checks Current().
    /// </summary>
    private static readonly StoneShield Shield = new StoneShield();
    private static GameplayPlayerIdentity _owner;
    private static int _logged, _absorbLogged;

    // The bar's width as a share of the health bar's, and the space between the two.
    private const float WidthShare = 0.4f;
    private const float Gap = 12f;

    private static PlayerHealthDisplay _display;
    private static GameObject _bar;
    private static Slider _slider;
    private static TMPro.TMP_Text _text;
    private static nint _shownOn;
    private static int _shownValue = -1;
    private static float _nextLookup;
    private static bool _described;

    public static float Value => Shield.Value;
    public static float Cap => Shield.Cap;
    // Every point the shield has taken off a hit.
    public static float AbsorbedTotal { get; private set; }

    // A stone was taken: the shield grows by one step, up to the cap.
    public static void AddStack(float now, EarthTuning t, bool isDouble)
    {
        if (!Current()) return;
        Shield.Add(now, t.ShieldPerBurst, isDouble ? t.MaxShieldDouble : t.MaxShield);
        if (ModConfig.VerboseLog.Value && _logged < 8)
        { _logged++; ModLog.Info(FormattableString.Invariant($"Stoneskin: shield {Value:0}/{Cap:0} (wizard health {Health()}).")); }
    }

    public static void Update(float now, EarthTuning t)
    {
        if (!Current()) return;
        Shield.Tick(now, t.ShieldHoldSeconds, t.ShieldFadeSeconds);
    }

    // What the shield takes comes off first; the rest is returned for the caller to apply.
    public static float Absorb(float amount)
    {
        // With no shield, or a zero or negative hit, the amount comes back unchanged.
        if (Shield.Value <= 0f || amount <= 0f) return amount;

        float before = Shield.Value;
        float rest = Shield.Absorb(amount);
        // Counted from the shield's own drop, so the total matches what the shield lost.
        AbsorbedTotal += before - Shield.Value;
        if (ModConfig.VerboseLog.Value && _absorbLogged < 8)
        { _absorbLogged++; ModLog.Info(FormattableString.Invariant($"Stoneskin: shield took {before - Shield.Value:0.#} of a {amount:0.#} hit, {rest:0.#} goes to health; shield {Value:0}/{Cap:0}.")); }
        return rest;
    }

    internal static void TestFill(float amount, float cap) { if (Current()) Shield.Add(Time.time, amount, cap); }

    private static string Health()
    {
        try
        {
            var player = PlayerAccess.Local(Time.unscaledTime);
            var ch = player?.GetComponentInChildren<PlayerHealthContainer>()
                  ?? player?.GetComponentInParent<PlayerHealthContainer>();
            // "?" when no health container is found or reading it fails.
            if (ch != null) return FormattableString.Invariant($"{ch.CurrentHealth:0}/{ch.MaxHealth:0}");
        }
        catch { }
        return "?";
    }

    // The brown bar is in the scene and active.
    public static bool BarShowing => _bar != null && !_bar.WasCollected && _bar.activeInHierarchy;

    private static void Show(bool on)
    {
        // Only calls SetActive when the state actually changes.
        if (_bar != null && _bar.activeSelf != on) _bar.SetActive(on);
    }

    // The colour the bar is drawn in.
    private static readonly Color Brown = new Color(0.69f, 0.48f, 0.24f, 1f);

    private static bool Ensure()
    {
        // Collected wrappers are cleared first, so the null checks below see them as gone.
        if (_display != null && _display.WasCollected) _display = null;
        if (_bar != null && _bar.WasCollected) _bar = null;
        if (_display == null)
        {
            _bar = null;   // its transform went with the object it was parented to
            // Looked up at most every five seconds, since this runs every frame.
            if (Time.unscaledTime < _nextLookup) return false;
            // Set before the search, so a failed search also waits five seconds.
            _nextLookup = Time.unscaledTime + 5f;
            _display = UnityEngine.Object.FindObjectOfType<PlayerHealthDisplay>();
            if (_display == null) return false;
        }
        if (_bar != null) return true;

        var src = _display.bar;
        if (src == null) return false;
        Build(src);
        return _bar != null;
    }

    private static void Build(Slider src)
    {
        var original = src.gameObject;
        var rt = original.GetComponent<RectTransform>();
        // The health bar is described in the log once per session.
        if (!_described) { _described = true; Describe(src, rt); }

        // Copied under an inactive holder first, so the copy's behaviours can be stripped before it
        // goes live beside the original.
        var holder = new GameObject("Elements_StoneskinHolder");
        holder.SetActive(false);
        holder.transform.SetParent(original.transform.parent, false);
        // The copy sits in the same parent space as the original because the holder has the same
        // parent.
        var copy = UnityEngine.Object.Instantiate(original, holder.transform, false);
        copy.name = "Elements_StoneskinBar";

        // Only drawing, selection and layout components are kept; the game's own scripts go.
        foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (b == null ||
                b.TryCast<Graphic>() != null || b.TryCast<Selectable>() != null ||
                b.TryCast<LayoutElement>() != null ||
                b.TryCast<Mask>() != null || b.TryCast<RectMask2D>() != null ||
                b.TryCast<LayoutGroup>() != null || b.TryCast<ContentSizeFitter>() != null) continue;
            // Destroyed immediately, so no stripped script is left when the copy becomes active.
            UnityEngine.Object.DestroyImmediate(b);
        }
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name.StartsWith("FrenzyMarker")) t.gameObject.SetActive(false);     // the perk's marker

        // Back beside the health bar, right after it, outside the layout.
        copy.transform.SetParent(original.transform.parent, false);
        copy.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
        // The copy has already been moved out, so only the empty holder goes.
        UnityEngine.Object.Destroy(holder);
        var le = copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>();
        // Without this, a layout group on the parent would move the copy.
        le.ignoreLayout = true;
        var copyRt = copy.GetComponent<RectTransform>();
        // The new bar's width: 300 × 0.4 = 120.
        float width = rt.rect.width * WidthShare;
        // Changed by the width difference, so stretched anchors work too: 300 → 120 takes 180 off
        // sizeDelta.x.
        copyRt.sizeDelta = new Vector2(rt.sizeDelta.x + (width - rt.rect.width), rt.sizeDelta.y);
        // Past the original's right edge, plus Gap, plus the pivot's share of the new width: pivot
        // 0.5, widths 300/120 give 150 + 12 + 60 = 222.
        copyRt.anchoredPosition = rt.anchoredPosition + new Vector2((rt.rect.width * (1 - rt.pivot.x)) + Gap + (width * rt.pivot.x), 0);

        var slider = copy.GetComponent<Slider>();
        slider.interactable = false;
        slider.minValue = 0;
        // A 0..1 range, so the value shown is a share of the cap.
        slider.maxValue = 1;
        slider.wholeNumbers = false;
        if (slider.fillRect != null)
            foreach (var fill in slider.fillRect.GetComponentsInChildren<Image>(true))
            {
                Sprite brown = BrownSprite(fill.sprite);
                if (brown != null) fill.sprite = brown;
                // White leaves the brown sprite's colours unchanged.
                fill.color = brown != null ? UnityEngine.Color.white : Brown;   // without a brown sprite, tint instead
            }
        // One label is kept; any others are hidden.
        _text = null;
        foreach (var tmp in copy.GetComponentsInChildren<TMPro.TMP_Text>(true))
            if (_text == null) _text = tmp; else tmp.gameObject.SetActive(false);

        _bar = copy;
        _slider = slider;
        ModLog.Info(FormattableString.Invariant($"Stoneskin bar: copied '{original.name}' ({rt.rect.width:0}x{rt.rect.height:0}) as a {width:0} wide bar at {copyRt.anchoredPosition}, text {(_text != null ? "yes" : "no")}."));
    }

    // A brown copy of the fill sprite: its brightness kept, coloured brown. The texture is read
    // through a render target, so textures that are not readable work too. Null keeps the tint.
    private static readonly Dictionary<nint, Texture2D> BrownTextures = new Dictionary<nint, Texture2D>();

    private static Sprite BrownSprite(Sprite sprite)
    {
        try
        {
            if (sprite == null || sprite.texture == null) return null;
            var texture = sprite.texture;
            Rect tr = sprite.textureRect;
            var key = sprite.Pointer;
            if (!BrownTextures.TryGetValue(key, out var copy))
            {
                int x = Mathf.FloorToInt(tr.x), y = Mathf.FloorToInt(tr.y);
                // Floor and ceiling cover partial pixels; at least one pixel either way.
                int w = Mathf.Max(1, Mathf.CeilToInt(tr.width)), h = Mathf.Max(1, Mathf.CeilToInt(tr.height));
                // The whole texture is copied into the target; only the sprite's rectangle is read
                // back.
                var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var previous = RenderTexture.active;
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(x, y, w, h), 0, 0);
                // The previous render target is restored before the temporary one is released.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);

                var pixels = copy.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Weighted brightness over 0.55: a grey of 140 gives about 1.0, which is
                    // exactly the brown, about (175,122,61); white is capped at 1.6. Alpha is
                    // kept.
                    var level = Mathf.Clamp(((0.299f * p.r) + (0.587f * p.g) + (0.114f * p.b)) / 255f / 0.55f, 0f, 1.6f);
                    pixels[i] = new Color32((byte)Mathf.Clamp(Brown.r * level * 255f, 0f, 255f), (byte)Mathf.Clamp(Brown.g * level * 255f, 0f, 255f), (byte)Mathf.Clamp(Brown.b * level * 255f, 0f, 255f), p.a);
                }
                copy.SetPixels32(pixels);
                copy.Apply(false, false);
                copy.name = sprite.name + "_stoneskin";
                copy.hideFlags |= HideFlags.DontUnloadUnusedAsset;   // kept for the session
                BrownTextures[key] = copy;
            }
            // Sprite.Create takes the pivot as a 0..1 share of the rectangle, not in pixels.
            var pivot = new Vector2(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height);
            // The copy holds only the sprite's rectangle, so the whole texture is used; the border
            // is kept for sliced images.
            var b = Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height), pivot, sprite.pixelsPerUnit, 0u, SpriteMeshType.FullRect, sprite.border);
            b.name = sprite.name + "_stoneskin";
            b.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return b;
        }
        catch (Exception e)
        {
            ModLog.Warn($"Stoneskin bar: brown copy of '{(sprite != null ? sprite.name : "-")}' failed ({e.GetType().Name}: {e.Message}); tinting instead.");
            return null;
        }
    }

    private static void Describe(Slider src, RectTransform rt)
    {
        try
        {
            var parent = rt.parent;
            ModLog.Info(FormattableString.Invariant($"Health bar: '{src.name}' under '{(parent != null ? parent.name : "-")}', anchors {rt.anchorMin}-{rt.anchorMax}, pivot {rt.pivot}, pos {rt.anchoredPosition}, size {rt.sizeDelta}, rect {rt.rect.width:0}x{rt.rect.height:0}, layout group on parent: {parent != null && parent.GetComponent<LayoutGroup>() != null}, fill '{(src.fillRect != null ? src.fillRect.name : "-")}'."));
            foreach (var image in src.GetComponentsInChildren<Image>(true))
                ModLog.Info($"Health bar part: '{image.name}' image '{(image.sprite != null ? image.sprite.name : "-")}' colour {image.color}.");
        }
        catch (Exception e) { ModLog.Warn("Health bar description failed: " + e.Message); }   // whatever the components turned out to be
    }
}
