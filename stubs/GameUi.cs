// Stand-in for the game's UI: the floating damage numbers (popup factory, pools by element and their
// colours), the spell frame with its icons, the pause menu's spell list and spell details, and the
// element names from the localisation tables.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;
using Object = UnityEngine.Object;

/// <summary>The game's texts: an element's name is the entry "Element_&lt;id&gt;" of the "Elements" table.</summary>
internal static class GameText
{
    public const string ElementsTable = "Elements";

    public static string ElementEntry(ElementType element) => "Element_" + (int)element;

    public static string ElementName(ElementType element)
        => LocalizationSettings.StringDatabase.GetLocalizedString(ElementsTable, ElementEntry(element));
}

/// <summary>A floating damage number.</summary>
public abstract class IDamagePopup : MonoBehaviour
{
    public abstract void Show(float damage, Vector3 position);
}

/// <summary>A damage number in one text, shown for a moment.</summary>
public class SimpleDamagePopup : IDamagePopup
{
    public TMP_Text damageText;
    public float seconds = 0.8f;
    private float _hideAt;

    public override void Show(float damage, Vector3 position)
    {
        if (damageText != null) damageText.text = Mathf.RoundToInt(damage).ToString();
        transform.position = position;
        _hideAt = Time.time + seconds;
    }

    private void Update()
    {
        if (Time.time >= _hideAt) gameObject.SetActive(false);
    }
}

/// <summary>The damage numbers' colour for each element.</summary>
public class DamagePopupConfiguration : ScriptableObject
{
    public Il2CppGeneric.Dictionary<ElementType, Color> colors = new();
    public Color defaultColor = Color.white;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color Get(ElementType element) => colors.TryGetValue(element, out var colour) ? colour : defaultColor;
}

/// <summary>Makes enemies' damage numbers from a pool per element, kept for the elements in play.</summary>
public class DamagePopupFactory : Singleton<DamagePopupFactory>
{
    public DamagePopupConfiguration configuration;
    public SimpleDamagePopup popupPrefab;
    public int poolSize = 3;
    public Il2CppGeneric.Dictionary<ElementType, Il2CppGeneric.List<IDamagePopup>> elementalPools = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePoolsForElement(ElementType element)
    {
        var pool = new Il2CppGeneric.List<IDamagePopup>();
        for (int i = 0; i < poolSize; i++) pool.Add(NewPopup(element));
        elementalPools.Add(element, pool);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisposePoolsForElement(ElementType element)
    {
        if (!elementalPools.TryGetValue(element, out var pool)) return;
        foreach (var popup in pool)
            if (popup != null) Object.Destroy(popup.gameObject);
        elementalPools.Remove(element);
    }

    /// <summary>Normal and every element a player's spell has.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppGeneric.HashSet<ElementType> GetActiveElements()
    {
        var active = new Il2CppGeneric.HashSet<ElementType>();
        active.Add(ElementType.Normal);
        var manager = GameplayPlayerManager.Instance;
        if (manager == null) return active;
        foreach (var identity in manager.Identities)
            if (identity != null && identity.stats != null)
                foreach (var entry in identity.stats.cachedElements) active.Add(entry.Value);
        return active;
    }

    /// <summary>Pools for the elements now in play; the others go.</summary>
    public void RefreshPools()
    {
        var active = GetActiveElements();
        foreach (var element in active)
            if (!elementalPools.ContainsKey(element)) CreatePoolsForElement(element);
        var stale = new System.Collections.Generic.List<ElementType>();
        foreach (var entry in elementalPools)
            if (!active.Contains(entry.Key)) stale.Add(entry.Key);
        foreach (var element in stale) DisposePoolsForElement(element);
    }

    /// <summary>A number from the element's pool (made when missing); null when there is no pool for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IDamagePopup CreateEnemyDamagePopup(ElementType element, bool isCritical)
    {
        if (!elementalPools.ContainsKey(element)) CreatePoolsForElement(element);
        if (!elementalPools.TryGetValue(element, out var pool)) return null;
        IDamagePopup popup = null;
        foreach (var pooled in pool)
            if (pooled != null && !pooled.gameObject.activeSelf) { popup = pooled; break; }
        if (popup == null) pool.Add(popup = NewPopup(element));
        popup.transform.localScale = isCritical ? new Vector3(1.5f, 1.5f, 1.5f) : new Vector3(1f, 1f, 1f);
        popup.gameObject.SetActive(true);
        return popup;
    }

    private IDamagePopup NewPopup(ElementType element)
    {
        var popup = popupPrefab != null
            ? Object.Instantiate(popupPrefab, transform)
            : new GameObject("DamagePopup").AddComponent<SimpleDamagePopup>();
        if (popup.damageText != null && configuration != null) popup.damageText.color = configuration.Get(element);
        popup.gameObject.SetActive(false);
        return popup;
    }
}

/// <summary>A spell's frame: the frame for its kind of element (none, single, double or pair) with the
/// element's art and colour, the spell icon, the element icon and the level.</summary>
public class SpellFrameVisualizer : MonoBehaviour
{
    public GameObject defaultFrame;
    public GameObject singleFrame;
    public GameObject doubleFrame;
    /// <summary>The art of each element's frame panel.</summary>
    public Il2CppGeneric.Dictionary<ElementType, Sprite> panelSprites = new();
    public Image icon;
    public Image elementIcon;
    public TMP_Text levelText;
    public ElementIconsResource elementIcons;
    public ThemeResource theme;
    /// <summary>On the HUD: the player and the spell this frame shows.</summary>
    public PlayerStats playerStats;
    public SpellType spell;
    private GameObject _current;

    public GameObject GetCurrent() => _current;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Visualize(ElementType element, Sprite spellIcon, int level)
    {
        Show(element, spellIcon);
        if (levelText != null) levelText.text = level.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Visualize(ElementType element, Sprite spellIcon)
    {
        Show(element, spellIcon);
        if (levelText != null) levelText.text = "";
    }

    /// <summary>Shows the player's spell as its stats have it now.</summary>
    public void Refresh()
    {
        if (playerStats == null) return;
        var element = playerStats.cachedElements.TryGetValue(spell, out var cached) ? cached : ElementType.None;
        var config = SpellConfiguration.Find(spell);
        int level = playerStats.attributeForSpells.TryGetValue(spell, out var attributes) && attributes != null ? attributes.Level : 1;
        Visualize(element, config == null || config.IconContainer == null ? null : config.IconContainer.GetIcon(element), level);
        if (elementIcon != null) elementIcon.sprite = elementIcons == null ? null : elementIcons.GetIconForElement(element);
    }

    private void Show(ElementType element, Sprite spellIcon)
    {
        var parts = ElementCombiner.PartsOf(element);
        _current = element == ElementType.None || parts == null ? defaultFrame : parts.Count == 1 ? singleFrame : doubleFrame;
        foreach (var frame in new[] { defaultFrame, singleFrame, doubleFrame })
            if (frame != null) frame.SetActive(frame == _current);
        if (_current != null)
        {
            var panel = _current.GetComponent<Image>();
            if (panel != null && panelSprites.TryGetValue(element, out var art) && art != null) panel.sprite = art;
            var colour = theme == null ? Color.white : theme.GetElementColor(element);
            foreach (var image in _current.GetComponentsInChildren<Image>(true))
                if (image != panel) image.color = new Color(colour.r, colour.g, colour.b, image.color.a);
        }
        if (icon != null) icon.sprite = spellIcon;
        if (elementIcon != null) elementIcon.gameObject.SetActive(element != ElementType.None);
    }
}

/// <summary>A spell's line in the pause menu's list: its icon in a frame of its element's colour.</summary>
public class SpellStatsEntry : MonoBehaviour
{
    public Image frame;
    public ThemeResource theme;
    /// <summary>The element's name under the icon.</summary>
    public LocalizeStringEvent elementLabel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFrame(Sprite sprite, ElementType element)
    {
        if (frame == null) return;
        frame.sprite = sprite;
        frame.color = theme == null ? Color.white : theme.GetElementColor(element);
    }
}

/// <summary>The pause menu's details of one spell: its element's name and what it is made of.</summary>
public class SpellStatDetailsPanel : MonoBehaviour
{
    public LocalizeStringEvent elementName;
    public TMP_Text combinedElements;
    public ElementType currentElement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetElement(ElementType element)
    {
        currentElement = element;
        if (elementName == null) return;
        elementName.SetTable(GameText.ElementsTable);
        elementName.SetEntry(GetLocalizationEntryFor(element));
    }

    /// <summary>A double or pair shows its two parts ("Fire + Ice"); anything else shows nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TranslateCombinedElements()
    {
        if (combinedElements == null) return;
        var parts = ElementCombiner.PartsOf(currentElement);
        if (parts == null || parts.Count < 2) { combinedElements.text = ""; return; }
        var names = new System.Collections.Generic.List<string>();
        foreach (var part in parts)
            names.Add(LocalizationSettings.StringDatabase.GetLocalizedString(GameText.ElementsTable, GetLocalizationEntryFor(part)));
        combinedElements.text = string.Join(" + ", names);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizationEntryFor(ElementType elementName) => GameText.ElementEntry(elementName);
}

/// <summary>The pause menu: the local player's spells, and one spell's details.</summary>
public class PauseMenuManager : Singleton<PauseMenuManager>
{
    public GameObject menuPanel;
    public SpellStatDetailsPanel spellDetails;
    public Il2CppGeneric.List<SpellStatsEntry> spellEntries = new();
    public bool IsOpen;

    public void Open()
    {
        IsOpen = true;
        if (menuPanel != null) menuPanel.SetActive(true);
        var manager = GameplayPlayerManager.Instance;
        var stats = manager == null ? null : manager.LocalIdentity?.stats;
        if (stats == null) return;
        var spells = stats.GetEquippedSpells();
        for (int i = 0; i < spells.Count && i < spellEntries.Count; i++)
        {
            var element = stats.GetElement(spells[i]);
            var config = SpellConfiguration.Find(spells[i]);
            spellEntries[i].SetFrame(config == null || config.IconContainer == null ? null : config.IconContainer.GetIcon(element), element);
            if (spellEntries[i].elementLabel == null) continue;
            spellEntries[i].elementLabel.SetTable(GameText.ElementsTable);
            spellEntries[i].elementLabel.SetEntry(GameText.ElementEntry(element));
        }
    }

    /// <summary>Opens the details of one of the local player's spells.</summary>
    public void ShowSpell(SpellType spell)
    {
        if (spellDetails == null) return;
        var manager = GameplayPlayerManager.Instance;
        var stats = manager == null ? null : manager.LocalIdentity?.stats;
        spellDetails.gameObject.SetActive(true);
        spellDetails.SetElement(stats == null ? ElementType.None : stats.GetElement(spell));
        spellDetails.TranslateCombinedElements();
    }

    /// <summary>Goes back one step: open details close first, then the menu.</summary>
    public void Close()
    {
        if (spellDetails != null && spellDetails.gameObject.activeSelf) { spellDetails.gameObject.SetActive(false); return; }
        ForceClose();
    }

    public void ForceClose()
    {
        if (spellDetails != null) spellDetails.gameObject.SetActive(false);
        if (menuPanel != null) menuPanel.SetActive(false);
        IsOpen = false;
    }
}
